/*
 * Reports whether code runs in an active session.
 */
namespace Okta.Devices.SDK.Bindings
{
    public interface IPlatformOSProfileAbstraction
    {
        bool RunningInActiveSession();
    }
}
