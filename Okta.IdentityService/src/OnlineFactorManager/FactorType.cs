namespace Okta.IdentityService.OnlineFactorManager
{
    /// <summary>
    /// Online Factor Types
    /// </summary>
    public enum FactorType
    {
        /// <summary>
        /// Needs a code typed by the user.
        /// </summary>
        Passcode,

        /// <summary>
        /// Completes out of band, with no typed input.
        /// </summary>
        Poll,

        /// <summary>
        /// Accepts either a typed code or an out-of-band approval.
        /// </summary>
        PasscodeOrPoll
    }
}
