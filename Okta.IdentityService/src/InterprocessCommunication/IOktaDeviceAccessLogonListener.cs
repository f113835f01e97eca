namespace Okta.IdentityService.InterprocessCommunication
{
    /// <summary>
    /// Listens for the logon screen's requests: start and complete a logon, init and validate its
    /// challenges.
    /// </summary>
    public interface IOktaDeviceAccessLogonListener : IListenerBase
    {
    }
}
