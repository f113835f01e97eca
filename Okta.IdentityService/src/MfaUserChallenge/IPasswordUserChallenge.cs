namespace Okta.IdentityService.MfaUserChallenge
{
    /// <summary>
    /// The Windows password step; it takes no enrolled factor.
    /// </summary>
    internal interface IPasswordUserChallenge : IOfflineMfaUserChallenge
    {
    }
}
