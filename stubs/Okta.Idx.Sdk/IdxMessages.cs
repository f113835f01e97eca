// Stand-in for the Idx packages (Okta.Idx.Sdk): the JSON this stand-in and stubs/OrgServer exchange.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Text;

namespace Okta.Idx.Sdk
{
    /// <summary>
    /// The body of every request: the client's credentials, the sign-in it continues, and the step's
    /// own fields (absent fields are left out).
    /// </summary>
    [DataContract]
    internal class IdxRequest
    {
        [DataMember(Name = "client_id", EmitDefaultValue = false)]
        public string ClientId { get; set; }

        [DataMember(Name = "client_secret", EmitDefaultValue = false)]
        public string ClientSecret { get; set; }

        [DataMember(Name = "context", EmitDefaultValue = false)]
        public string Context { get; set; }

        [DataMember(Name = "username", EmitDefaultValue = false)]
        public string Username { get; set; }

        [DataMember(Name = "scopes", EmitDefaultValue = false)]
        public List<string> Scopes { get; set; }

        [DataMember(Name = "authenticator_id", EmitDefaultValue = false)]
        public string AuthenticatorId { get; set; }

        [DataMember(Name = "enrollment_id", EmitDefaultValue = false)]
        public string EnrollmentId { get; set; }

        [DataMember(Name = "method_type", EmitDefaultValue = false)]
        public string MethodType { get; set; }

        [DataMember(Name = "code", EmitDefaultValue = false)]
        public string Code { get; set; }
    }

    /// <summary>
    /// The body of every answer: the sign-in's state, or an error and its message.
    /// </summary>
    [DataContract]
    internal class IdxReply
    {
        [DataMember(Name = "context")]
        public string Context { get; set; }

        /// <summary>
        /// The name of an <see cref="AuthenticationStatus"/>.
        /// </summary>
        [DataMember(Name = "status")]
        public string Status { get; set; }

        [DataMember(Name = "id_token")]
        public string IdToken { get; set; }

        [DataMember(Name = "authenticators")]
        public List<IdxAuthenticator> Authenticators { get; set; }

        [DataMember(Name = "error")]
        public string Error { get; set; }

        [DataMember(Name = "error_description")]
        public string Message { get; set; }
    }

    [DataContract]
    internal class IdxAuthenticator : IAuthenticator
    {
        [DataMember(Name = "name")]
        public string Name { get; set; }

        [DataMember(Name = "id")]
        public string Id { get; set; }

        [DataMember(Name = "enrollment_id")]
        public string EnrollmentId { get; set; }

        [DataMember(Name = "profile")]
        public string Profile { get; set; }

        /// <summary>
        /// Method names in lower case ("push", "totp", "sms").
        /// </summary>
        [DataMember(Name = "method_types")]
        public List<string> MethodTypeNames { get; set; }

        public IList<AuthenticatorMethodType> MethodTypes =>
            (this.MethodTypeNames ?? new List<string>())
                .Select(x => (AuthenticatorMethodType)Enum.Parse(typeof(AuthenticatorMethodType), x, true))
                .ToList();
    }

    internal static class IdxJson
    {
        public static string Write<T>(T value)
        {
            using (var stream = new MemoryStream())
            {
                new DataContractJsonSerializer(typeof(T)).WriteObject(stream, value);
                return Encoding.UTF8.GetString(stream.ToArray());
            }
        }

        public static T Read<T>(string json)
        {
            using (var stream = new MemoryStream(Encoding.UTF8.GetBytes(json)))
            {
                return (T)new DataContractJsonSerializer(typeof(T)).ReadObject(stream);
            }
        }
    }
}
