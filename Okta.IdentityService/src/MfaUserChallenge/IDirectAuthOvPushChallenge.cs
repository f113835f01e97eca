namespace Okta.IdentityService.MfaUserChallenge
{
    /// <summary>
    /// DirectAuth challenge answered by approving an OV push.
    /// </summary>
    internal interface IDirectAuthOvPushChallenge : IDirectAuthMfaUserChallenge
    {
    }
}
