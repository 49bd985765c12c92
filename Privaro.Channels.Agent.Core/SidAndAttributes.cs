using System;

namespace Privaro.Channels.Agent.Core
{
    /// <summary>
    /// Sid is a raw pointer, valid only while the native buffer holding it lives.
    /// </summary>
    public struct SidAndAttributes
    {
        //Pointer to an SID structure.
        public IntPtr Sid;

        //Specifies attributes of the SID.
        public uint Attributes;
    }
}
