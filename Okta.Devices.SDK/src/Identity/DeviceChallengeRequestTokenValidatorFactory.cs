/*
 * Builds a validator for each incoming device challenge token and keeps a shared, timestamped
 * in-memory cache of organization records keyed by org id. GetValidator checks the header's
 * algorithm and type, then seeds the validator with the cached organization or with a placeholder
 * made from the payload's OrgId and Issuer claims. Each validator receives RefreshOrganization as
 * its callback for an unknown signing key id. That method looks in the cache, then in storage,
 * then asks the server for keys, and it skips the server when the cached entry was stamped less
 * than five minutes ago.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Okta.Devices.SDK.Authenticator;
using Okta.Devices.SDK.Extensions;
using Okta.Devices.SDK.Serialization;
using Okta.Devices.SDK.WebClient;

namespace Okta.Devices.SDK.Identity
{
    /// <summary>
    /// Implementation of <see cref="IJsonWebTokenValidatorFactory{T}"/> that validates tokens of
    /// type <see cref="DeviceChallengeTokenRequestPayload"/>
    /// </summary>
    internal class DeviceChallengeRequestTokenValidatorFactory<T> : IJsonWebTokenValidatorFactory<T>
        where T : DeviceChallengeTokenBaseRequestPayload
    {
        /// <summary>
        /// Minimum age of a cached entry before RefreshOrganization may query the server again. For
        /// example, an entry stamped at 10:00 makes a key miss at 10:03 return null with no
        /// request, while a miss at 10:06 fetches the keys.
        /// </summary>
        private static readonly TimeSpan OrgRefreshInterval = TimeSpan.FromMinutes(5.0);
        /// <summary>
        /// Initializes new instance of <see cref="DeviceChallengeRequestTokenValidatorFactory{T}"/>
        /// </summary>
        /// <param name="storageManager">Storage manager to read/write organizations.</param>
        /// <param name="authenticatorApplication">Authenticator application information.</param>
        /// <param name="client">Web client to be used for http requests.</param>
        /// <exception cref="ArgumentNullException">Storage manager is null.</exception>
        public DeviceChallengeRequestTokenValidatorFactory(IStorageManager storageManager, IAuthenticatorApplication authenticatorApplication, IOktaWebClient client)
        {
            storageManager.EnsureNotNull(nameof(storageManager));
            authenticatorApplication.EnsureNotNull("authenticatorInformation");
            client.EnsureNotNull(nameof(client));

            this.StorageManager = storageManager;
            this.AuthenticatorApplication = authenticatorApplication;
            this.WebClient = client;
            // Starts empty; in this class, entries are written by RefreshOrganization with the UTC
            // time of the write.
            this.Organizations = new ConcurrentDictionary<string, (IOrganizationInformation, DateTime)>();
        }

        /// <summary>
        /// Authenticator application information.
        /// </summary>
        protected IAuthenticatorApplication AuthenticatorApplication { get; }

        /// <summary>
        /// Dictionary of known organizations.
        /// </summary>
        protected ConcurrentDictionary<string, (IOrganizationInformation Organization, DateTime Time)> Organizations { get; private set; }

        /// <summary>
        /// Web client to use in http requests.
        /// </summary>
        protected IOktaWebClient WebClient { get; }

        /// <summary>
        /// Storage manager for persistence.
        /// </summary>
        protected IStorageManager StorageManager { get; }

        /// <summary>
        /// Returns <see cref="IJsonWebTokenValidator{T}"/> for provided JWT header and payload.
        /// </summary>
        /// <param name="header"><see cref="JsonWebTokenHeader"/> object.</param>
        /// <param name="payload"><see cref="DeviceChallengeTokenRequestPayload"/> object.</param>
        /// <returns><see cref="DeviceChallengeRequestTokenValidator{T}"/> or <c>null</c> if type of the payload
        /// or header is not supported.</returns>
        /// <remarks>
        /// To check header type is use "typ" header value that should be equal to "okta-devicebind+jwt".
        /// Algorithm is expected to be RS256.
        /// </remarks>
        public IJsonWebTokenValidator<T> GetValidator(JsonWebTokenHeader header, T payload)
        {
            // Any algorithm other than RS256 yields null, which VerifyAndDecodeAsync turns into
            // CannotValidate.
            if (header.Algorithm != "RS256")
            {
                OktaAuthenticator.Logger.WriteWarningEx($"Unsupported algorithm {header.Algorithm} for DeviceChallengeTokenRequest");
                return null;
            }

            // Both the full and the partial devicebind types are accepted, and the comparison is
            // exact and case-sensitive.
            if (!("okta-devicebind+jwt".Equals(header.Type, StringComparison.InvariantCulture)
                || "okta-devicebind+partialjwt".Equals(header.Type, StringComparison.InvariantCulture)))
            {
                OktaAuthenticator.Logger.WriteWarningEx($"Unsupported token type {header.Type} for DeviceChallengeTokenRequest");
                return null;
            }

            if (payload == null)
            {
                OktaAuthenticator.Logger.WriteWarningEx("DeviceChallengeRequest payload has incorrect type.");
                return null;
            }

            IOrganizationInformation organizationInformation;
            // A null OrgId skips the lookup, because ConcurrentDictionary throws on a null key;
            // the placeholder then keeps a null Id, and the validator's OrgId check fails.
            if (payload.OrgId != null && this.Organizations.TryGetValue(payload.OrgId, out var org))
            {
                organizationInformation = org.Organization;
            }
            else
            {
                OktaAuthenticator.Logger.WriteInfoEx($"No organization information for {payload.OrgId} present, most likely client is not enrolled to this organization.");
                // The placeholder comes from unverified claims and has no keys set here. If the
                // org is neither cached nor stored, its InternalUrl becomes the base URI that
                // RefreshOrganization fetches keys from.
                organizationInformation = new OrganizationInformation { Id = payload.OrgId, InternalUrl = payload.Issuer };
            }

            OktaAuthenticator.Logger.WriteInfoEx($"Creating device challenge validator for {organizationInformation.Id}, {organizationInformation.InternalUrl}");

            // The expected audience is the application's OAuth client id. The callback is bound to
            // this factory, so refreshes made by any validator update the shared cache.
            return new DeviceChallengeRequestTokenValidator<T>(organizationInformation,
                this.AuthenticatorApplication.OAuthClientId, this.RefreshOrganization);
        }

        private static bool CheckOrgForKey(IEnumerable<RsaKey> keys, string keyId)
        {
            // Null key lists count as not found, and key ids match ordinally, so case matters.
            return keys != null && keys.Any(k => k.KeyId.Equals(keyId, StringComparison.Ordinal));
        }

        private async Task<IOrganizationInformation> RefreshOrganization(IOrganizationInformation orgInfo, string keyId)
        {
            // Step one: a cached record that already holds the key is returned without restamping
            // its time.
            var cached = this.Organizations.TryGetValue(orgInfo.Id, out var currentOrg);
            if (cached && CheckOrgForKey(currentOrg.Organization.OrgKeys, keyId))
            {
                return currentOrg.Organization;
            }

            // Step two: a stored record that holds the key replaces the cache entry and restamps
            // it, so no server call is made.
            var fromStorage = await this.StorageManager.TryGetDataAsync<OrganizationInformation>(orgInfo.Id).ConfigureAwait(false);
            var persisted = fromStorage != null;
            if (persisted && CheckOrgForKey(fromStorage.OrgKeys, keyId))
            {
                OktaAuthenticator.Logger.WriteInfoEx($"Refreshed organization keys from storage.");
                this.Organizations[orgInfo.Id] = (fromStorage, DateTime.UtcNow);
                return fromStorage;
            }

            // Step three: the throttle applies only when a cache entry exists; an org that is not
            // cached always goes on to the server.
            if (cached && DateTime.UtcNow.Subtract(currentOrg.Time) < OrgRefreshInterval)
            {
                OktaAuthenticator.Logger.WriteInfoEx($"Not calling server to refresh org keys since last refresh call was too recent.");
                return null;
            }

            // Picks the record to rebuild from, preferring storage, then the cache, then the
            // validator's own record. For example, if the org is cached but not stored, the cached
            // InternalUrl is used.
            IOrganizationInformation knownOrg = orgInfo;
            if (persisted)
            {
                knownOrg = fromStorage;
            }
            else if (cached)
            {
                knownOrg = currentOrg.Organization;
            }

            // OrgKeys are set on this new object only after the server confirms the key, so a
            // failed fetch leaves the cache and storage untouched.
            var newOrg = new OrganizationInformation(knownOrg);
            if (!Uri.TryCreate(newOrg.InternalUrl, UriKind.Absolute, out var baseUri))
            {
                OktaAuthenticator.Logger.WriteErrorEx($"Failed to create base uri for organization {newOrg.Id} out of {newOrg.InternalUrl} when trying to refresh signing keys.");
                return null;
            }

            try
            {
                var keys = await this.WebClient.GetOrgKeys(baseUri).ConfigureAwait(false);
                // Returning here does not restamp the cache, so the throttle window still counts
                // from the earlier entry's time.
                if (!CheckOrgForKey(keys.Keys, keyId))
                {
                    OktaAuthenticator.Logger.WriteWarningEx($"Signing key {keyId} does not exist on server for org {newOrg.Id}.");
                    return null;
                }

                newOrg.OrgKeys = keys.Keys;
            }
            catch (OktaWebException e)
            {
                OktaAuthenticator.Logger.WriteErrorEx($"Failed to request new signing keys from server for Org {newOrg.Id}: {e.Message}.");
                return null;
            }

            // Only organizations already in storage get written back; ones known only from memory
            // or claims stay in memory.
            if (persisted)
            {
                OktaAuthenticator.Logger.WriteInfoEx($"Persisting new keys for {newOrg.Id} in storage.");
                await this.StorageManager.PutDataAsync(newOrg.Id, newOrg).ConfigureAwait(false);
            }

            // Restamping starts a new five-minute window, during which further misses for this org
            // skip the server.
            this.Organizations[orgInfo.Id] = (newOrg, DateTime.UtcNow);
            return newOrg;
        }
    }
}
