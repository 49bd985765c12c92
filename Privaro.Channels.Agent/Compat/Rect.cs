/*
 * Mirrors the native RECT; sequential layout keeps the four edge fields in native order.
 */
using System.Runtime.InteropServices;

namespace Privaro.Channels.Agent.Compat
{
    [StructLayout(LayoutKind.Sequential)]
    public struct Rect
    {
        public int Left;
        public int Top;
        public int Right;
        public int Bottom;
    }
}
