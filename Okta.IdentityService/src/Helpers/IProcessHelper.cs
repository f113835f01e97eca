using Okta.DeviceAccess.Core.Helpers;
using System.Diagnostics;

namespace Okta.IdentityService.Helpers
{
    /// <summary>
    /// This class provides the interface to retrieve Process information.
    /// </summary>
    internal interface IProcessHelper
    {
        /// <summary>
        /// This method gets the user SID for the given process.
        /// </summary>
        /// <param name="clientProcess">Process</param>
        /// <see cref="NativeMethods.ProcessAccessType.GetToken"/>
        string GetProcessCreds(Process clientProcess);
    }
}
