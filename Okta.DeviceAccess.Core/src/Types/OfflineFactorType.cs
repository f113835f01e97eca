/*
 * Offline factor kinds. Unknown is zero, so an unset FactorType reads as Unknown.
 */
namespace Okta.DeviceAccess.Core.Types
{
    public enum OfflineFactorType
    {
        Unknown,
        Totp,
        YubiKey,
    }
}
