using System;
using Okta.Devices.SDK.Credentials;
using Okta.Devices.SDK.Serialization;

namespace Okta.Devices.SDK.Identity
{
    /// <summary>
    /// Represents DeviceKeyAccessToken.
    /// </summary>
    internal class DeviceKeyAccessToken : DeviceTokenBase<DeviceKeyTokenPayload>
    {
        /// <summary>
        /// Returns new instance of <see cref="DeviceKeyAccessToken"/>
        /// </summary>
        /// <param name="issuer">Issuer claim. <see cref="DeviceTokenBase{T}.Issuer"/></param>
        /// <param name="orgUrl">Organization URL claim. <see cref="DeviceTokenBase{T}.OrgUrl"/></param>
        /// <param name="subject">Subject claim. <see cref="DeviceTokenBase{T}.Subject"/></param>
        public DeviceKeyAccessToken(string issuer, string orgUrl, string subject) : base(issuer, orgUrl, subject)
        {
        }

        /// <summary>
        /// Returns token type "JWT".
        /// </summary>
        protected override string TokenType => "JWT";

        /// <summary>
        /// This type does not support this method.
        /// If provides <see cref="NotSupportedException"/> exception will be thrown.
        /// </summary>
        /// <returns></returns>
        /// <exception cref="NotSupportedException">DeviceKeyAccessToken does not have a "non-header" format.</exception>
        protected override string GenerateBodyValue()
        {
            // Only AuthorizationHeader is usable for this type. Reading EncodedAsBody after
            // signing throws this, and before signing it throws InvalidOperationException.
            throw new NotSupportedException("DeviceKeyAccessToken only supports header generation");
        }

        /// <summary>
        /// Returns DeviceKeyTokenPayload object
        /// </summary>
        /// <param name="credentialId">Identifier of the credential to include.</param>
        protected override DeviceKeyTokenPayload GeneratePayload(IDeviceCredentialIdentifier credentialId)
        {
            // A null credentialId passes a null ID. Subclasses inherit this payload and change
            // only the token type.
            return new DeviceKeyTokenPayload(this.Subject, this.Issuer, this.OrgUrl, credentialId?.Id, null,
                null, 150, 150);
        }
    }
}
