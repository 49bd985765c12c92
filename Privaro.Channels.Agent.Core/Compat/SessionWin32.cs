using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Text;
using Privaro.Channels.Agent.Core.Helpers;
using Privaro.Channels.Agent.Core.Models;

namespace Privaro.Channels.Agent.Core.Compat
{
    /// <summary>
    /// Session queries through the Terminal Services API.
    /// </summary>
    public class SessionWin32 : ISessionWin32
    {
        /// <summary>
        /// Name format passed to GetUserNameEx to request the user principal name.
        /// </summary>
        private const int NameUserPrincipal = 8;

        private readonly IUserPrincipalNameCacheHelper userPrincipalNameCache;
        private readonly IEnvironmentHelper environmentHelper;

        public SessionWin32(IUserPrincipalNameCacheHelper userPrincipalNameCache, IEnvironmentHelper environmentHelper)
        {
            this.userPrincipalNameCache = userPrincipalNameCache;
            this.environmentHelper = environmentHelper;
        }

        /// <summary>
        /// The native value is unsigned. With no session attached to the console it is 0xFFFFFFFF,
        /// which this cast turns into -1.
        /// </summary>
        public int GetActiveSessionId()
        {
            return (int)Win32Api.WTSGetActiveConsoleSessionId();
        }

        /// <summary>
        /// Throws when the query fails. The native buffer is freed even if converting it to an ANSI
        /// string throws.
        /// </summary>
        public string GetInformation(int sessionId, WTS_INFO_CLASS requestedInfo)
        {
            if (!Win32Api.WTSQuerySessionInformation(Win32Api.WTS_CURRENT_SERVER_HANDLE, sessionId, requestedInfo, out var buffer, out _))
            {
                throw new InvalidOperationException($"WTSQuerySessionInformation failed for session {sessionId}");
            }

            try
            {
                return Marshal.PtrToStringAnsi(buffer);
            }
            finally
            {
                // The buffer comes from the Terminal Services API, so only WTSFreeMemory may
                // release it.
                Win32Api.WTSFreeMemory(buffer);
            }
        }

        /// <summary>
        /// Asks the directory first and caches the answer; when the directory cannot answer (offline),
        /// the cached name is returned.
        /// </summary>
        public string GetUserPrincipalName()
        {
            // Capacity is counted in characters. A name longer than 1024 characters makes the call
            // fail, and the cached name is returned instead.
            var size = 1024u;
            var name = new StringBuilder((int)size);
            if (Win32Api.GetUserNameEx(NameUserPrincipal, name, ref size))
            {
                // The cache is keyed by domain and user name, so a later offline call for the same
                // account finds this value.
                userPrincipalNameCache.Set(environmentHelper.UserDomainName, environmentHelper.UserName, name.ToString());
                return name.ToString();
            }

            return userPrincipalNameCache.Get(environmentHelper.UserDomainName, environmentHelper.UserName);
        }

        public List<SessionInfo> GetActiveSessionsList()
        {
            var sessions = new List<SessionInfo>();
            var sessionInfoPtr = IntPtr.Zero;
            var count = 0;

            // Reserved must be 0 and version must be 1. On failure an empty list is returned and
            // there is nothing to free.
            if (!Win32Api.WTSEnumerateSessions(Win32Api.WTS_CURRENT_SERVER_HANDLE, 0, 1, ref sessionInfoPtr, ref count))
            {
                return sessions;
            }

            try
            {
                // Entries are contiguous. With a 12-byte entry, entry 2 starts at the base pointer
                // plus 24.
                var size = Marshal.SizeOf<WtsSessionInfo>();
                for (var i = 0; i < count; i++)
                {
                    var info = Marshal.PtrToStructure<WtsSessionInfo>(sessionInfoPtr + i * size);
                    // Disconnected, listening and idle sessions are left out.
                    if (info.State == WtsConnectStateClass.WTSActive)
                    {
                        sessions.Add(new SessionInfo { Id = info.SessionID });
                    }
                }
            }
            finally
            {
                Win32Api.WTSFreeMemory(sessionInfoPtr);
            }

            return sessions;
        }
    }
}
