/*
 * One entry from a WTS session enumeration: session id, ANSI window station name and connection
 * state.
 */
using System.Runtime.InteropServices;

namespace Privaro.Channels.Agent.Core
{
    public struct WtsSessionInfo
    {
        public int SessionID;
        [MarshalAs(UnmanagedType.LPStr)] public string pWinStationName;
        public WtsConnectStateClass State;
    }
}
