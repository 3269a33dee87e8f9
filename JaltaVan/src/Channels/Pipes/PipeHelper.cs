using System;
using System.Diagnostics;
using System.IO.Pipes;
using System.Runtime.InteropServices;
using System.Security.Cryptography.X509Certificates;

namespace JaltaVan.Channels.Pipes
{
    /// <summary>
    /// Helpers for identifying and checking the process on the other end of a named pipe.
    /// </summary>
    public static class PipeHelper
    {
        [DllImport("kernel32.dll", SetLastError = true)]
        internal static extern bool GetNamedPipeClientProcessId(IntPtr Pipe, out uint ClientProcessId);

        [DllImport("kernel32.dll", SetLastError = true)]
        internal static extern bool GetNamedPipeServerProcessId(IntPtr Pipe, out uint ServerProcessId);

        /// <summary>
        /// Determines if the remote process is an executable whose signature matches our own.
        /// </summary>
        /// <returns></returns>
        public static bool VerifyRemoteIsAuthorized(int processID, string currentExecutablePath)
        {
            // get the remote process's file path
            var theirProcess = Process.GetProcessById(processID);
            string remoteFileName = theirProcess.MainModule?.FileName;

            bool isTrusted = WinTrustAuthTools.IsTrusted(remoteFileName); // also checks cert chain and revocation
            if (!isTrusted)
            {
                return false;
            }

            // check subject strings between expected and actual
            var theirCert = new X509Certificate2(X509Certificate.CreateFromSignedFile(remoteFileName));
            // CreateFromSignedFile throws if a file carries no signature, so both executables must
            // be signed.
            var ourCert = new X509Certificate2(X509Certificate.CreateFromSignedFile(currentExecutablePath));
            // Only the subject strings are compared, so a different certificate with the same
            // subject still passes.
            return (theirCert.Subject == ourCert.Subject);
        }
        
        /// <summary>
        /// Finds the process ID of the client connected to the specified pipe server.
        /// </summary>
        /// <param name="pipeServer"></param>
        /// <returns></returns>
        public static int GetNamedPipeClientProcID(NamedPipeServerStream pipeServer)
        {
            if (pipeServer == null)
                return 0;

            uint id;
            // Zero stands for both a null stream and a failed native call, so callers cannot tell
            // them apart.
            if (GetNamedPipeClientProcessId(pipeServer.SafePipeHandle.DangerousGetHandle(), out id))
                return (int)id;

            return 0;
        }

        /// <summary>
        /// Finds the process ID of the server the specified pipe client is connected to.
        /// </summary>
        /// <param name="pipeClient"></param>
        /// <returns></returns>
        public static int GetNamedPipeServerProcID(NamedPipeClientStream pipeClient)
        {
            if (pipeClient == null)
                return 0;

            uint id;
            // As with the client lookup, zero means either no stream or a failed call.
            if (GetNamedPipeServerProcessId(pipeClient.SafePipeHandle.DangerousGetHandle(), out id))
                return (int)id;

            return 0;
        }
    }
}
