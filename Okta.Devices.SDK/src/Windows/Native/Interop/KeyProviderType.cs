namespace Okta.Devices.SDK.Windows.Native.Interop
{
    /// <summary>
    /// The CNG key storage providers keys are kept in. The member names are stored in credential
    /// identifiers and parsed back, so they must not change.
    /// </summary>
    internal enum KeyProviderType
    {
        /// <summary>
        /// No known provider.
        /// </summary>
        Unknown = 0,

        /// <summary>
        /// Microsoft Software Key Storage Provider.
        /// </summary>
        Software = 1,

        /// <summary>
        /// Microsoft Platform Crypto Provider (TPM).
        /// </summary>
        TPM = 2,

        /// <summary>
        /// Microsoft Passport Key Storage Provider (Windows Hello).
        /// </summary>
        NGC = 3,
    }
}
