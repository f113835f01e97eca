using System;
using System.Threading.Tasks;

namespace Okta.Devices.SDK
{
    /// <summary>
    /// Credential event handler interface definition.
    /// Intent of this handler is to provide an event based channel for sending events related to key creation and share information.
    /// </summary>
    public interface ICredentialEventHandler
    {
        /// <summary>
        /// A handler to call when the user needs to interact with the key.
        /// </summary>
        Func<CredentialEventType, CredentialEventPayload, Task<CredentialUsageContext>> OnUserInteractionRequested { get; }

        /// <summary>
        /// An event to be called when credential creation and access occurs.
        /// </summary>
        Action<CredentialEventType, CredentialEventPayload> OnCredentialEventUpdate { get; }

        /// <summary>
        /// A handler to call when a credential needs to be signed.
        /// </summary>
        Func<CredentialEventType, AuthenticationRequiredEventPayload, Task<(IDeviceToken token, bool success)>> OnAuthenticationRequired { get; }
    }
}
