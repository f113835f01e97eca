using System;
using Microsoft.Win32.SafeHandles;

namespace Okta.Devices.SDK.Windows.Native.Interop
{
    /// <summary>
    /// An NCRYPT_HANDLE (provider, key or secret) released with NCryptFreeObject.
    /// </summary>
    internal class SafeNCryptHandle : SafeHandleZeroOrMinusOneIsInvalid
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="SafeNCryptHandle"/> class. Used by the
        /// marshaller for out handles.
        /// </summary>
        public SafeNCryptHandle()
            : base(true)
        {
        }

        /// <inheritdoc/>
        protected override bool ReleaseHandle()
        {
            return NativeOperationResult.IsSuccessStatus(NativeMethods.NCryptFreeObject(this.handle));
        }
    }
}
