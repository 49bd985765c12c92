/*
 * Win32 security attributes passed to token duplication and process creation.
 */
using System;

namespace Privaro.Channels.Agent.Core
{
    public struct SecurityAttributes
    {
        public int nLength;
        public IntPtr lpSecurityDescriptor;
        public bool bInheritHandle;
    }
}
