namespace Okta.IdentityService.MfaUserChallenge
{
    /// <summary>
    /// Offline challenge checked against the one-time password of an enrolled TOTP factor.
    /// </summary>
    internal interface ITotpMfaUserChallenge : IOfflineMfaUserChallenge
    {
    }
}
