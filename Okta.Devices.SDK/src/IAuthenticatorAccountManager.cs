using Okta.Devices.SDK.Communication.Cbor;
using Okta.Devices.SDK.Serialization;
using Okta.Devices.SDK.WebClient.Payloads.Enrollment;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Okta.Devices.SDK
{
    /// <summary>
    /// Manages enrollments: enrolling, removing, user verification, and bootstrapping data.
    /// Correlation ids are optional and used only for telemetry.
    /// </summary>
    public interface IAuthenticatorAccountManager
    {
        /// <summary>
        /// Answers the question about whether this authenticator instances is enrolled.
        /// </summary>
        /// <returns>Yes or No indication of enrollment for given "electron" instance.</returns>
        Task<bool> IsEnrolled();

        /// <summary>
        /// Answers the question about whether this authenticator is enrolled for given organization id.
        /// </summary>
        /// <param name="organizationId">Organization identifier to check whether enrollment exists.</param>
        /// <returns>Yes or No indication of enrollment for given "electron" instance and given organization.</returns>
        Task<bool> IsEnrolled(string organizationId);

        /// <summary>
        /// Gets the list of enrollments.
        /// </summary>
        /// <returns>List of <see cref="IDeviceEnrollment"/>.</returns>
        Task<List<IDeviceEnrollment>> GetEnrollments();

        /// <summary>
        /// Gets the enrollment based and returns a <see cref="IDeviceEnrollment"/>.
        /// </summary>
        /// <param name="enrollmentId">Enrollment identifier object.</param>
        /// <returns>Task with a <see cref="IDeviceEnrollment"/>.</returns>
        Task<IDeviceEnrollment> GetEnrollment(string enrollmentId);

        /// <summary>
        /// Enrolls this authenticator instance against given organization.
        /// </summary>
        /// <param name="token">The device token to authenticate the request.</param>
        /// <param name="host">The URL of the organization where the token originates.</param>
        /// <param name="signals">The device signals to send with the enrollment.</param>
        /// <param name="enableUserVerification">Whether the user verification is intended to be switched on or not.</param>
        /// <param name="correlationId">The correlation id to be used for telemetry. Optional.</param>
        /// <returns>Task that represents the status of enrollment, true if success, false if cancelled or fails.</returns>
        Task<IDeviceEnrollment> EnrollAuthenticator(
            IDeviceToken token,
            string host,
            IDeviceSignals signals,
            bool enableUserVerification = true,
            string correlationId = null);

        /// <summary>
        /// Looks up the user-verification requirement for an org before any enrollment exists,
        /// authenticating with a device token.
        /// </summary>
        Task<UvRequirementType> GetUvRequirement(
            IDeviceToken token,
            string orgUrl);

        /// <summary>
        /// Looks up the user-verification requirement for an existing enrollment.
        /// </summary>
        Task<UvRequirementType> GetUvRequirement(
            string enrollmentId,
            string correlationId = null);

        /// <summary>
        /// Checks if fastpass is enabled for backing org of the enrollment.
        /// </summary>
        /// <param name="enrollmentId">Enrollment identifier.</param>
        /// <returns>Task that represents if fastpass is enabled for the org.</returns>
        Task<bool> IsFastPassEnabledForOrg(string enrollmentId);

        /// <summary>
        /// Enrolls the specified device for user verification.
        /// </summary>
        /// <param name="enrollmentId">The enrollment to which the solution will enroll for user verification.</param>
        /// <param name="token">The device token to authenticate the request.</param>
        /// <param name="correlationId">The correlation id to be used for telemetry. Optional.</param>
        /// <returns>Task that represents the status of enrolling user verification, true if success, false if cancelled or fails.</returns>
        Task<AuthenticatorOperationResult> EnrollAuthenticatorUserVerification(string enrollmentId, IDeviceToken token, string correlationId = null);

        /// <summary>
        /// Removes the user verification for given enrollment.
        /// </summary>
        /// <param name="enrollmentId">The enrollment to which the solution will attempt to remove user verification.</param>
        /// <param name="correlationId">The correlation id to be used for telemetry. Optional.</param>
        /// <returns>Task that represents the status of removing user verification, true if success, false if cancelled or fails.</returns>
        Task<AuthenticatorOperationResult> RemoveAuthenticatorUserVerification(string enrollmentId, string correlationId = null);

        /// <summary>
        /// Determines whether a valid user verification exists.
        /// </summary>
        /// <param name="enrollmentId">The enrollment to which the solution will check for user verification.</param>
        /// <returns>Boolean indicating true if UV is found, otherwise false.</returns>
        Task<bool> HasValidUserVerificationKey(string enrollmentId);

        /// <summary>
        /// Removes this authenticator instance enrollment. This operation uses Key Auth token to invoke the API
        /// call to remove the device row in the backend server.
        /// </summary>
        /// <param name="enrollmentId">The enrollment to be removed.</param>
        /// <param name="correlationId">The correlation id to be used for telemetry. Optional.</param>
        /// <returns>Task that represents the result of the operation, success, or otherwise.</returns>
        Task<AuthenticatorOperationResult> RemoveAuthenticator(string enrollmentId, string correlationId = null);

        /// <summary>
        /// Removes the authenticator locally. This will not call the API to deactivate the authenticator instance
        /// on the server.
        /// </summary>
        /// <param name="enrollmentId">The enrollment for the authenticator to remove.</param>
        /// <returns>Task that represents the result of the operation, success, or otherwise.</returns>
        Task<AuthenticatorOperationResult> RemoveAuthenticatorLocally(string enrollmentId);

        /// <summary>
        /// Get the payload to bootstrap enrollment for the authenticator.
        /// </summary>
        /// <param name="enrollmentId">The enrollment for which the payload is requested.</param>
        /// <param name="correlationId">The correlation id to be used for telemetry. Optional.</param>
        /// <returns>Payload to bootstrap enrollment.</returns>
        Task<EnrollmentBootstrappingPayload> GetEnrollmentBootstrappingPayload(string enrollmentId, string correlationId = null);
    }
}
