/*
 * Carries one name for data-contract serialization, emitted under the member name "name".
 */
using System.Runtime.Serialization;

namespace Okta.Devices.SDK.Serialization
{
    [DataContract]
    public class DeviceChallengeIntegration
    {
        public DeviceChallengeIntegration(string name)
        {
            Name = name;
        }

        /// <summary>
        /// EmitDefaultValue set to true keeps the member in output even when Name is null.
        /// </summary>
        [DataMember(Name = "name", EmitDefaultValue = true)]
        public string Name { get; set; }
    }
}
