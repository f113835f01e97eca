using System.Collections.Generic;
using System.Threading.Tasks;

namespace Okta.IdentityService.OnlineFactorManager
{
    /// <summary>
    /// Lists a user's online factors, then authenticates with them. SelectAuthenticatorAsync picks
    /// the factor, and AuthenticateAsync submits the user's response for it.
    /// </summary>
    internal interface IOnlineFactorManager
    {
        /// <summary>
        /// Gets all enrolled MFA factors
        /// </summary>
        Task<IEnumerable<IOnlineFactor>> GetAllOnlineFactorsAsync(string userName);

        /// <summary>
        /// One stop authentication for all online factors
        /// </summary>
        Task<IOnlineAuthenticationResult> AuthenticateAsync(string userResponse);

        /// <summary>
        /// Activate selected online factor
        /// </summary>
        Task<IOnlineAuthenticationResult> SelectAuthenticatorAsync(IOnlineFactor onlineFactor);
    }
}
