using Okta.Devices.SDK.Bindings;
using Okta.Devices.SDK.Extensions;
using Okta.Devices.SDK.Identity;
using Okta.Devices.SDK.Serialization;
using Okta.Devices.SDK.WebClient;
using System.Threading.Tasks;

namespace Okta.Devices.SDK.Authentication
{
    /// <summary>
    /// An authenticator binding listener requests are listening for device authenticator requests for ASDK on device.
    /// </summary>
    internal class AuthenticatorBindingListener : IAuthenticatorBindingListener
    {
        private readonly IDeviceContextManager deviceContextManager;
        private readonly IJsonWebTokenValidatorFactory<DeviceChallengeTokenBaseRequestPayload> challengeValidatorFactory;
        private readonly IBindingEventHandler bindingEventHandler;
        private readonly IOktaWebClient webClient;

        /// <summary>
        /// Initializes a new instance of <see cref="AuthenticatorBindingListener"/>.
        /// </summary>
        /// <param name="contextManager">The device context manager.</param>
        /// <param name="webClient">The web client.</param>
        /// <param name="challengeValidatorFactory">The challenge validator factory.</param>
        /// <param name="bindingEventHandler">The binding event handler.</param>
        public AuthenticatorBindingListener(
            IDeviceContextManager contextManager,
            IOktaWebClient webClient,
            IJsonWebTokenValidatorFactory<DeviceChallengeTokenBaseRequestPayload> challengeValidatorFactory,
            IBindingEventHandler bindingEventHandler)
        {
            // All dependencies are checked up front so a missing one fails at construction, not on
            // the first request.
            contextManager.EnsureNotNull(nameof(contextManager));
            webClient.EnsureNotNull(nameof(webClient));
            challengeValidatorFactory.EnsureNotNull(nameof(challengeValidatorFactory));
            bindingEventHandler.EnsureNotNull(nameof(bindingEventHandler));

            this.deviceContextManager = contextManager;
            this.webClient = webClient;
            this.challengeValidatorFactory = challengeValidatorFactory;
            this.bindingEventHandler = bindingEventHandler;
        }

        /// <summary>
        /// This method is called by <see cref="ILoopbackAuthenticatorBinding"/> to verify an incoming binding request.
        /// </summary>
        /// <param name="challengeEvent">The challenge event that includes the challenge received.</param>
        /// <returns>This will return the valid context for the challenge.</returns>
        public async Task<BindingRequestResult> OnDeviceProbingAsync(IDeviceChallengeEvent challengeEvent)
        {
            // Cross platform implementation.
            using (var task = new BindingRequestTask(
                this.deviceContextManager,
                this.webClient,
                this.challengeValidatorFactory,
                challengeEvent))
            {
                await task.Run(challengeEvent, this.bindingEventHandler).ConfigureAwait(false);
                // The result is built before the task is disposed at the end of the using block.
                return new BindingRequestResult(task);
            }
        }

        /// <summary>
        /// Fires a <see cref="BindingEventType"/> notification out to the downstream component.
        /// </summary>
        /// <param name="type">The binding event type.</param>
        /// <param name="payload">The binding event payload.</param>
        public void FireBindingEvent(BindingEventType type, BindingEventPayload payload)
        {
            // Nothing is raised when no handler is attached to the update callback.
            this.bindingEventHandler.OnBindingEventUpdate?.Invoke(type, payload);
        }
    }
}
