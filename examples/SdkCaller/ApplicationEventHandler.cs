using System;
using System.Threading.Tasks;
using Okta.Devices.SDK;
using Okta.Devices.SDK.Authentication;

namespace SdkCaller
{
    /// <summary>
    /// The application's answers where an SDK flow asks it: the user's verification before a
    /// user-verification key is created or used, the user's consent to a sign-in, and the outcome of
    /// a device challenge. There is no user at this example's console, so it approves and says so.
    /// </summary>
    internal class ApplicationEventHandler : DefaultBindingEventHandler, ICredentialEventHandler
    {
        public Func<CredentialEventType, CredentialEventPayload, Task<CredentialUsageContext>> OnUserInteractionRequested => (eventType, payload) =>
        {
            Console.WriteLine($"  application: user verification for {eventType} of a {payload.CredentialType} key for {payload.RequestDomain}: approved");
            return Task.FromResult(new CredentialUsageContext(IntPtr.Zero, "Verify it's you"));
        };

        public Action<CredentialEventType, CredentialEventPayload> OnCredentialEventUpdate => null;

        public Func<CredentialEventType, AuthenticationRequiredEventPayload, Task<(IDeviceToken token, bool success)>> OnAuthenticationRequired => null;

        public override Func<BindingEventPayload, Task<bool>> OnConfirmationRequired => payload =>
        {
            Console.WriteLine($"  application: consent to sign in to {payload.OrgUrl} as {payload.UserId}: approved");
            return Task.FromResult(true);
        };

        public override Action<BindingEventType, BindingEventPayload> OnBindingEventUpdate => (eventType, payload) =>
            Console.WriteLine($"  application: device challenge {eventType}, failure reason {payload.FailureReason}");
    }
}
