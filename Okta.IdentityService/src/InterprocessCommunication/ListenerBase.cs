/*
 * Runs a Windows named-pipe server that answers one client connection at a time and reopens the
 * pipe after each one. Start creates a listening instance and waits for a connection
 * asynchronously. When a client connects, the callback finds the client process, gets its user
 * through a hook and validates its executable path. It then reads the request, transforms it
 * (DPAPI decryption by default), hands it to the derived class and writes back the serialized,
 * transformed reply. The callback's finally block calls Start again, and Stop sets a shared flag
 * that ends this loop.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Runtime.InteropServices;
using System.Runtime.Serialization.Json;
using System.Threading.Tasks;
using Okta.DeviceAccess.Core.DataContracts;
using Okta.DeviceAccess.Core.DPAPIHelper;
using Okta.DeviceAccess.Core.Helpers;
using Okta.DeviceAccess.Core.Telemetry;
using Okta.Devices.SDK;
using Okta.Devices.SDK.Extensions;
using Okta.IdentityService.Helpers;
using Okta.IdentityService.Interop;
using NativeMethods = Okta.IdentityService.Interop.NativeMethods;

namespace Okta.IdentityService.InterprocessCommunication
{
    /// <summary>
    /// Derived classes supply the pipe name, the client check and the message handling; they may
    /// also override the user lookup and the request and response transforms.
    /// </summary>
    internal abstract class ListenerBase : IDisposable
    {
        private static readonly TimeSpan RestartDelay = TimeSpan.FromSeconds(5);
        private readonly ILogger logger;
        private readonly IDpapiHelper dpApiHelper;
        private readonly IAnalyticsManager analyticsManager;
        /// <summary>
        /// Set only by Stop and never cleared, so a stopped listener cannot be restarted through
        /// Start.
        /// </summary>
        private bool isServiceStopped;
        /// <summary>
        /// The single listening instance; Start disposes it and creates a new one each time it
        /// runs.
        /// </summary>
        private NamedPipeServerStream namedPipeServerStream;        
        private readonly NamedPipeServer namedPipeServer;
        private IAsyncResult asyncResult;
        private bool disposed = false;

        protected abstract string PipeName { get; }

        /// <summary>
        /// An exception thrown here reaches the handler's catch, so the request is never read or
        /// answered.
        /// </summary>
        protected abstract void ValidateClient(string callerAssemblyFilePath);

        /// <summary>
        /// Returning null means nothing is written back to the client.
        /// </summary>
        protected abstract Task<BaseResultDataContract> ProcessMessageAsync(byte[] data, UserAccountName userAccountName);

        public ListenerBase(ILogger logger, IDpapiHelper dpApiHelper, IAnalyticsManager analyticsManager)
        {
            this.logger = logger;            
            this.analyticsManager = analyticsManager;
            this.dpApiHelper = dpApiHelper;
            namedPipeServer = new NamedPipeServer();
        }

        public void Stop()
        {
            // The flag is set before disposing, so the callback woken by the disposal returns
            // early and its finally call to Start does nothing.
            isServiceStopped = true;
            DisposeNamedPipe();
        }

        public void Start()
        {
            try
            {
                logger.WriteInfoEx("starting pipe...");
                if (isServiceStopped)
                {
                    return;
                }

                // The previous instance is released first, so only one listening instance exists
                // at a time.
                DisposeNamedPipe();
                namedPipeServerStream = namedPipeServer.StartNamedPipeServer(PipeName);
                asyncResult = namedPipeServerStream.BeginWaitForConnection(PipeRequestHandlerAsync, namedPipeServerStream);
                logger.WriteInfoEx("pipe started");
            }
            catch (Exception ex) when(!ex.IsCritical(logger))
            {
                logger.WriteErrorEx("Error occurred while starting the pipe");
                analyticsManager.TrackError(ex);
                if (!isServiceStopped)
                {
                    logger.WriteInfoEx("restarting pipe...");
                    // Start retries itself after a pause, on another thread, until it succeeds or
                    // the service is stopped. Each failure is tracked before the retry.
                    Task.Delay(RestartDelay).ContinueWith(_ => Start());
                }
            }
        }

        /// <summary>
        /// Because this is async void, any exception not caught here would be lost to callers. The
        /// catch and finally keep listening alive whether the request succeeds or fails.
        /// </summary>
        private async void PipeRequestHandlerAsync(IAsyncResult ar)
        {
            try
            {
                using (var serverStream = (NamedPipeServerStream)ar.AsyncState)
                {
                    if (isServiceStopped)
                    {
                        return;
                    }

                    serverStream.EndWaitForConnection(ar);

                    // The result is 0 when the native call fails.
                    var clientProcessId = GetNamedPipeClientProcessId(serverStream);

                    UserAccountName userAccountName = null;
                    using (var clientProcess = Process.GetProcessById(clientProcessId))
                    {
                        // userAccountName can be null if the user is not logged in or in case of service.
                        userAccountName = GetUserName(clientProcess);

                        // The user name is deliberately kept out of the log.
                        logger.WriteInfoEx($"clientProcess id is {clientProcessId}: ProcessPath={clientProcess.MainModule.FileName}, user=Hidden");
                        ValidateClient(clientProcess.MainModule.FileName);
                    }

                    var inputMessage = ReadNamedPipeInput(namedPipeServerStream);

                    logger.WriteDebugEx("Pipe - Got a message...");
                    var namedPipeResponseData = await ProcessMessageAsync(inputMessage, userAccountName);

                    if (namedPipeResponseData != null)
                    {
                        logger.WriteDebugEx($"Pipe - Sending response with result {namedPipeResponseData.ResultCode}...");
                        SendDataToNamedPipeClient(serverStream, namedPipeResponseData);
                    }
                }
            }
            catch (Exception ex) when(!ex.IsCritical(logger))
            {
                analyticsManager.TrackErrorWithLogging(ex, "Pipe - Error processing the message");
            }
            finally
            {
                Start();
            }
        }

        protected virtual UserAccountName GetUserName(Process clientProcess) => null;

        /// <summary>
        /// The default transforms are symmetric: requests are decrypted and replies encrypted. An
        /// override of one usually needs a matching override of the other.
        /// </summary>
        protected virtual byte[] PreProcessRequestMessage(byte[] data) => dpApiHelper.Decrypt(data);

        protected virtual byte[] PostProcessResponseMessage(byte[] data) => dpApiHelper.Encrypt(data);

        protected void SendDataToNamedPipeClient(NamedPipeServerStream serverStream, BaseDataContract namedPipeClientData)
        {
            // Serializes against the declared BaseDataContract type. With
            // UseSimpleDictionaryFormat, dictionaries are written as plain JSON objects rather
            // than key/value arrays.
            var jsonSerializer = new DataContractJsonSerializer(typeof(BaseDataContract), new DataContractJsonSerializerSettings
            {
                UseSimpleDictionaryFormat = true,
            });

            using (var memoryStream = new MemoryStream())
            {
                jsonSerializer.WriteObject(memoryStream, namedPipeClientData);

                var resultBytes = memoryStream.ToArray();
                var output = PostProcessResponseMessage(resultBytes);

                // The whole reply goes out in one write with no length prefix.
                serverStream.Write(output, 0, output.Length);
            }
        }

        protected byte[] ReadNamedPipeInput(NamedPipeServerStream serverStream)
        {
            var buffer = new byte[2048];
            var numRead = 0;

            using (var memoryStream = new MemoryStream())
            {
                // Reads in 2048-byte chunks and stops after a short read, or once a message-mode
                // pipe reports the message complete. For example, 5000 bytes in byte mode are read
                // as 2048, 2048 and 904. A byte-mode request that is an exact multiple of 2048
                // bytes triggers one more Read.
                do
                {
                    numRead = serverStream.Read(buffer, 0, buffer.Length);

                    memoryStream.Write(buffer, 0, numRead);
                }
                while (numRead == buffer.Length && !(serverStream.ReadMode == PipeTransmissionMode.Message && serverStream.IsMessageComplete));

                // The transformed bytes overwrite the buffered input, and SetLength trims any
                // leftover tail. The returned array therefore holds exactly the output of
                // PreProcessRequestMessage.
                memoryStream.Position = 0;
                var byteArray = memoryStream.ToArray();
                var message = PreProcessRequestMessage(byteArray);
                memoryStream.Write(message, 0, message.Length);
                memoryStream.SetLength(message.Length);
                memoryStream.Position = 0;

                return memoryStream.ToArray();
            }
        }

        private int GetNamedPipeClientProcessId(NamedPipeServerStream pipeServer)
        {
            int clientProcessId;
            // Asks Win32 for the process id of the client connected to this pipe handle.
            if (NativeMethods.GetNamedPipeClientProcessId(pipeServer.SafePipeHandle.DangerousGetHandle(), out clientProcessId))
            {
                return clientProcessId;
            }

            // This can happend when the client pipe dies before we can get the process id
            Marshal.GetLastWin32Error();
            return 0;
        }

        private void DisposeNamedPipe()
        {
            try
            {
                if (namedPipeServerStream != null)
                {
                    // Disconnect is only valid on a connected pipe, so it is guarded.
                    if (namedPipeServerStream.IsConnected)
                    {
                        namedPipeServerStream.Disconnect();
                    }

                    namedPipeServerStream.Dispose();
                    namedPipeServerStream = null;
                }
            }
            catch(Exception ex)
            {
                // Errors are logged and tracked rather than rethrown, so Stop, Start and Dispose
                // can go on.
                analyticsManager.TrackErrorWithLogging(ex, "Error while disposing the pipe.");
            }
        }

        public void Dispose()
        {
            // Repeated Dispose calls do nothing after the first.
            if (!disposed)
            {
                DisposeNamedPipe();
                disposed = true;
            }
        }
    }
}
