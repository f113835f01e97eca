/*
 * Encrypts and decrypts byte arrays; each call takes optional extra entropy.
 */
namespace Okta.DeviceAccess.Core.DPAPIHelper
{
    public interface IDpapiHelper
    {
        byte[] Encrypt(byte[] dataToEncrypt, byte[] entropy = null);
        byte[] Decrypt(byte[] dataToDecrypt, byte[] entropy = null);
    }
}
