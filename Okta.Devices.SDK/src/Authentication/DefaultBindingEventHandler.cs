/*
 * Gives a base IBindingEventHandler whose callbacks are all virtual, so a subclass overrides only
 * the ones it needs and inherits the rest.
 */
using Okta.Devices.SDK.Authenticator;
using System;

namespace Okta.Devices.SDK.Authentication
{
    public class DefaultBindingEventHandler : IBindingEventHandler
    {
        public virtual Func<BindingEventPayload, System.Threading.Tasks.Task<bool>> OnConfirmationRequired => null;
        /// <summary>
        /// This is the only default that returns a delegate rather than null, and that delegate
        /// reports JustInTimeEnrollmentType.Disabled.
        /// </summary>
        public virtual Func<JustInTimeEnrollmentType> OnCheckCanEnroll => () => JustInTimeEnrollmentType.Disabled;
        public virtual Func<BindingEventPayload, System.Threading.Tasks.Task<(IDeviceEnrollment, bool)>> OnEnrollmentNeeded => null;
        public virtual Action<BindingEventType, BindingEventPayload> OnBindingEventUpdate => null;
        public virtual Func<BindingEventPayload, System.Threading.Tasks.Task<IDeviceEnrollment>> OnEnrollmentSelectionNeeded => null;
    }
}
