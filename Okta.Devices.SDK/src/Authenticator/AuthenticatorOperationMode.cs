/*
 * How the authenticator is deployed: normal, desktop, cross-platform, multi-user, roaming profiles
 * or virtual desktop variants; Unknown is 0 and so the default.
 */
namespace Okta.Devices.SDK.Authenticator
{
    public enum AuthenticatorOperationMode
    {
        Unknown,
        Normal,
        VirtualDesktopStatic,
        VirtualDesktopStaticPopOnly,
        VirtualDesktopLayered,
        VirtualDesktopLayeredPopOnly,
        KdiVdiMode,
        CloudVdiMode,
        CrossPlatform,
        Desktop,
        MultiUserMode,
        RoamingVirtualDesktopProfiles,
    }
}
