using System;
using System.IO.Pipes;
using System.Security.AccessControl;
using System.Security.Principal;

namespace Okta.IdentityService.InterprocessCommunication
{
    /// <summary>
    /// Creates the pipe server instances for the listener, each carrying (on Windows) an ACL that
    /// decides which accounts may connect.
    /// </summary>
    public class NamedPipeServer
    {
        /// <summary>
        /// Start the Named Pipe server
        /// </summary>
        public NamedPipeServerStream StartNamedPipeServer(string pipeName)
        {
            return StartNamedPipeServer(pipeName, false);
        }

        /// <summary>
        /// Start the Named Pipe server with option to allow only admins
        /// </summary>
        public NamedPipeServerStream StartNamedPipeServer(string pipeName, bool onlyAllowAdmins)
        {
            // Only Windows has message mode and pipe ACLs; elsewhere (Mono on Linux) the pipe is
            // created in byte mode without the ACL.
            if (Environment.OSVersion.Platform != PlatformID.Win32NT)
            {
                return new NamedPipeServerStream(pipeName, PipeDirection.InOut, 1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous, 2048, 2048);
            }

            var pipeSecurity = new PipeSecurity();

            // The Network Service deny rule is added whether or not onlyAllowAdmins is set, so
            // that account can never open the pipe.
            pipeSecurity.AddAccessRule(
                new PipeAccessRule(
                    new SecurityIdentifier(WellKnownSidType.NetworkServiceSid, null), // Network Service
                    PipeAccessRights.FullControl,
                    AccessControlType.Deny));

            pipeSecurity.AddAccessRule(
                new PipeAccessRule(
                    new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null), // SYSTEM
                    PipeAccessRights.FullControl,
                    AccessControlType.Allow));

            // When onlyAllowAdmins is true, SYSTEM and the administrators are the only accounts
            // given access.
            if (!onlyAllowAdmins)
            {
                pipeSecurity.AddAccessRule(
                    new PipeAccessRule(
                        new SecurityIdentifier(WellKnownSidType.BuiltinUsersSid, null), // Built-in users
                        PipeAccessRights.FullControl,
                        AccessControlType.Allow));
            }

            pipeSecurity.AddAccessRule(
                    new PipeAccessRule(
                        new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid, null), // Local admins
                        PipeAccessRights.FullControl,
                        AccessControlType.Allow));

            // One instance allows one client at a time. Message mode keeps each request as one
            // read unit, and the 2048-byte buffers size the kernel buffers.
            return new NamedPipeServerStream(
                pipeName,
                PipeDirection.InOut,
                1,
                PipeTransmissionMode.Message,
                PipeOptions.Asynchronous,
                2048, // InBufferSize
                2048, // OutBufferSize
                pipeSecurity);
        }
    }
}
