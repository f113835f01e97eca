using System.Runtime.Serialization;

namespace Okta.Devices.SDK.Serialization
{
    /// <summary>
    /// Signer identity of the calling binary's certificate, nested in the caller context.
    /// </summary>
    [DataContract(Name = "signerContext")]
    public class LoopbackCallerSignerContext
    {
        /// <summary>
        ///     Instantiates a new object of the <see cref="LoopbackCallerSignerContext"/> class.
        /// </summary>
        /// <param name="distinguishedName">distinguished name for subject in certificate calling the loopback endpoint</param>
        /// <param name="keyIdentifier">key identifier for subject in certificate calling the loopback endpoint</param>
        public LoopbackCallerSignerContext(string distinguishedName, string keyIdentifier)
        {
            // Both values are stored as given; null values are left out of the JSON.
            DistinguishedName = distinguishedName;
            KeyIdentifier = keyIdentifier;
        }

        /// <summary>
        /// Omitted from the JSON when null.
        /// </summary>
        [DataMember(Name = "distinguishedName", EmitDefaultValue = false)]
        public string DistinguishedName { get; private set; }

        [DataMember(Name = "keyIdentifier", EmitDefaultValue = false)]
        public string KeyIdentifier { get; private set; }
    }
}
