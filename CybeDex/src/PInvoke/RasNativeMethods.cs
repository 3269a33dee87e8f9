using System;
using System.Runtime.InteropServices;
using System.Text;
using CybeDex.PInvoke.Structs;
using CybeDex.rasapi32.Structs;

namespace CybeDex
{
    /// <summary>
    /// The rasapi32 and kernel32 calls of the IKEv2 connector. The RAS calls return 0 on success
    /// or a RAS error code.
    /// </summary>
    public static class RasNativeMethods
    {
        public const uint FORMAT_MESSAGE_FROM_SYSTEM = 0x00001000;

        [DllImport("rasapi32.dll", EntryPoint = "RasHangUp", CharSet = CharSet.Auto)]
        public static extern uint HangUp(IntPtr hrasconn);

        [DllImport("rasapi32.dll", EntryPoint = "RasGetConnectionStatistics")]
        public static extern uint GetConnectionStatistics(IntPtr hRasConn, ref RASSTATS lpStatistics);

        [DllImport("rasapi32.dll", EntryPoint = "RasValidateEntryName", CharSet = CharSet.Auto)]
        public static extern int ValidateEntryName(string lpszPhonebook, string lpszEntry);

        [DllImport("rasapi32.dll", EntryPoint = "RasEnumConnections", CharSet = CharSet.Auto)]
        public static extern int EnumConnections([In, Out] RASCONN[] lprasconn, ref int lpcb, out int lpcConnections);

        [DllImport("rasapi32.dll", EntryPoint = "RasGetConnectStatus", CharSet = CharSet.Auto)]
        public static extern int GetConnectStatus(IntPtr hrasconn, IntPtr lprasconnstatus);

        /// <summary>
        /// With notifier type 2 the callback is a RasDialFunc2; a null extensions array passes
        /// NULL.
        /// </summary>
        [DllImport("rasapi32.dll", EntryPoint = "RasDial", CharSet = CharSet.Auto)]
        public static extern uint Dial(byte[] lpRasDialExtensions, string lpszPhonebook, IntPtr lpRasDialParams,
            int dwNotifierType, RasDialFunc2 lpvNotifier, ref IntPtr lphRasConn);

        [DllImport("rasapi32.dll", EntryPoint = "RasSetEntryProperties", CharSet = CharSet.Auto)]
        public static extern uint SetEntryProperties(string lpszPhonebook, string lpszEntry, ref RASENTRY lpRasEntry,
            int dwEntryInfoSize, IntPtr lpbDeviceInfo, int dwDeviceInfoSize);

        [DllImport("rasapi32.dll", EntryPoint = "RasGetEntryProperties", CharSet = CharSet.Auto)]
        public static extern uint GetEntryProperties(string lpszPhonebook, string lpszEntry, IntPtr lpRasEntry,
            ref uint lpdwEntryInfoSize, IntPtr lpbDeviceInfo, IntPtr lpdwDeviceInfoSize);

        [DllImport("rasapi32.dll", EntryPoint = "RasConnectionNotification", CharSet = CharSet.Auto)]
        public static extern uint ConnectionNotification(IntPtr hrasconn, IntPtr hEvent, RASNotification dwFlags);

        [DllImport("rasapi32.dll", EntryPoint = "RasGetErrorString", CharSet = CharSet.Auto)]
        public static extern uint GetErrorString(int uErrorValue, StringBuilder lpszErrorString, int cBufSize);

        [DllImport("kernel32.dll", EntryPoint = "CreateEvent", CharSet = CharSet.Auto, SetLastError = true)]
        public static extern IntPtr K32CreateEvent(IntPtr lpEventAttributes, bool bManualReset, bool bInitialState, string lpName);

        [DllImport("kernel32.dll", EntryPoint = "FormatMessage", CharSet = CharSet.Auto, SetLastError = true)]
        public static extern uint K32FormatMessage(uint dwFlags, IntPtr lpSource, uint dwMessageId, uint dwLanguageId,
            StringBuilder lpBuffer, uint nSize, IntPtr arguments);
    }
}
