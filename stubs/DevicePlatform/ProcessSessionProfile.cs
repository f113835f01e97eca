// Stands in for the Windows terminal-services check behind the SDK's IPlatformOSProfileAbstraction
// (WindowsOSProfileAbstraction: is this process in the active local session?), which is
// Windows-only. Here a process counts as in the user's active session when it runs in a login
// session, on a terminal or on a desktop, as its environment tells.
using System;
using Okta.Devices.SDK.Bindings;

namespace DevicePlatform
{
    /// <summary>
    /// Answers from the process's environment whether it runs in a user's session.
    /// </summary>
    public class ProcessSessionProfile : IPlatformOSProfileAbstraction
    {
        private static readonly string[] SessionVariables = { "XDG_SESSION_ID", "TERM", "DISPLAY", "WAYLAND_DISPLAY" };

        /// <inheritdoc />
        public bool RunningInActiveSession()
        {
            foreach (var name in SessionVariables)
            {
                if (!string.IsNullOrEmpty(Environment.GetEnvironmentVariable(name)))
                {
                    return true;
                }
            }

            return false;
        }
    }
}
