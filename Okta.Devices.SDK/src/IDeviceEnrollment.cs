/*
 * Identifies one enrollment by its enrollment, authenticator, user, organization and device ids,
 * plus its external URL, a list of method enrollment ids, and three link strings.
 */
using System.Collections.Generic;

namespace Okta.Devices.SDK
{
    public interface IDeviceEnrollment
    {
        string AuthenticatorEnrollmentId { get; }

        string AuthenticatorId { get; }

        string UserId { get; }

        string OrganizationId { get; }

        string ExternalUrl { get; }

        string DeviceId { get; }

        List<string> MethodEnrollmentIds { get; }

        string AuthenticatorLink { get; }

        string DeviceLink { get; }

        string EnrollmentLink { get; }
    }
}
