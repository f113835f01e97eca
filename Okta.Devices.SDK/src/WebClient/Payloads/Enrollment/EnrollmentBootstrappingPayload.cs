/*
 * Enrollment bootstrapping body pairing a transaction handle with an authenticator id; with
 * EmitDefaultValue false, either member is omitted from serialized output when null.
 */
using System.Runtime.Serialization;
using Okta.Devices.SDK.Serialization;

namespace Okta.Devices.SDK.WebClient.Payloads.Enrollment
{
    [DataContract]
    public class EnrollmentBootstrappingPayload : OktaJsonObject
    {
        [DataMember(Name = "transactionHandle", EmitDefaultValue = false)]
        public string TransactionHandle { get; set; }

        [DataMember(Name = "authenticatorId", EmitDefaultValue = false)]
        public string AuthenticatorID { get; set; }
    }
}
