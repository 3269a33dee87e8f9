using System;
using System.Runtime.InteropServices;
using System.Security;
using System.Text;
using CybeDex.Enums;
using DrasaVo.Localization;

namespace DrasaVo.Core.Helpers
{
    /// <summary>
    /// Small helpers that the screens share.
    /// </summary>
    public class CommonHelper
    {
        /// <summary>
        /// The token that lets the sign-up page continue a sign-up the user left: the user name and
        /// password as URL-safe Base64 of "name:password". It goes into the link's fragment, which
        /// the browser keeps to itself. Null when either is empty.
        /// </summary>
        public string getSignupToken(string username, SecureString password)
        {
            if (string.IsNullOrWhiteSpace(username) || password == null || password.Length == 0)
            {
                return null;
            }

            var pointer = Marshal.SecureStringToGlobalAllocUnicode(password);
            try
            {
                var bytes = Encoding.UTF8.GetBytes(username.Trim() + ":" + Marshal.PtrToStringUni(pointer));
                return Convert.ToBase64String(bytes).TrimEnd('=').Replace('+', '-').Replace('/', '_');
            }
            finally
            {
                Marshal.ZeroFreeGlobalAllocUnicode(pointer);
            }
        }

        /// <summary>
        /// A line that tells what the protocol is good for; protocols that share a name share it.
        /// </summary>
        public string GetProtocolDescription(Protocol protocol)
        {
            switch (protocol)
            {
                case Protocol.OpenVpnSsl:
                case Protocol.OpenVpnSslTap:
                case Protocol.Chameleon:
                    return Resources.ProtocolChameleonDescription;

                case Protocol.OpenVPN:
                    return Resources.ProtocolOpenVPN256Description;

                case Protocol.IKEv2:
                    return Resources.ProtocolIKEv2Description;

                case Protocol.WireGuard:
                    return Resources.ProtocolWireGuardDescription;

                default:
                    return Resources.ProtocolUnsetDescription;
            }
        }
    }
}
