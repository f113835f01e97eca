using System.Threading.Tasks;

namespace Okta.IdentityService.DirectAuth
{
    /// <summary>
    /// Interface for the calling the direct auth endpoints.
    /// </summary>
    internal interface IDirectAuthClient
    {
        /// <summary>
        /// Post Token API call.
        /// </summary>
        /// <param name="loginHint">User name</param>
        /// <param name="otp">Otp for Auth</param>
        /// <returns>DirectAuthResponse</returns>
        Task<DirectAuthResponse> CallTokenEndpointAsync(string loginHint, string otp);

        /// <summary>
        /// Post Token API call.
        /// </summary>
        /// <param name="oobCode">Out of Band Code</param>
        /// <returns>DirectAuthResponse</returns>
        Task<DirectAuthResponse> PollForTokenAsync(string oobCode);

        /// <summary>
        /// Post OOB API call.
        /// </summary>
        /// <param name="loginHint">User name</param>
        /// <param name="channelHint">Channel(email) to send OTP to</param>
        /// <returns>DirectAuthResponse</returns>
        Task<DirectAuthResponse> CallOobEndpointAsync(string loginHint, string channelHint);
    }
}
