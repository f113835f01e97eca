/*
 * Success or an error reason for a loopback request: a remote caller, an inactive session,
 * misconfiguration, client certificate faults, no TLS, or an untrusted caller binary.
 */
namespace Okta.Devices.SDK.Bindings
{
    public enum LoopbackRequestValidationResult
    {
        Unknown,
        Success,
        ErrorRemoteRequest,
        ErrorInactiveSession,
        ErrorMisconfiguration,
        ErrorMissingClientCertificate,
        ErrorInvalidClientCertificate,
        ErrorCannotValidateClientCertificate,
        ErrorNoTransportLayerSecurity,
        ErrorUntrustedCallerBinary,
    }
}
