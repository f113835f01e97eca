/*
 * Data contract for an attestation body holding one optional management hint, serialized under the
 * name managementHint.
 */
using System.Runtime.Serialization;
using Okta.Devices.SDK.Serialization;

namespace Okta.Devices.SDK.WebClient.Payloads.Authentication
{
    [DataContract]
    internal class DeviceAttestationPayload
    {
        public DeviceAttestationPayload()
        {
        }

        public DeviceAttestationPayload(string managementHint)
        {
            ManagementHint = managementHint;
        }

        /// <summary>
        /// A null hint is left out of the serialized output entirely.
        /// </summary>
        [DataMember(Name = "managementHint", EmitDefaultValue = false)]
        public string ManagementHint { get; set; }
    }
}
