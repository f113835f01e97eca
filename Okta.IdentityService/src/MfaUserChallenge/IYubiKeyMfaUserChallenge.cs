namespace Okta.IdentityService.MfaUserChallenge
{
    /// <summary>
    /// Offline challenge checked against the one-time password read from an enrolled YubiKey.
    /// </summary>
    internal interface IYubiKeyMfaUserChallenge : IOfflineMfaUserChallenge
    {
    }
}
