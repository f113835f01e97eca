// Stand-in for the Idx packages (Okta.Idx.Sdk): the settings 008 hands to IdxClient.
using System.Collections.Generic;

namespace Okta.Idx.Sdk.Configuration
{
    /// <summary>
    /// Which org the client signs in to, and as which application.
    /// </summary>
    public class IdxConfiguration
    {
        /// <summary>
        /// The org's base address; every request goes to a path below it.
        /// </summary>
        public string Issuer { get; set; }

        public string ClientId { get; set; }

        public string ClientSecret { get; set; }

        /// <summary>
        /// Scopes asked for at the start of a sign-in; the org issues an ID token only for "openid".
        /// </summary>
        public IList<string> Scopes { get; set; }

        /// <summary>
        /// Kept for the caller; the stand-in's protocol does not send it.
        /// </summary>
        public string RedirectUri { get; set; }

        /// <summary>
        /// Kept for the caller; the stand-in's protocol does not send it.
        /// </summary>
        public string AcrValue { get; set; }
    }
}
