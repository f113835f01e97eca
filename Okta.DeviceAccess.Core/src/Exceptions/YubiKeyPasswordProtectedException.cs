using System;

namespace Okta.DeviceAccess.Core.Exceptions
{
    /// <summary>
    /// Thrown when the attached YubiKey is protected by a password, which is not supported.
    /// </summary>
    public class YubiKeyPasswordProtectedException : Exception
    {
        public YubiKeyPasswordProtectedException()
            : base("YubiKey is password-protected and is currently not supported.")
        {
        }
    }
}
