namespace Okta.Devices.SDK.Windows.Native.Interop
{
    /// <summary>
    /// The AES chaining modes the symmetric encryption uses.
    /// </summary>
    public enum ChainingMode
    {
        /// <summary>
        /// Cipher block chaining, with a 16-byte IV and block padding.
        /// </summary>
        CBC = 0,

        /// <summary>
        /// Galois/counter mode, with a 12-byte nonce and an authentication tag.
        /// </summary>
        GCM = 1,
    }
}
