/*
 * Outcome of an operation; Unknown is 0, so an unset result is neither Success nor Failed.
 */
namespace Okta.Devices.SDK
{
    public enum AuthenticatorOperationResult
    {
        Unknown,
        Success,
        Failed,
        Cancelled,
    }
}
