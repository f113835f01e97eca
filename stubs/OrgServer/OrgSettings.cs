// Stand-in for the identity server (stubs/OrgServer): its settings, read from orgserver.json beside it.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;
using OtpNet;

namespace OrgServer
{
    /// <summary>
    /// The one client application the org knows, and its users with their authenticators.
    /// </summary>
    [DataContract]
    internal class OrgSettings
    {
        [DataMember(Name = "client_id")]
        public string ClientId { get; set; }

        [DataMember(Name = "client_secret")]
        public string ClientSecret { get; set; }

        [DataMember(Name = "users")]
        public List<OrgUser> Users { get; set; }

        public static OrgSettings Load(string path)
        {
            return Json.Read<OrgSettings>(File.ReadAllText(path));
        }

        public bool IsClient(string clientId, string clientSecret)
        {
            return !string.IsNullOrEmpty(clientId) && clientId == this.ClientId && clientSecret == this.ClientSecret;
        }

        public OrgUser FindUser(string login)
        {
            return this.Users?.FirstOrDefault(x => string.Equals(x.Login, login, StringComparison.OrdinalIgnoreCase));
        }
    }

    [DataContract]
    internal class OrgUser
    {
        [DataMember(Name = "login")]
        public string Login { get; set; }

        /// <summary>
        /// Base32 secret of the user's Okta Verify codes; an Okta Verify enrollment (code and push) when set.
        /// </summary>
        [DataMember(Name = "okta_verify_totp_secret")]
        public string OktaVerifyTotpSecret { get; set; }

        [DataMember(Name = "phone")]
        public string Phone { get; set; }

        [DataMember(Name = "email")]
        public string Email { get; set; }

        /// <summary>
        /// Base32 secret of the user's Google Authenticator codes.
        /// </summary>
        [DataMember(Name = "google_authenticator_secret")]
        public string GoogleAuthenticatorSecret { get; set; }

        /// <summary>
        /// Checks a code against a TOTP secret, allowing one time step of clock drift either way.
        /// </summary>
        public static bool IsTotpValid(string secret, string code)
        {
            if (string.IsNullOrEmpty(secret) || string.IsNullOrEmpty(code))
            {
                return false;
            }

            var totp = new Totp(Base32Encoding.ToBytes(secret));
            return totp.VerifyTotp(code.Trim(), out _, VerificationWindow.RfcSpecifiedNetworkDelay);
        }
    }
}
