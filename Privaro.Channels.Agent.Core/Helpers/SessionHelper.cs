/*
 * Reports the active Windows session and its user, domain and UPN, along with the system time
 * zone. In an interactive process the user and domain come from IEnvironmentHelper; otherwise they
 * are queried through ISessionWin32 for the active session. The session id, user and domain
 * lookups log failures and return -1 or an empty string instead of throwing.
 */
using System;
using System.Collections.Generic;
using Microsoft.Extensions.Logging;
using Privaro.Channels.Agent.Core.Compat;
using Privaro.Channels.Agent.Core.Models;
using NodaTime;

namespace Privaro.Channels.Agent.Core.Helpers
{
    public class SessionHelper : ISessionHelper
    {
        private readonly ILogger<SessionHelper> logger;
        private readonly ISessionWin32 sessionWin32;
        private readonly IEnvironmentHelper environmentHelper;

        public SessionHelper(ISessionWin32 sessionWin32, IEnvironmentHelper environmentHelper, ILogger<SessionHelper> logger)
        {
            this.sessionWin32 = sessionWin32;
            this.environmentHelper = environmentHelper;
            this.logger = logger;
        }

        public int GetActiveSessionId()
        {
            // -1 is returned when the native lookup throws, so callers must treat a negative id as
            // no active session.
            var activeSessionId = -1;
            try
            {
                activeSessionId = sessionWin32.GetActiveSessionId();
            }
            catch (Exception ex)
            {
                logger.LogError(ex.Message);
            }

            return activeSessionId;
        }

        /// <summary>
        /// In an interactive process the environment user is used. Otherwise the name is queried
        /// through WTS for the active session id. Returns empty string on failure.
        /// </summary>
        public string GetUserName()
        {
            var userName = string.Empty;
            try
            {
                if (environmentHelper.UserInteractive)
                {
                    userName = environmentHelper.UserName;
                }
                else
                {
                    userName = sessionWin32.GetInformation(GetActiveSessionId(), WTS_INFO_CLASS.WTSUserName);
                }
            }
            catch (Exception ex)
            {
                logger.LogError(ex.Message);
            }

            return userName;
        }

        public string GetDomainName()
        {
            // Same choice as for the user name: the environment domain when interactive, otherwise
            // the WTS domain of the active session; empty on any exception.
            var domainName = string.Empty;
            try
            {
                if (environmentHelper.UserInteractive)
                {
                    domainName = environmentHelper.UserDomainName;
                }
                else
                {
                    domainName = sessionWin32.GetInformation(GetActiveSessionId(), WTS_INFO_CLASS.WTSDomainName);
                }
            }
            catch (Exception ex)
            {
                logger.LogError(ex.Message);
            }

            return domainName;
        }

        public string GetUserPrincipalName()
        {
            // Only an interactive process can get a UPN here; a non-interactive one always gets
            // null, with an error logged.
            if (environmentHelper.UserInteractive)
            {
                return sessionWin32.GetUserPrincipalName();
            }
            logger.LogError("Can't get UserPrincipalName for current user");
            return null;
        }

        public string GetTimeZone()
        {
            // Returns the IANA id from NodaTime's TZDB, such as "Europe/Paris", not a Windows time
            // zone name.
            return DateTimeZoneProviders.Tzdb.GetSystemDefault().Id;
        }

        public List<SessionInfo> GetActiveSessionsList()
        {
            return sessionWin32.GetActiveSessionsList();
        }
    }
}
