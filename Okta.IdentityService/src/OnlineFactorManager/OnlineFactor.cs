namespace Okta.IdentityService.OnlineFactorManager
{
    /// <summary>
    /// OnlineFactor object model
    /// </summary>
    internal class OnlineFactor : IOnlineFactor
    {
        /// <summary>
        /// Factor method.
        /// </summary>
        public string Method { get; set; }

        /// <summary>
        /// Factor authenticator name.
        /// </summary>
        public string Authenticator { get; set; }

        /// <summary>
        /// Factor authenticator unique identifier.
        /// </summary>
        public string AuthenticatorId { get; set; }

        /// <summary>
        /// Factor enrollment id.
        /// </summary>
        public string EnrollmentId { get; set; }

        /// <summary>
        /// Factor profile as dictionary of strings.
        /// </summary>
        public string Profile { get; set; }

        /// <summary>
        ///  FactorType name for SetMFASettingsAsync
        /// </summary>
        public FactorType FactorType { get; set; }

        /// <summary>
        /// Integer which dictates the display sequence of the factor.
        /// Will be used during sorting of factor list.
        /// </summary>
        public int DisplaySequence { get; set; }

        /// <summary>
        /// ToString() overload.
        /// </summary>
        public override string ToString()
        {
            // Profile is kept out of the text so factor profile details do not reach logs; Method,
            // Authenticator and the IDs are printed as they are.
            return $"Method={this.Method} Authenticator={this.Authenticator} AuthenticatorId={this.AuthenticatorId} " +
                $"EnrollmentId={this.EnrollmentId} Profile=Hidden FactorType={this.FactorType}";
        }
    }
}
