/*
 * Bit flags, so both set gives 1 | 2 = 3; None is 0.
 */
using System;

namespace Okta.Devices.SDK.Credentials
{
    [Flags]
    public enum AuthenticatorKeyCreationFlags
    {
        None = 0,
        ForceUserPresence = 1,
        DisableWindowsHello = 2
    }
}
