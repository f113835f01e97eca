using System;
using System.Runtime.InteropServices;

namespace Okta.Devices.SDK.Windows.Native.Interop
{
    /// <summary>
    /// Extensions that read native statuses and move structures to and from native memory.
    /// </summary>
    public static partial class NativeOperationResultExtensions
    {
        /// <summary>
        /// Checks a native status the way SUCCEEDED and NT_SUCCESS do.
        /// </summary>
        /// <param name="status">The status.</param>
        /// <returns>True for a success status.</returns>
        public static bool IsSuccessStatus(this int status)
        {
            return NativeOperationResult.IsSuccessStatus(status);
        }

        /// <summary>
        /// Reads a structure from the native blob it was exported as.
        /// </summary>
        /// <typeparam name="T">The structure.</typeparam>
        /// <param name="blob">The blob.</param>
        /// <returns>The structure.</returns>
        internal static T From<T>(this byte[] blob)
            where T : struct, INativeBlob
        {
            var value = default(T);
            value.ReadFrom(blob);
            return value;
        }

        /// <summary>
        /// Copies bytes to a buffer on the process heap, owned by the enclosing SafeUse.
        /// </summary>
        /// <param name="data">The bytes.</param>
        /// <returns>The address of the copy.</returns>
        internal static IntPtr To(this byte[] data)
        {
            EnsureInSafeUse();
            return new SafeProcessHeapByteArrayHandle(data).DangerousGetHandle();
        }

        /// <summary>
        /// Copies a structure to a buffer on the process heap, owned by the enclosing SafeUse.
        /// </summary>
        /// <typeparam name="T">The structure.</typeparam>
        /// <param name="value">The structure.</param>
        /// <returns>The address of the copy.</returns>
        internal static IntPtr To<T>(this T value)
            where T : struct
        {
            EnsureInSafeUse();
            var buffer = new SafeProcessHeapByteArrayHandle(Marshal.SizeOf<T>());
            Marshal.StructureToPtr(value, buffer.DangerousGetHandle(), false);
            return buffer.DangerousGetHandle();
        }

        /// <summary>
        /// Outside SafeUse nothing would keep a copy alive while native code reads it.
        /// </summary>
        private static void EnsureInSafeUse()
        {
            if (!NativeMethods.InSafeUse)
            {
                throw new InvalidOperationException("Data is copied to native memory only inside NativeMethods.SafeUse.");
            }
        }
    }
}
