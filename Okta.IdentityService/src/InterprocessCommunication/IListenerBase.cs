/*
 * Contract for a listener that is started and later stopped.
 */
namespace Okta.IdentityService.InterprocessCommunication
{
    public interface IListenerBase
    {
        void Start();

        void Stop();
    }
}
