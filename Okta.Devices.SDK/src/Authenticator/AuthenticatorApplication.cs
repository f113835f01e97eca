namespace Okta.Devices.SDK.Authenticator
{
    /// <inheritdoc />
    public class AuthenticatorApplication : IAuthenticatorApplication
    {
        /// <summary>
        /// Initializes a new instance of <see cref="AuthenticatorApplication"/> with the specified parameters.
        /// </summary>
        /// <param name="oAuthClientId">The OAuth client Id.</param>
        public AuthenticatorApplication(string oAuthClientId)
            : this(oAuthClientId, AuthenticatorOperationMode.Normal)
        {
        }

        /// <summary>
        /// Initializes a new instance of <see cref="AuthenticatorApplication"/> with the specified parameters.
        /// </summary>
        /// <param name="oAuthClientId">The OAuth client Id.</param>
        /// <param name="mode">The operation mode.</param>
        public AuthenticatorApplication(string oAuthClientId, AuthenticatorOperationMode mode)
        {
            // The client id is stored as given; no check is made here.
            this.OAuthClientId = oAuthClientId;
            this.OperationMode = mode;
        }

        /// <inheritdoc />
        public string OAuthClientId { get; }

        /// <inheritdoc />
        public AuthenticatorOperationMode OperationMode { get; }
    }
}
