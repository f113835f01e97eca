// Stand-in for the Idx packages (Okta.Idx.Sdk, Okta.Sdk.Abstractions): the errors IdxClient throws.
using System;

namespace Okta.Idx.Sdk
{
    /// <summary>
    /// The org cannot go on with the sign-in the way it was asked to (for instance, the user has no
    /// authenticator to be challenged with).
    /// </summary>
    public class UnexpectedRemediationException : Exception
    {
        public UnexpectedRemediationException(string message) : base(message)
        {
        }
    }
}

namespace Okta.Sdk.Abstractions
{
    /// <summary>
    /// The org refused a request; the message is the org's own.
    /// </summary>
    public class OktaIonApiException : Exception
    {
        public OktaIonApiException(string message) : base(message)
        {
        }
    }
}
