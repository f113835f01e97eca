using Okta.Devices.SDK.Extensions;
using System;
using System.Threading.Tasks;

namespace Okta.Devices.SDK.Bindings
{
    /// <summary>
    /// Represents a type of <see cref="AuthenticatorBinding"/> that supports handling multiple
    /// high entropy custom uri schemes.
    /// </summary>
    public class UniversalCustomUriSchemeBinding : AuthenticatorBinding
    {
        /// <summary>
        /// Gets the default name of the <see cref="UniversalCustomUriSchemeBinding"/>.
        /// </summary>
        internal const string CustomURIBindingName = "UniversalCustomUriSchemeBinding";

        /// <summary>
        /// Initializes a new instance of <see cref="UniversalCustomUriSchemeBinding"/>
        /// </summary>
        /// <param name="scheme">The custom uri scheme of the binding.</param>
        public UniversalCustomUriSchemeBinding(Uri scheme, string name = null)
            : base(name ?? CustomURIBindingName, AuthenticatorBindingType.CustomUriScheme, false)
        {
            // Only the scheme of the given URI is kept; a null URI is rejected here.
            scheme.EnsureNotNull(nameof(scheme));
            this.Scheme = scheme.Scheme;
        }

        /// <summary>
        /// Gets the scheme of the binding.
        /// </summary>
        public string Scheme { get; private set; }

        /// <summary>
        /// This method is used by downstream caller to update the binding with an incoming custom uri scheme invocation.
        /// </summary>
        /// <param name="uri">The uri passed into the binding.</param>
        public async Task ProcessRequest(Uri uri)
        {
            // The event is disposed once processing ends, whether or not processing succeeds.
            using (CustomUriSchemeChallengeEvent challengeEvent = new(this))
            {
                // Initialization uses this binding's scheme together with the incoming URI.
                challengeEvent.Initialize(this.Scheme, uri);
                await this.ProcessRequest(challengeEvent).ConfigureAwait(false);
            }
        }
    }
}
