using Okta.Devices.SDK.Credentials;
using System.Collections.Generic;

namespace Okta.Devices.SDK
{
    /// <summary>
    /// Base for the verification method.
    /// </summary>
    public interface IAuthenticatorVerificationMethod
    {
        /// <summary>
        /// Gets a unique identifier for the method.
        /// </summary>
        string Id { get; }

        /// <summary>
        /// Gets the type of verification method.
        /// </summary>
        AuthenticationMethodType Type { get; }

        /// <summary>
        /// A dictionary of credential types and credentials.
        /// </summary>
        IDictionary<VerificationCredentialType, IDeviceCredentialIdentifier> Credentials { get; }
    }
}
