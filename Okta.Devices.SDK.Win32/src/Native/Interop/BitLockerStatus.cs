namespace Okta.Devices.SDK.Windows.Native.Interop
{
    /// <summary>
    /// The BitLocker conversion status of a volume (Win32_EncryptableVolume ConversionStatus), with
    /// full encryption in data-only mode told apart as UsedSpaceOnlyEncrypted.
    /// </summary>
    public enum BitLockerStatus
    {
        FullyDecrypted = 0,
        FullyEncrypted = 1,
        EncryptionInProgress = 2,
        DecryptionInProgress = 3,
        EncryptionPaused = 4,
        DecryptionPaused = 5,
        UsedSpaceOnlyEncrypted = 6,
    }
}
