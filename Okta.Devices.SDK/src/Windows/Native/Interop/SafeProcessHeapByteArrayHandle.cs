using System;
using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;

namespace Okta.Devices.SDK.Windows.Native.Interop
{
    /// <summary>
    /// A byte buffer on the process heap (HeapAlloc on GetProcessHeap), freed with HeapFree. A
    /// buffer made inside <see cref="NativeMethods.SafeUse{T}(Func{T}, string)"/> or its sized
    /// forms belongs to that call: it lives until the call returns, and the sized forms read their
    /// result from the last buffer made.
    /// </summary>
    internal class SafeProcessHeapByteArrayHandle : SafeHandleZeroOrMinusOneIsInvalid
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="SafeProcessHeapByteArrayHandle"/> class
        /// with a zeroed buffer of the given size.
        /// </summary>
        /// <param name="size">The size of the buffer in bytes.</param>
        public SafeProcessHeapByteArrayHandle(int size)
            : base(true)
        {
            if (size < 0)
            {
                throw new ArgumentOutOfRangeException(nameof(size));
            }

            this.Size = size;

            // A zero-byte block is still a valid heap block, so a buffer of size 0 has a handle too.
            this.SetHandle(NativeMethods.HeapAlloc(NativeMethods.GetProcessHeap(), NativeMethods.HEAP_ZERO_MEMORY, (UIntPtr)(uint)size));
            if (this.IsInvalid)
            {
                throw new OutOfMemoryException();
            }

            NativeMethods.TrackBuffer(this);
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="SafeProcessHeapByteArrayHandle"/> class
        /// holding a copy of the given bytes.
        /// </summary>
        /// <param name="data">The bytes to copy.</param>
        public SafeProcessHeapByteArrayHandle(byte[] data)
            : this(data.Length)
        {
            Marshal.Copy(data, 0, this.handle, data.Length);
        }

        /// <summary>
        /// Gets the size of the buffer in bytes.
        /// </summary>
        public int Size { get; }

        /// <summary>
        /// Copies bytes out of the buffer; a range past its end is cut at the end.
        /// </summary>
        /// <param name="offset">The first byte.</param>
        /// <param name="count">The number of bytes.</param>
        /// <returns>The bytes.</returns>
        public byte[] ToArray(int offset, int count)
        {
            count = Math.Max(0, Math.Min(count, this.Size - offset));
            var result = new byte[count];
            if (count > 0)
            {
                Marshal.Copy(this.handle + offset, result, 0, count);
            }

            return result;
        }

        /// <inheritdoc/>
        protected override bool ReleaseHandle()
        {
            return NativeMethods.HeapFree(NativeMethods.GetProcessHeap(), 0, this.handle);
        }
    }
}
