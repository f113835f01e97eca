using System.Runtime.Serialization;

namespace Okta.Devices.SDK.Serialization
{
    /// <summary>
    /// Type of software authenticator.
    /// </summary>
    [DataContract]
    public enum AuthenticatorType
    {
        /// <summary>
        /// Initial value
        /// </summary>
        Unknown = 0,

        /// <summary>
        /// Software out of the box authenticator
        /// </summary>
        [EnumMember(Value = "APP")]
        App
    }
}
