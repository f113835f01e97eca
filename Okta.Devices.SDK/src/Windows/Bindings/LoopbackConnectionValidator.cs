/*
 * Decides whether an HTTP request arriving on a loopback port may be served, based on which local
 * program opened the connection. For each request it reads the TCP connection table for the port
 * through WebServerLibrary and logs it. It then picks the single caller image from connections
 * established in both directions. That image's signature is checked through a per-path
 * CachedBinaryValidation, which is created on first use and kept until Dispose. The
 * failOnUntrustedBinaries flag decides what happens to an unidentified caller or a failed
 * signature: it becomes an error, or it is passed on as Success with whatever caller details
 * exist.
 */
namespace Okta.Devices.SDK.Windows.Bindings
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Net;
    using System.Text;
    using Okta.Devices.SDK.Bindings;
    using Okta.Devices.SDK.WebClient.Payloads.Authentication;
    using Okta.Devices.SDK.Windows.Extensions;
    using Okta.Devices.SDK.Windows.Native;
    using Okta.Devices.SDK.Windows.Native.Interop;
    using static Okta.Devices.SDK.Extensions.LoggerExtensions;

    public class LoopbackConnectionValidator : IDisposable
    {
        /// <summary>
        /// Used when the constructor receives a null cache timeout, so each binary's signature
        /// result is reused for 30 seconds.
        /// </summary>
        private const int DefaultValidationCacheTimeoutInSeconds = 30;

        /// <summary>
        /// Keyed by image path with the default ordinal, case-sensitive comparer, so paths that
        /// differ only in case get separate entries. The validator owns every entry and disposes
        /// them all in Dispose.
        /// </summary>
        private readonly Dictionary<string, CachedBinaryValidation> cachedBinaries;
        private readonly ushort connectedPort;
        private readonly bool failOnUntrustedBinaries;
        private readonly TimeSpan binaryValidationCacheTimeout;

        private bool disposed;

        public LoopbackConnectionValidator(ushort port, bool failOnUntrustedBinaries, TimeSpan? binaryValidationCacheTimeout)
        {
            this.connectedPort = port;
            this.failOnUntrustedBinaries = failOnUntrustedBinaries;
            this.binaryValidationCacheTimeout = binaryValidationCacheTimeout ?? TimeSpan.FromSeconds(DefaultValidationCacheTimeoutInSeconds);
            this.cachedBinaries = new Dictionary<string, CachedBinaryValidation>();
        }

        public LoopbackValidationResultAndCallerContext ValidateOnIncomingRequest(HttpListenerRequest incomingRequest)
        {
            var activeConnections = WebServerLibrary.CheckConnectionStatus(this.connectedPort);
            // If the connection table cannot be read, the result is Unknown, whatever
            // failOnUntrustedBinaries is set to.
            if (activeConnections.IsSuccess == false)
            {
                OktaAuthenticator.Logger.WriteErrorEx("Unable to evaluate inbound connections.");
                return new LoopbackValidationResultAndCallerContext(LoopbackRequestValidationResult.Unknown);
            }

            // A null request is logged under Guid.Empty instead of failing.
            this.LogConnection(incomingRequest?.RequestTraceIdentifier ?? Guid.Empty, activeConnections.Result);

            // Null or empty here means one of three things: no connection matched, the matching
            // connections named different programs, or the match had no image path.
            // TryFilterCallerImage has already reported which.
            var callerImagePath = this.TryFilterCallerImage(activeConnections.Result);
            if (string.IsNullOrEmpty(callerImagePath))
            {
                OktaAuthenticator.Logger.WriteErrorEx($"Could not determine caller binary, {activeConnections.Result.Count} current connections.");
                if (this.failOnUntrustedBinaries)
                {
                    return new LoopbackValidationResultAndCallerContext(LoopbackRequestValidationResult.ErrorUntrustedCallerBinary);
                }

                // Without the flag an unidentified caller is allowed, and the result carries no
                // caller details.
                return new LoopbackValidationResultAndCallerContext(LoopbackRequestValidationResult.Success);
            }
            
            var validationResult = this.ValidateBinary(callerImagePath);
            OktaAuthenticator.Logger.WriteInfoEx($"{validationResult}");
            // Without failOnUntrustedBinaries, a failed signature check is only logged. The
            // request is still Success, and the failing status is passed on in the returned
            // context.
            if (!validationResult.IsValid)
            {
                OktaAuthenticator.Logger.WriteWarningEx($"Caller binary validation failed with 0x{validationResult.SignatureCheckStatus:x8}.");
                if (this.failOnUntrustedBinaries)
                {
                    return new LoopbackValidationResultAndCallerContext(LoopbackRequestValidationResult.ErrorUntrustedCallerBinary);
                }
            }

            // The context carries the display path from CachedBinaryValidation, not the full path
            // used for the signature check.
            return new LoopbackValidationResultAndCallerContext(LoopbackRequestValidationResult.Success, validationResult.ImagePath, validationResult.FileDescription, validationResult.SignatureCheckStatus.GetSignatureValidationResult(), validationResult.SignatureCheckStatus, validationResult.AppVersion, validationResult.IssuerCertSubject, validationResult.PublicKeyHashSha256);
        }

        public void Dispose()
        {
            this.Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
            if (!this.disposed)
            {
                if (disposing)
                {
                    // Each cached validation disposes the certificates it owns.
                    foreach (var cache in this.cachedBinaries.Values)
                    {
                        cache.Dispose();
                    }
                }

                this.disposed = true;
            }
        }

        /// <summary>
        /// Returns the cached validation for the path, creating and registering it on first use.
        /// EnsureValidated then reruns the signature check only when that entry's cache time has
        /// passed. Returns null for a null or empty path, which ValidateOnIncomingRequest never
        /// passes because it checks first.
        /// </summary>
        private CachedBinaryValidation ValidateBinary(string imagePath)
        {
            if (string.IsNullOrEmpty(imagePath))
            {
                return null;
            }

            if (!this.cachedBinaries.TryGetValue(imagePath, out var binary))
            {
                binary = new CachedBinaryValidation(imagePath, this.binaryValidationCacheTimeout);
                this.cachedBinaries.Add(imagePath, binary);
            }

            binary.EnsureValidated();
            return binary;
        }

        /// <summary>
        /// Builds one log entry that lists every connection on the port with its process id,
        /// states, offload states and image path, tagged with the request's trace id.
        /// </summary>
        private void LogConnection(Guid requestTraceId, IEnumerable<TcpConnectionMapping> connections)
        {
            var builder = new StringBuilder();
            builder.AppendLine($"Received connection {requestTraceId}");
            foreach (var connection in connections)
            {
                builder.AppendLine($"\tOpen connection from PID:{connection.ConnectingProcessId}[{connection.Status}], port:{connection.RemotePort}, addr1:{connection.LocalAddress}, addr2:{connection.RemoteAddress}");
                builder.AppendLine($"\t\t Inbound: {connection.InboundConnectionState}[{connection.InboundConnectionOffloadState}], Outbound: {connection.OutboundConnectionState}[{connection.OutboundConnectionOffloadState}]");
                builder.AppendLine($"\t\t Image: {connection.ImagePath}");
            }

            OktaAuthenticator.Logger.WriteInfoEx(builder.ToString());
        }

        /// <summary>
        /// Looks only at connections established in both directions. Several such connections are
        /// accepted if they share an image path, compared ignoring case, and the last one is kept.
        /// A second, different path ends the search with null. Example: connections from
        /// C:\App\a.exe and C:\APP\A.EXE yield the second path, while a.exe plus b.exe yields null.
        /// </summary>
        private string TryFilterCallerImage(IEnumerable<TcpConnectionMapping> tcpConnections)
        {
            // A nullable struct, so null means no qualifying connection has been seen yet.
            TcpConnectionMapping? mapping = null; 

            foreach (var connection in tcpConnections)
            {
                if (connection.InboundConnectionState == TcpConnectionState.Established && 
                    connection.OutboundConnectionState == TcpConnectionState.Established)
                {
                    if (mapping != null && !string.Equals(connection.ImagePath, mapping.Value.ImagePath, StringComparison.OrdinalIgnoreCase))
                    {
                        // Count() enumerates tcpConnections again to report its size.
                        OktaAuthenticator.Telemetry.ReportError($"Failed to determine caller image, found multiple conflicting connections. Connection Count: {tcpConnections.Count()}");
                        return null;
                    }

                    mapping = connection;
                }
            }

            if (mapping != null)
            {
                if (string.IsNullOrEmpty(mapping.Value.ImagePath))
                {
                    // The status is reported only here, when a connection matched but its image
                    // path was empty.
                    OktaAuthenticator.Telemetry.ReportError($"Failed to determine caller image, could not get caller image [0x{mapping.Value.Status:X8}]. Connection Count: {tcpConnections.Count()}");
                }
                else
                {
                    return mapping.Value.ImagePath;
                }
            }
            else
            {
                OktaAuthenticator.Telemetry.ReportError($"Failed to determine caller image, could not find connection. Connection Count: {tcpConnections.Count()}");
            }

            return null;
        }
    }
}
