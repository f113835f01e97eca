/*
 * Pending is the zero value, so an unset status reads as Pending.
 */
namespace Okta.DeviceAccess.Core.DataContracts
{
    public enum OfflineFactorStatus
    {
        Pending,
        Active
    }
}
