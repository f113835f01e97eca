using System.Security.Cryptography;

namespace Okta.DeviceAccess.Core.DPAPIHelper
{
    /// <summary>
    /// DPAPI in machine scope, so that data protected by a process of another user on this
    /// machine (such as the pipe clients) can be unprotected by the service, and back.
    /// </summary>
    public class DpapiHelper : IDpapiHelper
    {
        public byte[] Encrypt(byte[] dataToEncrypt, byte[] entropy = null)
        {
            return ProtectedData.Protect(dataToEncrypt, entropy, DataProtectionScope.LocalMachine);
        }

        /// <summary>
        /// Throws CryptographicException when the data was not protected on this machine with the
        /// same entropy, or was altered.
        /// </summary>
        public byte[] Decrypt(byte[] dataToDecrypt, byte[] entropy = null)
        {
            return ProtectedData.Unprotect(dataToDecrypt, entropy, DataProtectionScope.LocalMachine);
        }
    }
}
