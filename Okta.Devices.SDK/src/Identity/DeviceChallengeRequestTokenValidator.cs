using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Okta.Devices.SDK.Extensions;
using Okta.Devices.SDK.Serialization;

namespace Okta.Devices.SDK.Identity
{
    /// <summary>
    /// Implementation of <see cref="IJsonWebTokenValidator{T}"/> to validate <see cref="DeviceChallengeTokenRequestPayload"/>
    /// </summary>
    internal class DeviceChallengeRequestTokenValidator<T> : RsaWebTokenValidator<T>
        where T : DeviceChallengeTokenBaseRequestPayload
    {
        /// <summary>
        /// Static fields of a generic class exist once per closed type, so every validator with the
        /// same T shares this lock and replay table, while each T has its own.
        /// </summary>
        private static readonly object ReplayLock = new object();
        /// <summary>
        /// Maps Id plus nonce to the time it was recorded (minus 60 seconds). It is replaced on
        /// each prune, so it is only read or reassigned under ReplayLock.
        /// </summary>
        private static Dictionary<string, long> jtiInfo = new Dictionary<string, long>();
        private string expectedAudience;

        /// <summary>
        /// Initializes new instance of <see cref="DeviceChallengeRequestTokenValidator{T}"/>
        /// </summary>
        /// <param name="org">Organization object.</param>
        /// <param name="expectedAudience">Expected audience for this validator.</param>
        /// <param name="refreshOrgInformation">Function to be called to refresh org keys if needed.</param>
        /// <exception cref="ArgumentNullException">Organization or refresh function is not provided.</exception>
        /// <exception cref="ArgumentException">Expected audience was not provided.</exception>
        public DeviceChallengeRequestTokenValidator(IOrganizationInformation org, string expectedAudience,
            Func<IOrganizationInformation, string, Task<IOrganizationInformation>> refreshOrgInformation)
        {
            org.EnsureNotNull(nameof(org));
            refreshOrgInformation.EnsureNotNull(nameof(refreshOrgInformation));
            expectedAudience.EnsureNotNullOrBlank(nameof(expectedAudience));

            OrganizationInformation = org;
            OrgRefreshCallback = refreshOrgInformation;
            this.expectedAudience = expectedAudience;
        }

        /// <summary>
        /// Returns organization information.
        /// </summary>
        public IOrganizationInformation OrganizationInformation { get; private set; }

        private Func<IOrganizationInformation, string, Task<IOrganizationInformation>> OrgRefreshCallback { get; }

        /// <summary>
        /// Validate claims on the token
        /// </summary>
        /// <param name="payload"></param>
        /// <returns></returns>
        public override TokenValidationStatus VerifyClaims(T payload)
        {
            if (payload == null)
            {
                OktaAuthenticator.Logger.WriteWarningEx("DeviceChallengeRequest payload was not provided.");
                return TokenValidationStatus.InvalidPayload;
            }

            // Org and issuer are checked before the base checks and audience, so a token wrong on
            // several counts reports the first failure in this order.
            if (payload.OrgId == null || !payload.OrgId.Equals(OrganizationInformation.Id, StringComparison.OrdinalIgnoreCase))
            {
                OktaAuthenticator.Logger.WriteWarningEx($"OrgId claim {payload.OrgId} is incorrect. Expected {OrganizationInformation.Id}");
                return TokenValidationStatus.InvalidOrganization;
            }

            if (payload.Issuer == null || !payload.Issuer.Equals(OrganizationInformation.InternalUrl, StringComparison.OrdinalIgnoreCase))
            {
                OktaAuthenticator.Logger.WriteWarningEx($"Issuer claim {payload.Issuer} is incorrect. Expected {OrganizationInformation.InternalUrl}");
                return TokenValidationStatus.InvalidIssuer;
            }

            // Returns the base status unchanged on any failure, before audience and replay are
            // checked.
            var validationStatus = base.VerifyClaims(payload);
            if (validationStatus != TokenValidationStatus.Success)
            {
                return validationStatus;
            }

            if (payload.Audience == null || !payload.Audience.Equals(this.expectedAudience, StringComparison.OrdinalIgnoreCase))
            {
                OktaAuthenticator.Logger.WriteWarningEx($"Audience claim {payload.Audience} is incorrect. Expected {expectedAudience}");
                return TokenValidationStatus.InvalidAudience;
            }

            // Runs last so a token that fails any other check is never recorded as seen and can
            // still be retried.
            if (!VerifyNoReplay(payload))
            {
                return TokenValidationStatus.TokenReplay;
            }

            OktaAuthenticator.Logger.WriteInfoEx($"Successfully validated DeviceChallenge claims for {payload.GetType().Name} {payload.Id}.");
            return TokenValidationStatus.Success;
        }

        /// <summary>
        /// Must return <see cref="RsaKey"/> for specified key ID.
        /// </summary>
        /// <param name="keyId">Key ID which was specified in the token header.</param>
        /// <returns>Task with the <see cref="RsaKey"/> for the key ID or <c>null</c> if the key was not found.</returns>
        /// <remarks>
        /// If Key ID is not found this function should try to refresh the information. If
        /// key is still not found <c>null</c> should be returned.
        /// </remarks>
        protected override async Task<RsaKey> GetSingingKeyAsync(string keyId)
        {
            var key = GetSigningKey(keyId);
            if (key == null)
            {
                OktaAuthenticator.Logger.WriteInfoEx($"Unknown siging key {keyId} for organization {OrganizationInformation.Id}, refreshing signing keys.");
                // The refresh is only attempted for a key ID not already known. A null result
                // leaves the current organization and the null key in place.
                var refreshedOrg = await this.OrgRefreshCallback(this.OrganizationInformation, keyId).ConfigureAwait(false);
                if (refreshedOrg != null)
                {
                    // Replaces the organization this validator checks OrgId and Issuer against,
                    // not just the key list.
                    this.OrganizationInformation = refreshedOrg;
                    key = GetSigningKey(keyId);
                    OktaAuthenticator.Logger.WriteInfoEx($"Successfully refreshed {keyId} for organization {refreshedOrg.Id}.");
                }
            }

            return key;
        }

        private static bool VerifyNoReplay(T payload)
        {
            lock (ReplayLock)
            {
                var now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
                // Prunes on every call, even when the token is then rejected. Entries are stored
                // as now - 60, so one recorded at 1000 is stored as 940 and dropped once now
                // reaches 1540, about 9 minutes later.
                jtiInfo = jtiInfo.Where(x => x.Value + 600 > now).ToDictionary(x => x.Key, x => x.Value);
                if (payload.Id == null)
                {
                    OktaAuthenticator.Logger.WriteWarningEx("No JTI claim found in payload");
                    return false;
                }

                var nonce = (payload as DeviceChallengeTokenRequestPayload)?.Nonce;
                // For payloads that are not DeviceChallengeTokenRequestPayload the nonce is null,
                // and the key is just the Id.
                var jtiKey = payload.Id + nonce;
                if (jtiInfo.ContainsKey(jtiKey))
                {
                    OktaAuthenticator.Logger.WriteErrorEx($"Replay of JTI claim {jtiKey}.");
                    return false;
                }

                jtiInfo.Add(jtiKey, now - 60);
                return true;
            }
        }

        private RsaKey GetSigningKey(string id)
        {
            // Key IDs match case-sensitively. The first match wins.
            return this.OrganizationInformation.OrgKeys.FirstOrDefault(k => k.KeyId.Equals(id, StringComparison.Ordinal));
        }
    }
}
