using Okta.Devices.SDK.Bindings;
using System.Threading.Tasks;

namespace Okta.Devices.SDK.Authentication
{
    /// <summary>
    /// Receives device challenges from bindings and reports the progress of each one through
    /// binding events.
    /// </summary>
    internal interface IAuthenticatorBindingListener
    {
        /// <summary>
        /// Authentication Binding callback. Binding then processed handling of challenge.
        /// 1. Determine enrolled method for binding mechanism (based on multiple login)
        /// 2. Collect device signals.
        /// 3. Generated bound signed JWT.
        /// 4. Send API request/Callback to Requester.
        /// </summary>
        Task<BindingRequestResult> OnDeviceProbingAsync(IDeviceChallengeEvent challengeEvent);

        /// <summary>
        /// Raises the various events that indicate when a process had started and its results.
        /// </summary>
        /// <param name="type">The type of the event.</param>
        /// <param name="payload">Optional details on the event.</param>
        void FireBindingEvent(BindingEventType type, BindingEventPayload payload);
    }
}
