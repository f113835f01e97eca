using System.Collections.Generic;
using System.Linq;
using Okta.Devices.SDK.Bindings;
using Okta.Devices.SDK.Credentials;
using Okta.Devices.SDK.Extensions;
using Okta.Devices.SDK.Serialization;

namespace Okta.Devices.SDK.Identity
{
    /// <summary>
    /// Response token for a device challenge. It carries the nonce, signals and context, and is
    /// sent in a request body typed "signed_nonce".
    /// </summary>
    internal class DeviceChallengeToken : DeviceTokenBase<DeviceChallengeTokenResponsePayload>
    {
        /// <summary>
        /// Initializes new instance of <see cref="DeviceChallengeToken"/>
        /// </summary>
        /// <param name="enrollmentId">ID of device enrollment.</param>
        /// <param name="methodEnrollId">ID of target authenticator method enrollment.</param>
        /// <param name="orgUrl">Organization URL.</param>
        /// <param name="userId">Subject claim.</param>
        /// <param name="transactionId">Transaction id claim.</param>
        /// <param name="nonce">Nonce value to use in the token.</param>
        /// <param name="signals">Current device signals.</param>
        /// <param name="pluginSignals">Additional plugin signals.</param>
        /// <param name="origin">Device origin.</param>
        /// <param name="userConsent">User consent type.</param>
        /// <param name="bindingType">Current binding type.</param>
        /// <param name="callerContext">Device caller context.</param>
        /// <param name="keyType">The key type used to sign the challenge.</param>
        public DeviceChallengeToken(string enrollmentId, string methodEnrollId, string orgUrl, string userId,
            string transactionId, string nonce, IDeviceSignals signals,
            IEnumerable<IPluginSignal> pluginSignals, string origin, UserConsentType userConsent,
            AuthenticatorBindingType bindingType, LoopbackCallerContext callerContext, string keyType)
            : base(enrollmentId, orgUrl, userId)
        {
            // The base receives enrollmentId as the Issuer claim and userId as the Subject claim.
            this.MethodEnrollmentId = methodEnrollId;
            this.TransactionId = transactionId;
            this.Nonce = nonce;
            this.Signals = signals;
            this.PluginSignals = pluginSignals;
            this.Origin = origin;
            this.UserConsent = userConsent;
            this.BindingType = bindingType;
            this.CallerContext = callerContext;
            this.KeyType = keyType;
        }

        /// <summary>
        /// Authenticator enrollment ID.
        /// </summary>
        public string MethodEnrollmentId { get; }

        /// <summary>
        /// Transaction ID claim.
        /// </summary>
        public string TransactionId { get; }

        /// <summary>
        /// Nonce value.
        /// </summary>
        public string Nonce { get; }

        /// <summary>
        /// Device signals.
        /// </summary>
        public IDeviceSignals Signals { get; }

        /// <summary>
        /// Additional plugin signals.
        /// </summary>
        public IEnumerable<IPluginSignal> PluginSignals { get; }

        /// <summary>
        /// Device origin.
        /// </summary>
        public string Origin { get; }

        /// <summary>
        /// User consent type.
        /// </summary>
        public UserConsentType UserConsent { get; }

        /// <summary>
        /// Authenticator binding type.
        /// </summary>
        public AuthenticatorBindingType BindingType { get; }

        /// <summary>
        /// Device caller context.
        /// </summary>
        public LoopbackCallerContext CallerContext { get; }

        /// <summary>
        /// The key type used to sign the challenge payload.
        /// </summary>
        public string KeyType { get; }

        protected override string TokenType => "okta-devicebind+jwt";

        protected override string GenerateBodyValue()
        {
            // Encoded must already hold the signed token. EncodedAsBody throws before calling this
            // if it is empty.
            return new DeviceChallengeResponse(this.Encoded, "signed_nonce").SerializeToString();
        }

        protected override DeviceChallengeTokenResponsePayload GeneratePayload(IDeviceCredentialIdentifier credentialId)
        {
            // No credential ID is passed here. The credential appears only through
            // AuthenticationMethods. PluginSignals must not be null because LINQ Select throws on
            // null, and an empty sequence gives an empty array.
            return new DeviceChallengeTokenResponsePayload(this.Subject, this.Issuer, this.OrgUrl, null,
                null, 150, 150)
            {
                TransactionId = this.TransactionId,
                AuthenticationMethods = credentialId.GetAuthenticationMethodReferences().ToArray(),
                Nonce = this.Nonce,
                MethodEnrollmentId = this.MethodEnrollmentId,
                KeyType = this.KeyType,
                Signals = this.Signals.GetEncodedSignals(),
                IntegrationSignals = this.PluginSignals.Select(s => new PluginSignal(s)).ToArray(),
                Context = new DeviceChallengeResponseContext(this.Origin, this.UserConsent, this.BindingType, this.CallerContext)
            };
        }
    }
}
