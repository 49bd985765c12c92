namespace Privaro.Channels.Agent.Core
{
    /// <summary>
    /// Connection state of a session; the numbers are the native ones.
    /// </summary>
    public enum WtsConnectStateClass
    {
        WTSActive = 0,
        WTSConnected = 1,
        WTSConnectQuery = 2,
        WTSShadow = 3,
        WTSDisconnected = 4,
        WTSIdle = 5,
        WTSListen = 6,
        WTSReset = 7,
        WTSDown = 8,
        WTSInit = 9
    }
}
