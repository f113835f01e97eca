namespace Okta.Devices.SDK.Windows.Native.Interop
{
    /// <summary>
    /// The HRESULTs the CNG key store, the TPM and the sign-in checks report.
    /// </summary>
    public enum CryptoErrorCode : int
    {
        /// <summary>
        /// S_OK.
        /// </summary>
        Success = 0,

        /// <summary>
        /// E_NOTIMPL.
        /// </summary>
        ENotImpl = unchecked((int)0x80004001),

        /// <summary>
        /// E_FAIL.
        /// </summary>
        EFail = unchecked((int)0x80004005),

        /// <summary>
        /// HRESULT_FROM_WIN32(ERROR_FILE_NOT_FOUND).
        /// </summary>
        EFileNotFound = unchecked((int)0x80070002),

        /// <summary>
        /// E_ACCESSDENIED.
        /// </summary>
        AccessDenied = unchecked((int)0x80070005),

        /// <summary>
        /// HRESULT_FROM_WIN32(ERROR_LOGON_FAILURE).
        /// </summary>
        ErrorLogonFailure = unchecked((int)0x8007052E),

        /// <summary>
        /// HRESULT_FROM_WIN32(ERROR_PASSWORD_EXPIRED).
        /// </summary>
        ErrorPasswordExpired = unchecked((int)0x80070532),

        /// <summary>
        /// HRESULT_FROM_WIN32(ERROR_INVALID_WINDOW_HANDLE).
        /// </summary>
        ErrorInvalidWindowHandle = unchecked((int)0x80070578),

        /// <summary>
        /// HRESULT_FROM_WIN32(ERROR_TIMEOUT).
        /// </summary>
        Timeout = unchecked((int)0x800705B4),

        /// <summary>
        /// HRESULT_FROM_WIN32(ERROR_PASSWORD_MUST_CHANGE).
        /// </summary>
        EPasswordMustChange = unchecked((int)0x80070773),

        /// <summary>
        /// NTE_BAD_KEY.
        /// </summary>
        NteBadKey = unchecked((int)0x80090003),

        /// <summary>
        /// NTE_NO_KEY.
        /// </summary>
        NteNoKey = unchecked((int)0x8009000D),

        /// <summary>
        /// NTE_BAD_KEYSET.
        /// </summary>
        NteBadKeyset = unchecked((int)0x80090016),

        /// <summary>
        /// NTE_FAIL.
        /// </summary>
        NteFail = unchecked((int)0x80090020),

        /// <summary>
        /// NTE_SILENT_CONTEXT.
        /// </summary>
        NteSilentContext = unchecked((int)0x80090022),

        /// <summary>
        /// NTE_DEVICE_NOT_READY.
        /// </summary>
        NteDeviceNotReady = unchecked((int)0x80090030),

        /// <summary>
        /// NTE_INCORRECT_PASSWORD.
        /// </summary>
        NteIncorrectPassword = unchecked((int)0x80090033),

        /// <summary>
        /// NTE_DEVICE_NOT_FOUND.
        /// </summary>
        NteDeviceNotFound = unchecked((int)0x80090035),

        /// <summary>
        /// NTE_USER_CANCELLED.
        /// </summary>
        NteUserCancelled = unchecked((int)0x80090036),

        /// <summary>
        /// TPM_20_E_HANDLE.
        /// </summary>
        Tpm20EHandle = unchecked((int)0x8028008B),
    }
}
