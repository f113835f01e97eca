namespace Okta.IdentityService.MfaUserChallenge
{
    /// <summary>
    /// DirectAuth challenge answered with an OV one-time password.
    /// </summary>
    internal interface IDirectAuthOvTotpChallenge : IDirectAuthMfaUserChallenge
    {
    }
}
