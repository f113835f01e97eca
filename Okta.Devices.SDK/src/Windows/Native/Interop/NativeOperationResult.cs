using System;
using System.Runtime.InteropServices;

namespace Okta.Devices.SDK.Windows.Native.Interop
{
    /// <summary>
    /// The status of one native operation: an HRESULT, NTSTATUS or SECURITY_STATUS, where any
    /// non-negative value is success.
    /// </summary>
    public class NativeOperationResult
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="NativeOperationResult"/> class.
        /// </summary>
        /// <param name="code">The status the operation returned.</param>
        /// <param name="operation">The name of the operation.</param>
        /// <param name="errorMessage">The error text, when the failure came with one.</param>
        public NativeOperationResult(int code, string operation, string errorMessage = null)
        {
            this.Code = code;
            this.Operation = operation;
            this.Detail = errorMessage;
        }

        /// <summary>
        /// Gets the status the operation returned.
        /// </summary>
        public int Code { get; }

        /// <summary>
        /// Gets the name of the operation.
        /// </summary>
        public string Operation { get; }

        /// <summary>
        /// Gets a value indicating whether the operation succeeded.
        /// </summary>
        public bool IsSuccess => IsSuccessStatus(this.Code);

        /// <summary>
        /// Gets the error text of a failed operation, or null when it succeeded.
        /// </summary>
        public string ErrorMessage => this.IsSuccess ? null : $"{this.Operation} failed with 0x{this.Code:X8}{(string.IsNullOrEmpty(this.Detail) ? string.Empty : ": " + this.Detail)}";

        /// <summary>
        /// Gets the error text the failure came with, if any.
        /// </summary>
        internal string Detail { get; }

        /// <summary>
        /// Checks a native status the way SUCCEEDED and NT_SUCCESS do.
        /// </summary>
        /// <param name="status">The status.</param>
        /// <returns>True for a success status.</returns>
        public static bool IsSuccessStatus(int status)
        {
            return status >= 0;
        }

        /// <inheritdoc/>
        public override string ToString()
        {
            return this.IsSuccess ? $"{this.Operation} succeeded" : this.ErrorMessage;
        }
    }

    /// <summary>
    /// The status of one native operation and the value it produced.
    /// </summary>
    /// <typeparam name="T">The type of the value.</typeparam>
    public class NativeOperationResult<T> : NativeOperationResult
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="NativeOperationResult{T}"/> class.
        /// </summary>
        /// <param name="code">The status the operation returned.</param>
        /// <param name="operation">The name of the operation.</param>
        /// <param name="value">The value, meaningful only on success.</param>
        /// <param name="errorMessage">The error text, when the failure came with one.</param>
        public NativeOperationResult(int code, string operation, T value, string errorMessage = null)
            : base(code, operation, errorMessage)
        {
            this.Value = value;
        }

        /// <summary>
        /// Gets the value the operation produced.
        /// </summary>
        public T Value { get; }

        /// <summary>
        /// Gets the value the operation produced.
        /// </summary>
        public T Result => this.Value;
    }

    /// <summary>
    /// A native result that owns the handle it carries and releases it when disposed.
    /// </summary>
    /// <typeparam name="T">The type of the handle.</typeparam>
    public class SafeNativeOperationResult<T> : NativeOperationResult<T>, IDisposable
        where T : SafeHandle
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="SafeNativeOperationResult{T}"/> class
        /// that takes over the handle of the given result.
        /// </summary>
        /// <param name="result">The result to take over.</param>
        public SafeNativeOperationResult(NativeOperationResult<T> result)
            : base(result.Code, result.Operation, result.Value, result.Detail)
        {
        }

        /// <summary>
        /// Releases the handle.
        /// </summary>
        public void Dispose()
        {
            this.Value?.Dispose();
        }
    }
}
