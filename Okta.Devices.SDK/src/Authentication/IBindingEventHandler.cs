using Okta.Devices.SDK.Authenticator;
using System;
using System.Threading.Tasks;

namespace Okta.Devices.SDK.Authentication
{
    /// <summary>
    /// Host-supplied callbacks used during challenge handling; any callback may be null, as
    /// DefaultBindingEventHandler shows.
    /// </summary>
    public interface IBindingEventHandler
    {
        /// <summary>
        /// Event that is triggered to confirm that a user wishes to enroll.
        /// </summary>
        Func<BindingEventPayload, Task<bool>> OnConfirmationRequired { get; }

        /// <summary>
        /// Event that is triggered to confirm that whether enrollment can happen on the fly or not.
        /// </summary>
        Func<JustInTimeEnrollmentType> OnCheckCanEnroll { get; }

        /// <summary>
        /// Event that is triggered when a user is required to enroll.
        /// </summary>
        Func<BindingEventPayload, Task<(IDeviceEnrollment enrollment, bool verifiedPopulation)>> OnEnrollmentNeeded { get; }

        /// <summary>
        /// Event that is triggered to update a front end on the device binding status
        /// events.
        /// </summary>
        Action<BindingEventType, BindingEventPayload> OnBindingEventUpdate { get; }

        /// <summary>
        /// Event that is triggered when the user is required to choose an enrollment
        /// from the enrollment list.
        /// </summary>
        Func<BindingEventPayload, Task<IDeviceEnrollment>> OnEnrollmentSelectionNeeded { get; }
    }
}
