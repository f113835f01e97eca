/*
 * Holds the JSON reply of a direct authentication call: token fields, out-of-band fields and OAuth
 * error fields, each mapped to its snake_case JSON name. Members missing from a reply stay null or
 * 0, since EmitDefaultValue=false affects only writing. HttpStatusCode and RequestId are not read
 * from JSON; DirectAuthClient sets them after parsing.
 */
using System.Net;
using System.Runtime.Serialization;
namespace Okta.IdentityService.DirectAuth
{
    [DataContract]
    public class DirectAuthResponse
    {
        [DataMember(Name = "access_token", EmitDefaultValue = false)]
        public string AccessToken
        {
            get;
            set;
        }

        [DataMember(Name = "token_type", EmitDefaultValue = false)]
        public string TokenType
        {
            get;
            set;
        }

        /// <summary>
        /// Token lifetime as an integer; 0 when the reply has no expires_in.
        /// </summary>
        [DataMember(Name = "expires_in", EmitDefaultValue = false)]
        public int ExpiresIn
        {
            get;
            set;
        }

        [DataMember(Name = "refresh_token", EmitDefaultValue = false)]
        public string RefreshToken
        {
            get;
            set;
        }

        [DataMember(Name = "id_token", EmitDefaultValue = false)]
        public string IdToken
        {
            get;
            set;
        }

        [DataMember(Name = "oob_code", EmitDefaultValue = false)]
        public string OobCode
        {
            get;
            set;
        }

        [DataMember(Name = "channel", EmitDefaultValue = false)]
        public string Channel
        {
            get;
            set;
        }

        /// <summary>
        /// Interval value from the reply; 0 when it is not sent.
        /// </summary>
        [DataMember(Name = "interval", EmitDefaultValue = false)]
        public int Interval
        {
            get;
            set;
        }

        [DataMember(Name = "error", EmitDefaultValue = false)]
        public string Error
        {
            get;
            set;
        }

        [DataMember(Name = "error_description", EmitDefaultValue = false)]
        public string ErrorDescription
        {
            get;
            set;
        }

        [IgnoreDataMember]
        public HttpStatusCode HttpStatusCode
        {
            get;
            set;
        }

        [IgnoreDataMember]
        public string RequestId
        {
            get;
            set;
        }

        /// <summary>
        /// Only descriptive fields are written; the access, refresh and id tokens and the oob code
        /// are left out of the string.
        /// </summary>
        public override string ToString()
        {
            return $"TokenType:{TokenType} Channel:{Channel} Interval:{Interval} Error:{Error} ErrorDescription:{ErrorDescription} HttpStatusCode:{HttpStatusCode} RequestId={RequestId}";
        }
    }
}
