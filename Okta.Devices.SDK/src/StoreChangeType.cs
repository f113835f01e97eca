/*
 * Kind of store change; Unknown is 0 and so the default.
 */
namespace Okta.Devices.SDK
{
    public enum StoreChangeType
    {
        Unknown,
        Created,
        Updated,
        Deleted,
    }
}
