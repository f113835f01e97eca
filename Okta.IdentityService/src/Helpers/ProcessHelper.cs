using System.ComponentModel;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Security.Principal;
using ProcessAccessType = Okta.DeviceAccess.Core.Helpers.NativeMethods.ProcessAccessType;
using NativeMethods = Okta.IdentityService.Interop.NativeMethods;

namespace Okta.IdentityService.Helpers
{
    /// <summary>
    /// Reads a process's user from its access token.
    /// </summary>
    internal class ProcessHelper : IProcessHelper
    {
        /// <summary>
        /// Throws Win32Exception when the process or its token can't be opened, e.g. when the
        /// process has exited.
        /// </summary>
        public string GetProcessCreds(Process clientProcess)
        {
            using (var processHandle = NativeMethods.OpenProcess(ProcessAccessType.GetToken, false, clientProcess.Id))
            {
                if (processHandle.IsInvalid)
                {
                    throw new Win32Exception(Marshal.GetLastWin32Error());
                }

                if (!NativeMethods.OpenProcessToken(processHandle, NativeMethods.TOKEN_QUERY, out var tokenHandle))
                {
                    throw new Win32Exception(Marshal.GetLastWin32Error());
                }

                using (tokenHandle)
                using (var identity = new WindowsIdentity(tokenHandle.DangerousGetHandle()))
                {
                    return identity.User.Value;
                }
            }
        }
    }
}
