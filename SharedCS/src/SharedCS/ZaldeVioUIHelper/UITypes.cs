/*
 * Interop types for the native menu bar and message box calls; LayoutKind.Sequential keeps the
 * fields in declared order when they are marshaled.
 */
using System;
using System.Runtime.InteropServices;

namespace SharedCS.ZaldeVioUIHelper
{
    /// <summary>
    /// The types that the native menu bar and message box calls take.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct ControlCallbacks
    {
        public IntPtr context;
        public IntPtr callback;
    }

    public class MessageBox
    {
        /// <summary>
        /// CharSet.Unicode makes text marshal as a UTF-16 string pointer.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        public struct PInvokeButton
        {
            public int id;
            public string text;
        }

        public class Params
        {
            public enum IconT
            {
                none,
                information,
                warning,
                error
            }
        }
    }
}
