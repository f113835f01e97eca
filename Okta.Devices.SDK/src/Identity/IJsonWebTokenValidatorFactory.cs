using Okta.Devices.SDK.Serialization;

namespace Okta.Devices.SDK.Identity
{
    /// <summary>
    /// Abstraction for creating payload validators.
    /// </summary>
    /// <typeparam name="T">Payload type</typeparam>
    public interface IJsonWebTokenValidatorFactory<T> where T : JsonWebTokenPayload
    {
        /// <summary>
        /// Factory method to get the inbstance of the validator
        /// </summary>
        /// <param name="header">Token header to extract signing information against.</param>
        /// <param name="payload">Payload data to extract identity information from the token</param>
        /// <returns>Instance of a <see cref="IJsonWebTokenValidator{T}"/></returns>
        IJsonWebTokenValidator<T> GetValidator(JsonWebTokenHeader header, T payload);
    }
}
