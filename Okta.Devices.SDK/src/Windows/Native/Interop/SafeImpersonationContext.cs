using System;
using Microsoft.Win32.SafeHandles;

namespace Okta.Devices.SDK.Windows.Native.Interop
{
    /// <summary>
    /// The current thread's impersonation of a logged-on account. Disposing it reverts the thread
    /// to its own identity, unloads the account's profile when one was loaded, and closes the
    /// logon token; it must be disposed on the thread that started it.
    /// </summary>
    internal sealed class SafeImpersonationContext : IDisposable
    {
        private readonly SafeAccessTokenHandle token;
        private readonly IntPtr profile;
        private bool disposed;

        internal SafeImpersonationContext(SafeAccessTokenHandle token, IntPtr profile)
        {
            this.token = token;
            this.profile = profile;
        }

        public void Dispose()
        {
            if (this.disposed)
            {
                return;
            }

            this.disposed = true;
            NativeMethodDefinition.RevertToSelf();
            if (this.profile != IntPtr.Zero)
            {
                NativeMethodDefinition.UnloadUserProfile(this.token, this.profile);
            }

            this.token.Dispose();
        }
    }
}
