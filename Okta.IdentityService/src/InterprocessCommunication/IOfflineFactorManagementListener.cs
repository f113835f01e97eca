namespace Okta.IdentityService.InterprocessCommunication
{
    /// <summary>
    /// Listens for a user's requests to create, activate, list and delete offline factors.
    /// </summary>
    public interface IOfflineFactorManagementListener : IListenerBase
    {
    }
}
