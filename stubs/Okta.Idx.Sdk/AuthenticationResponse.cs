// Stand-in for the Idx packages (Okta.Idx.Sdk): what IdxClient's calls answer.
using System.Collections.Generic;

namespace Okta.Idx.Sdk
{
    /// <summary>
    /// The state of a sign-in after one step.
    /// </summary>
    public class AuthenticationResponse
    {
        /// <summary>
        /// The sign-in this step belongs to; the later steps are given it.
        /// </summary>
        public IdxContext IdxContext { get; internal set; }

        public AuthenticationStatus AuthenticationStatus { get; internal set; }

        /// <summary>
        /// The tokens, once the sign-in has succeeded; null before.
        /// </summary>
        public TokenInfo TokenInfo { get; internal set; }

        /// <summary>
        /// The user's enrolled authenticators, as listed by the first step; empty after the others.
        /// </summary>
        public IList<IAuthenticator> Authenticators { get; internal set; }
    }

    /// <summary>
    /// Names one sign-in at the org.
    /// </summary>
    public class IdxContext
    {
        internal IdxContext(string handle)
        {
            this.Handle = handle;
        }

        internal string Handle { get; }
    }

    public class TokenInfo
    {
        public string IdToken { get; internal set; }
    }

    public enum AuthenticationStatus
    {
        Success,

        /// <summary>
        /// The org waits for an authenticator (for a phone, its method) to be chosen.
        /// </summary>
        AwaitingAuthenticatorSelection,
        AwaitingChallengeAuthenticatorVerification,
        AwaitingExternalChallengeAuthenticatorVerification,
        Cancelled,
    }

    public enum AuthenticatorMethodType
    {
        Push,
        Totp,
        Sms,
    }

    /// <summary>
    /// One authenticator the user has enrolled.
    /// </summary>
    public interface IAuthenticator
    {
        string Name { get; }

        string Id { get; }

        string EnrollmentId { get; }

        /// <summary>
        /// What the user knows the enrollment by (a phone number, an email address), or null.
        /// </summary>
        string Profile { get; }

        IList<AuthenticatorMethodType> MethodTypes { get; }
    }
}
