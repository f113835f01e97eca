// Stand-in for the Idx packages (Okta.Idx.Sdk): the options 008 passes to IdxClient's calls.
namespace Okta.Idx.Sdk
{
    /// <summary>
    /// Starts a sign-in for a user.
    /// </summary>
    public class AuthenticationOptions
    {
        public string Username { get; set; }
    }

    /// <summary>
    /// Picks one of the user's authenticators to be challenged.
    /// </summary>
    public class SelectAuthenticatorOptions
    {
        public string AuthenticatorId { get; set; }
    }

    /// <summary>
    /// Picks Okta Verify, by push or by code.
    /// </summary>
    public class SelectOktaVerifyAuthenticatorOptions : SelectAuthenticatorOptions
    {
        public AuthenticatorMethodType AuthenticatorMethodType { get; set; }
    }

    /// <summary>
    /// Picks one of the user's phones.
    /// </summary>
    public class SelectPhoneAuthenticatorOptions : SelectAuthenticatorOptions
    {
        public string EnrollmentId { get; set; }
    }

    /// <summary>
    /// Asks the org to send a code to the selected phone.
    /// </summary>
    public class ChallengePhoneAuthenticatorOptions
    {
        public string AuthenticatorId { get; set; }

        public string EnrollmentId { get; set; }

        public AuthenticatorMethodType MethodType { get; set; }
    }

    /// <summary>
    /// The code the user typed for the selected authenticator.
    /// </summary>
    public class VerifyAuthenticatorOptions
    {
        public string Code { get; set; }
    }

    /// <summary>
    /// The Okta Verify code the user typed.
    /// </summary>
    public class OktaVerifyVerifyAuthenticatorOptions : VerifyAuthenticatorOptions
    {
        public string TotpCode
        {
            get { return this.Code; }
            set { this.Code = value; }
        }
    }
}
