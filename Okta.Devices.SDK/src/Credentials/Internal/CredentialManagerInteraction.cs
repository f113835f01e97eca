/*
 * A disposable base for credential operations that may run under sandbox impersonation. A subclass
 * calls InitializeSandbox, which starts impersonation only when the subclass's ShouldUseSandbox
 * returns true and the sandbox reports itself configured. The resulting context is disposed once,
 * through Dispose or the finalizer.
 */
using System;

namespace Okta.Devices.SDK.Credentials.Internal
{
    internal abstract class CredentialManagerInteraction : IDisposable
    {
        private bool disposed;

        private IDisposable impersonationContext;

        protected CredentialManagerInteraction()
        {
        }

        ~CredentialManagerInteraction()
        {
            Dispose(false);
        }

        public bool UseSandbox { get; private set; }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected void InitializeSandbox(IAuthenticatorSandbox sandbox)
        {
            // Both conditions must hold; otherwise UseSandbox stays false and no impersonation
            // starts.
            if (ShouldUseSandbox() && sandbox.IsConfigured)
            {
                UseSandbox = true;
                impersonationContext = sandbox.StartImpersonation();
            }
        }

        protected abstract bool ShouldUseSandbox();

        protected virtual void Dispose(bool disposing)
        {
            if (!disposed)
            {
                // The context is null when impersonation never started, so the null check skips
                // it.
                impersonationContext?.Dispose();
                disposed = true;
            }
        }
    }
}
