/*
 * Wraps the user32 calls and Win32 constants the application needs. It registers a named window
 * message once, exposes window-style access and a native message box, and maps WPF button and icon
 * choices to Win32 flags. ShowTopMostMessageBox shows a WPF-style prompt through the native
 * MessageBox so that it stays above other windows, then turns the native return code back into a
 * MessageBoxResult.
 */
using System;
using System.Runtime.InteropServices;
using System.Windows;

namespace DrasaVo.Core
{
    internal static class NativeMethods
    {
        // signal window has received some message
        [DllImport("user32.dll", EntryPoint = "SendMessage")]
        public static extern bool SendMessage(IntPtr hwnd, int msg, IntPtr wparam, IntPtr lparam);

        /// <summary>
        /// Win32 returns the same message id for the same string in every process, so separate
        /// instances can agree on a message without sharing a constant.
        /// </summary>
        [DllImport("user32.dll", EntryPoint = "RegisterWindowMessage")]
        public static extern int RegisterWindowMessage(string message);

        /// <summary>
        /// Registered once, when the class is first used; a zero value would mean the registration
        /// failed.
        /// </summary>
        public static readonly int WM_SHOWMAINWINDOW = RegisterWindowMessage("WM_SHOWMAINWINDOW");

        /// <summary>
        /// GWL_STYLE is the index GetWindowLong and SetWindowLong use to read or write the window
        /// style bits, such as WS_SYSMENU; HWND_BROADCAST sends a message to every top-level
        /// window.
        /// </summary>
        public const int GWL_STYLE = -16, HWND_BROADCAST = 0xffff;
        public const int WS_SYSMENU = 0x80000;

        /// <summary>
        /// SetLastError lets callers read the Win32 error through Marshal.GetLastWin32Error when
        /// the call returns zero.
        /// </summary>
        [DllImport("user32.dll", SetLastError = true, EntryPoint = "GetWindowLong")]
        public static extern int GetWindowLong(IntPtr hWnd, int nIndex);

        [DllImport("user32.dll", EntryPoint = "SetWindowLong")]
        public static extern int SetWindowLong(IntPtr hWnd, int nIndex, int dwNewLong);

        [DllImport("User32.dll", CharSet = CharSet.Unicode, EntryPoint = "MessageBox")]
        public static extern int MessageBox(IntPtr windowhandle, string message, string caption, uint flag);

        public const uint MB_TOPMOST = 0x00040000U;
        public const uint MB_OKCANCEL = 0x00000001U;
        public const uint MB_OK = 0x00000000U;
        public const uint MB_YESNO = 0x00000004U;
        public const uint MB_YESNOCANCEL = 0x00000003U;
        public const uint MB_ICONASTERISK = 0x00000040U;
        public const uint MB_ICONERROR = 0x00000010U;
        public const uint MB_ICONQUESTION = 0x00000020U;
        public const uint MB_ICONEXCLAMATION = 0x00000030U;
        public const int IDCANCEL = 2;
        public const int IDNO = 7;
        public const int IDOK = 1;
        public const int IDYES = 6;

        /// <summary>
        /// The flags are built by OR-ing one button value and one icon value onto MB_TOPMOST; for
        /// example YesNo with Question gives 0x40000 | 0x4 | 0x20 = 0x40024.
        /// </summary>
        public static MessageBoxResult ShowTopMostMessageBox(string message, string caption, MessageBoxButton button, MessageBoxImage icon)
        {
            uint windowButton = MB_TOPMOST;
            switch (button)
            {
                case MessageBoxButton.OK:
                    windowButton |= MB_OK;
                    break;
                case MessageBoxButton.OKCancel:
                    windowButton |= MB_OKCANCEL;
                    break;
                case MessageBoxButton.YesNo:
                    windowButton |= MB_YESNO;
                    break;
                case MessageBoxButton.YesNoCancel:
                    windowButton |= MB_YESNOCANCEL;
                    break;
            }
            // Asterisk, Hand and Exclamation share values with Information, Error/Stop and Warning
            // in the WPF enum, so those aliases land here too; None adds no icon flag.
            switch (icon)
            {
                case MessageBoxImage.Asterisk:
                    windowButton |= MB_ICONASTERISK;
                    break;
                case MessageBoxImage.Hand:
                    windowButton |= MB_ICONERROR;
                    break;
                case MessageBoxImage.Exclamation:
                    windowButton |= MB_ICONEXCLAMATION;
                    break;
                case MessageBoxImage.Question:
                    windowButton |= MB_ICONQUESTION;
                    break;
            }
            // A zero owner handle means the box has no owner window, so it can appear even when no
            // application window exists or has focus.
            int result = MessageBox(IntPtr.Zero, message, caption, windowButton);
            MessageBoxResult messageBoxResult = MessageBoxResult.None;
            // Any code not listed, including zero when the call fails, returns
            // MessageBoxResult.None.
            switch (result)
            {
                case IDNO:
                    messageBoxResult = MessageBoxResult.No;
                    break;
                case IDCANCEL:
                    messageBoxResult = MessageBoxResult.Cancel;
                    break;
                case IDYES:
                    messageBoxResult = MessageBoxResult.Yes;
                    break;
                case IDOK:
                    messageBoxResult = MessageBoxResult.OK;
                    break;
            }
            return messageBoxResult;
        }
    }
}
