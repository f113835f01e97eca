using Okta.Devices.SDK.Bindings;
using Okta.Devices.SDK.Extensions;
using System.Runtime.Serialization;

namespace Okta.Devices.SDK.Serialization
{
    /// <summary>
    ///     Represents the context of consent information when the user of Authenticator agrees to sign the 
    ///     challenge request for a specific application flow i.e. login or binding.
    /// </summary>
    [DataContract]
    internal class DeviceChallengeResponseContext
    {
        /// <summary>
        /// Parameterless constructor used when the context is deserialized.
        /// </summary>
        public DeviceChallengeResponseContext()
        {
        }

        /// <summary>
        /// Captures the consent details attached to a signed challenge response; the caller context
        /// may be null for flows that are not loopback.
        /// </summary>
        public DeviceChallengeResponseContext(string originHeader, UserConsentType consentType, AuthenticatorBindingType bindingType, LoopbackCallerContext loopbackCallerContext)
        {
            Origin = originHeader;
            UserConsent = consentType;
            BindingType = bindingType;
            CallerContext = loopbackCallerContext;
        }

        /// <summary>
        ///     Gets or sets the type of user action corresponding to <see cref="UserMediationType"/>.
        /// </summary>
        public UserConsentType UserConsent { get; set; }

        /// <summary>
        ///     Gets or sets the type of binding for this challenge response.
        /// </summary>
        public AuthenticatorBindingType BindingType { get; set; }

        /// <summary>
        ///     Gets or sets the header denoting the origin of the http request.
        /// </summary>
        [DataMember(Name = "originHeader", EmitDefaultValue = false)]
        public string Origin { get; set; }

        /// <summary>
        ///     Gets or sets the caller's details who sent the request to Okta Verify.
        ///     This is only available when binding is initiated over loopback, so it's null for other binding operations.
        /// </summary>
        [DataMember(Name = "callerContext", EmitDefaultValue = false)]
        public LoopbackCallerContext CallerContext { get; set; }

        /// <summary>
        ///     Gets the serialized representation of the enum <see cref="UserConsent"/>.
        /// </summary>
        [DataMember(Name = "userConsent", EmitDefaultValue = false)]
        internal string UserConsentString
        {
            // The enum members are not data members themselves; these string properties carry them
            // in the JSON.
            get => UserConsent.JsonSerialize();
            // Setting the string replaces the enum value, so an unrecognised value depends on how
            // JsonDeserialize handles it.
            set => UserConsent = value.JsonDeserialize<UserConsentType>();
        }

        /// <summary>
        ///     Gets the serialized representation of the enum <see cref="BindingType"/>.
        /// </summary>
        [DataMember(Name = "bindingType", EmitDefaultValue = false)]
        internal string BindingTypeString
        {
            // Same string mapping as UserConsentString, for the binding type.
            get => BindingType.JsonSerialize();
            set => BindingType = value.JsonDeserialize<AuthenticatorBindingType>();
        }
    }
}
