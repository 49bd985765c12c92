using System;
using System.Runtime.InteropServices;

namespace Privaro.Channels.Agent.Core
{
    /// <summary>
    /// Native STARTUPINFO layout. cb must hold the marshalled size.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    public struct StartupInfo
    {
        /// <summary>
        /// CharSet.Unicode marshals the strings as UTF-16 pointers. Field order and sizes must
        /// match the native structure exactly.
        /// </summary>
        public int cb;
        public string lpReserved;
        public string lpDesktop;
        public string lpTitle;
        public int dwX;
        public int dwY;
        public int dwXSize;
        public int dwYSize;
        public int dwXCountChars;
        public int dwYCountChars;
        public int dwFillAttribute;
        public int dwFlags;
        /// <summary>
        /// Honoured only when dwFlags includes STARTF_USESHOWWINDOW.
        /// </summary>
        public short wShowWindow;
        public short cbReserved2;
        public IntPtr lpReserved2;
        public IntPtr hStdInput;
        public IntPtr hStdOutput;
        public IntPtr hStdError;
    }
}
