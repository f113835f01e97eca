using System;

namespace Okta.Devices.SDK
{
    /// <summary>
    /// Version and branding details for the host application and for the SDK itself.
    /// </summary>
    public interface IAppAssemblyInformation
    {
        Version DevelopmentKitVersion { get; }

        Version ApplicationVersion { get; }

        string ApplicationName { get; }

        string DevelopmentKitName { get; }

        string ApplicationCopyright { get; }
    }
}
