using Okta.Devices.SDK.Extensions;
using Okta.Devices.SDK.Windows.Native.Interop;

using static Okta.Devices.SDK.Windows.Native.Interop.WtsSessionLibrary;

namespace Okta.Devices.SDK.Bindings
{
    /// <summary>
    /// Windows OS profile abstraction.
    /// </summary>
    public class WindowsOSProfileAbstraction : IPlatformOSProfileAbstraction
    {
        /// <summary>
        /// Check if current session is a local session and on the screen (active).
        /// </summary>
        /// <returns>True if current session is active local session.</returns>
        public bool RunningInActiveSession()
        {
            // This is true only for a session that is both local and active on screen. A failed
            // native query throws through Checked instead of returning false.
            return IsActiveLocalSession().Checked();
        }
    }
}
