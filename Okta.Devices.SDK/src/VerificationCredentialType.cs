/*
 * Credential roles: Device is 1, and UserVerificationBioOrPin is 4.
 */
namespace Okta.Devices.SDK
{
    public enum VerificationCredentialType
    {
        Unknown = 0,
        Device,
        UserPresence,
        ProofOfPossession,
        UserVerificationBioOrPin
    }
}
