namespace Okta.Devices.SDK.Identity
{
    /// <summary>
    /// Represents DeviceKeyAccessToken.
    /// </summary>
    internal class EnrollmentBootstrappingDeviceKeyAccessToken : DeviceKeyAccessToken
    {
        /// <summary>
        /// Returns new instance of <see cref="EnrollmentBootstrappingDeviceKeyAccessToken"/>
        /// </summary>
        /// <param name="issuer">Issuer claim. <see cref="DeviceTokenBase{T}.Issuer"/></param>
        /// <param name="orgUrl">Organization URL claim. <see cref="DeviceTokenBase{T}.OrgUrl"/></param>
        /// <param name="subject">Subject claim. <see cref="DeviceTokenBase{T}.Subject"/></param>
        public EnrollmentBootstrappingDeviceKeyAccessToken(string issuer, string orgUrl, string subject) : base(issuer, orgUrl, subject)
        {
        }

        /// <summary>
        /// Returns token type "okta-enrollmentupdate+jwt".
        /// </summary>
        protected override string TokenType => "okta-enrollmentupdate+jwt";
    }
}
