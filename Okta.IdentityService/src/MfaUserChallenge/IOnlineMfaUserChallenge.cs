using Okta.IdentityService.OnlineFactorManager;

namespace Okta.IdentityService.MfaUserChallenge
{
    /// <summary>
    /// Interface for handling online MFA user challenge.
    /// </summary>
    internal interface IOnlineMfaUserChallenge : IMfaUserChallenge
    {
        /// <summary>
        /// Initializes OnlineMfa challende.
        /// </summary>
        /// <param name="factorManager">OnlineFactorManager</param>
        /// <param name="onlineFactor">Online Factor</param>
        /// <param name="userName">User Name</param>
        void Initialize(IOnlineFactorManager factorManager, IOnlineFactor onlineFactor, string userName);
    }
}
