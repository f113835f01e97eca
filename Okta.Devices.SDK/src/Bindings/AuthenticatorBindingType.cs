using System.Runtime.Serialization;

namespace Okta.Devices.SDK.Bindings
{
    /// <summary>
    /// The EnumMember values are the wire strings for the binding type; Unknown has no serialized
    /// value.
    /// </summary>
    [DataContract]
    public enum AuthenticatorBindingType
    {
        Unknown,

        [EnumMember(Value = "LOOPBACK")]
        Loopback,

        /// <summary>
        /// Represents an Apple products feature that allows authentication for a site to take place within an app.
        /// </summary>
        [EnumMember(Value = "APPLE_SSO_EXTENSION")]
        AppleSsoExtension,

        /// <summary>
        /// Represents a standard web links to app functionality.
        /// </summary>
        [EnumMember(Value = "UNIVERSAL_LINK")]
        UniversalLink,

        /// <summary>
        /// Represents a link to app custom URI scheme.
        /// </summary>
        [EnumMember(Value = "CUSTOM_URI")]
        CustomUriScheme,

        /// <summary>
        /// Represents a standard web link to app functionality.
        /// </summary>
        [EnumMember(Value = "APP_LINK")]
        AppLink,
    }
}
