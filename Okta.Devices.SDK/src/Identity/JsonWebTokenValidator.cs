/*
 * Base for JSON web token validators: signature checking is left to subclasses, and a shared
 * claims check compares the token's time claims with each other and with the current UTC time.
 * Each check logs and returns a specific TokenValidationStatus on the first failure it finds.
 */
namespace Okta.Devices.SDK.Identity
{
    using System;
    using System.Threading.Tasks;
    using Extensions;
    using Serialization;

    internal abstract class JsonWebTokenValidator<T> : IJsonWebTokenValidator<T>
        where T : JsonWebTokenPayload
    {
        public abstract Task<TokenValidationStatus> VerifySignatureAsync(
            string header,
            string payload,
            string signature,
            string keyId,
            string algorithm);

        /// <summary>
        /// The order of checks matters: inconsistent claims are caught first, then not-before, then
        /// expiry. For example, with now at 1000 and NotBefore 900, IssuedAt 900 and ExpirationTime
        /// 950, the result is AlreadyExpired; with ExpirationTime 800, the result is
        /// InvalidValidity.
        /// </summary>
        public virtual TokenValidationStatus VerifyClaims(T payload)
        {
            // Unix seconds, the same unit as the claim values compared below.
            long now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();

            if (payload.ExpirationTime < payload.NotBefore)
            {
                OktaAuthenticator.Logger.WriteWarningEx("Token expiration time is before token becomes valid");
                return TokenValidationStatus.InvalidValidity;
            }

            if (payload.IssuedAt > payload.ExpirationTime)
            {
                OktaAuthenticator.Logger.WriteWarningEx("Token issued after its expiration time.");
                return TokenValidationStatus.InvalidValidity;
            }

            if (payload.NotBefore > now)
            {
                OktaAuthenticator.Logger.WriteWarningEx(
                    $"Token not yet valid. NotBefore: {DateTimeOffset.FromUnixTimeSeconds(payload.NotBefore).UtcDateTime}");
                return TokenValidationStatus.NotYetValid;
            }

            if (payload.ExpirationTime < now)
            {
                OktaAuthenticator.Logger.WriteWarningEx(
                    $"Token already expired. ExpirationTime: {DateTimeOffset.FromUnixTimeSeconds(payload.ExpirationTime).UtcDateTime}");
                return TokenValidationStatus.AlreadyExpired;
            }

            OktaAuthenticator.Logger.WriteInfoEx($"Successfully validated JsonWebToken claims for token {payload.Id}.");
            return TokenValidationStatus.Success;
        }
    }
}
