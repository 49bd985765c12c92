namespace Privaro.Channels.Agent.Core
{
    /// <summary>
    /// Information classes of WTSQuerySessionInformation; the numbers are the native ones.
    /// </summary>
    public enum WTS_INFO_CLASS
    {
        WTSInitialProgram = 0,
        WTSApplicationName = 1,
        WTSWorkingDirectory = 2,
        WTSOEMId = 3,
        WTSSessionId = 4,
        WTSUserName = 5,
        WTSWinStationName = 6,
        WTSDomainName = 7,
        WTSConnectState = 8
    }
}
