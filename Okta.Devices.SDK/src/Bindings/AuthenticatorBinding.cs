using Okta.Devices.SDK.Authentication;
using Okta.Devices.SDK.Exceptions;
using Okta.Devices.SDK.Extensions;
using System.Threading.Tasks;

namespace Okta.Devices.SDK.Bindings
{
    /// <summary>
    /// Represents an OktaAuthenticator binding to an effector.
    /// </summary>
    public abstract class AuthenticatorBinding : IAuthenticatorBinding, IAuthenticatorBindingDescription
    {
        /// <summary>
        /// Protected constructor.
        /// </summary>
        /// <param name="name">The name of the binding.</param>
        /// <param name="type">The type of the binding.</param>
        /// <param name="isOriginBound">Specifies if the binging is origin bound.</param>
        protected AuthenticatorBinding(string name, AuthenticatorBindingType type, bool isOriginBound)
        {
            Name = name;
            Type = type;
            IsOriginBound = isOriginBound;
        }

        /// <summary>
        /// The name of the binding.
        /// </summary>
        public string Name { get; }

        /// <summary>
        /// The type of the binding.
        /// </summary>
        public AuthenticatorBindingType Type { get; }

        /// <summary>
        /// Specifies if the binding is origin bound.
        /// </summary>
        public bool IsOriginBound { get; }

        /// <summary>
        /// At most one listener at a time; set by Register and cleared by Unregister.
        /// </summary>
        internal IAuthenticatorBindingListener BindingListener { get; private set; }

        /// <summary>
        /// Configures the binding.
        /// </summary>
        public virtual void Configure()
        {
        }

        /// <summary>
        /// Registers the binding.
        /// </summary>
        public virtual void Register()
        {
        }
        /// <summary>
        /// Unregister the binding.
        /// </summary>
        public virtual void Unregister()
        {
            // Clearing the listener lets Register be called again; requests meanwhile get a
            // Misconfiguration result.
            BindingListener = null;
        }

        internal void Register(IAuthenticatorBindingListener bindingListener)
        {
            bindingListener.EnsureNotNull(nameof(bindingListener));
            // A second listener is rejected rather than replacing the first, so it must be
            // unregistered first.
            if (BindingListener != null)
            {
                var errorMessage = "Cannot add multiple listener to same AuthenticatiorBinding";
                OktaAuthenticator.Logger.WriteErrorEx(errorMessage);
                throw new OktaBindingException(errorMessage, OktaBindingFailureReason.Misconfiguration);
            }

            // The virtual Register runs before the listener is stored; if it throws, no listener
            // is kept.
            Register();
            BindingListener = bindingListener;
        }

        /// <summary>
        /// Processes device challenge event.
        /// </summary>
        /// <param name="challengeEvent">The device challenge event.</param>
        /// <returns>The result of the handling of the device challenge event.</returns>
        protected async Task<BindingRequestResult> ProcessRequest(DeviceChallengeEvent challengeEvent)
        {
            BindingRequestResult result;
            // Missing listener is checked before the event, so an unregistered binding reports
            // Misconfiguration even for a null event.
            if (BindingListener == null)
            {
                result = new BindingRequestResult(OktaBindingFailureReason.Misconfiguration, "Binding listener not configured");
            }
            else if (challengeEvent?.IsInitialized == true)
            {
                result = await BindingListener.OnDeviceProbingAsync(challengeEvent).ConfigureAwait(false);
            }
            else
            {
                result = new BindingRequestResult(OktaBindingFailureReason.ChallengeRequestEmpty, "Challenge event not initialized.");
            }

            // The result is also stored on the event for every outcome, including failures, unless
            // the event is null.
            challengeEvent?.SetResult(result);
            return result;
        }

        /// <summary>
        /// Fires a binding event.
        /// </summary>
        /// <param name="type">The binding event type.</param>
        /// <param name="payload">The binding event payload.</param>
        protected void FireBindingEvent(BindingEventType type, BindingEventPayload payload)
        {
            this.BindingListener?.FireBindingEvent(type, payload);
        }
    }
}
