/*
 * Resolves the user principal name for a Windows session. In an interactive process it asks
 * Windows for the current user's name. Otherwise it checks a cache keyed by domain and user name.
 * On a miss it looks up the session's account in the domain directory, and if that fails it runs
 * the Agent executable and reads back a machine-protected result file. Only non-null answers from
 * the directory or the Agent are cached, and every failure path logs and yields null.
 */
using NLog;
using System;
using System.Runtime.InteropServices;
using System.Security;
using System.Security.Principal;
using System.Text;
using System.DirectoryServices.AccountManagement;
using Privaro.Channels.Agent.Core.Helpers;
using Privaro.Channels.Agent.Core;
using System.IO;
using Privaro.Channels.AgentService;

namespace Privaro.Channels.AgentService.Helpers
{
    public class UserInfoHelper
    {
        /// <summary>
        /// Expression-bodied, so each use calls GetCurrentClassLogger again rather than holding one
        /// logger instance.
        /// </summary>
        private static Logger Logger => LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Created lazily on the first non-interactive call to GetSessionUserPrincipalName, so the
        /// interactive path never builds a cache.
        /// </summary>
        private UserPrincipalNameCacheHelper upnCacheHelper;
        /// <summary>
        /// Assigned only in the constructor and used to clear and read the Agent's shared Temp
        /// folder.
        /// </summary>
        private readonly ISharedFileHelper sharedFileHelper;

        #region Helper methods
        /// <summary>
        /// Token information class passed to both GetTokenInformation calls so the buffer is filled
        /// with a TOKEN_USER structure.
        /// </summary>
        private const uint TokenUser = 0x1;
        #endregion

        public UserInfoHelper()
        {
            sharedFileHelper = new SharedFileHelper();
        }
        /// <summary>
        /// Returns the trimmed name from GetUserNameEx with format code 8, or null when the call
        /// reports failure or throws.
        /// </summary>
        private string GetUserPrincipalNameFromWindows()
        {
            var sb = new StringBuilder(1024);
            // Passed by ref in characters; it starts at the 1024-character capacity of the
            // StringBuilder.
            var size = (uint)sb.Capacity;
            try
            {
                Logger.Info(" - Executing UPN fetch");
                var success = Win32Api.GetUserNameEx(8, sb, ref size);
                if (success != 0)
                {
                    return sb.ToString().Trim();
                }
            }
            catch (Exception e)
            {
                Logger.Error(" - Error while getting UPN {message}", e.Message);
            }
            Logger.Error(" - Can't get UserPrincipalName for current user");
            return null;
        }
        /// <summary>
        /// Gets the account name behind a session through a chain of steps: the session token, then
        /// its TOKEN_USER, then the SID string, then the NTAccount translation. Each unmanaged
        /// allocation is released in its own finally, innermost first.
        /// </summary>
        private string GetUserNameFromSessionId(uint sessionId)
        {
            var userToken = IntPtr.Zero;
            string username = null;
            if (!Win32Api.WTSQueryUserToken(sessionId, ref userToken))
            {
                Logger.Error("Can't get user token to find the UPN, sessionId: {sessionId}", sessionId);
                return null;
            }
            Logger.Info("User token found");
            try
            {
                // A first call with a zero-length buffer only reports the size needed; it is
                // expected to fail. A success or a zero size therefore means there is nothing
                // usable to read.
                if (Win32Api.GetTokenInformation(userToken, TokenUser, IntPtr.Zero, 0, out uint infoSize) || infoSize == 0)
                {
                    Logger.Error("No tokenInformation found");
                    return null;
                }
                Logger.Info("Got token information");
                var buffer = Marshal.AllocHGlobal((int)infoSize);

                try
                {
                    if (!Win32Api.GetTokenInformation(userToken, TokenUser, buffer, infoSize, out _))
                    {
                        Logger.Error("No secondary tokenInformation found");
                        return null;
                    }
                    Logger.Info("Got GetTokenInformation again");
                    var tokenUser = (TOKEN_USER)Marshal.PtrToStructure(buffer, typeof(TOKEN_USER));
                    if (!Win32Api.ConvertSidToStringSid(tokenUser.User.Sid, out IntPtr sidPtr))
                    {
                        Logger.Error("ConvertSidToStringSid failed");
                        return null;
                    }
                    // The string from ConvertSidToStringSid is unmanaged memory, so it must stay
                    // allocated until this copy is made; the LocalFree below releases it.
                    var sid = Marshal.PtrToStringAuto(sidPtr);
                    Logger.Info("String value of SID computed");

                    try
                    {
                        var securityIdentifier = new SecurityIdentifier(sid);
                        // A translation failure is only logged, which leaves username null, so the
                        // method returns null even though no outer catch ran.
                        username = securityIdentifier.Translate(typeof(NTAccount)).Value;
                        Logger.Info("Return securityIdentifier from string");
                    }
                    catch (Exception e)
                    {
                        Logger.Error("Error while translating SID");
                        Logger.Error(e);
                    }
                    finally
                    {
                        Win32Api.LocalFree(sidPtr);
                    }
                }
                catch (Exception e)
                {
                    Logger.Error("Error in GetUserNameFromSessionId");
                    Logger.Error(e);
                }
                finally
                {
                    Marshal.FreeHGlobal(buffer);
                }
            }
            catch (Exception e)
            {
                Logger.Error("Global error in GetUserNameFromSessionId");
                Logger.Error(e);
                return null;
            }
            finally
            {
                // Runs on every path after the token was obtained, including the early returns
                // inside the try.
                Win32Api.CloseHandle(userToken);
            }
            return username;
        }

        /// <summary>
        /// Searches the current machine's domain, using the translated session account name as the
        /// SAM account name. It returns null when the user is not found, and also when the context
        /// or the search throws.
        /// </summary>
        private string GetUserPrincipalName(uint sessionId)
        {
            string upn = null;
            try
            {
                using (PrincipalContext principalContext = new PrincipalContext(ContextType.Domain))
                {
                    try
                    {
                        UserPrincipal user = UserPrincipal.FindByIdentity(principalContext, IdentityType.SamAccountName, GetUserNameFromSessionId(sessionId));
                        if (user != null)
                        {
                            Logger.Info("User found in AD");
                            upn = user.UserPrincipalName;
                        }
                        else
                        {
                            Logger.Error("User not found in AD");
                        }
                    }
                    catch (Exception e)
                    {
                        Logger.Error("Error while searching user in AD");
                        Logger.Error(e);
                        return null;
                    }
                }
            }
            catch (Exception e)
            {
                Logger.Error("Error in GetUserPrincipalName");
                Logger.Error(e);
                return null;
            }
            Logger.Info("End of process, UPN found: {result}", upn);
            return upn;
        }

        /// <summary>
        /// When the process is interactive, sessionId, domainName and userName are ignored and the
        /// current process user's name is returned. Otherwise the cache is tried first, then the
        /// directory, then the Agent.
        /// </summary>
        public string GetSessionUserPrincipalName(uint sessionId, string domainName, string userName)
        {
            Logger.Info("Start to search for UPN");
            if (Environment.UserInteractive)
            {
                Logger.Info("Getting UPN from GetUserNameEx(), dev env");
                return GetUserPrincipalNameFromWindows();
            }
            if (upnCacheHelper == null)
                upnCacheHelper = new UserPrincipalNameCacheHelper();
            string result = null;
            var upn = upnCacheHelper.Get(domainName, userName);
            if (upn == null)
            {
                Logger.Info("UPN not found in cache");
                Logger.Info("Searching UPN");

                result = GetUserPrincipalName(sessionId);
                if (result != null)
                {
                    Logger.Info("UPN found");
                    // A null result is never stored, so a failed lookup is tried again on the next
                    // call.
                    upnCacheHelper.Set(domainName, userName, result);
                }
                else
                {
                    Logger.Info("UPN not found, Asking Agent to retrieve");

                    try
                    {
                        // Agent failures are caught here, so the caller gets null rather than an
                        // exception.
                        result = GetUPNFromAgent(domainName, userName);
                        if (result != null)
                        {
                            Logger.Info(" - UPN found from Agent {upn}", result);
                            upnCacheHelper.Set(domainName, userName, result);
                        }
                    }
                    catch (Exception e)
                    {
                        Logger.Error("Error wile getting from agent {message}", e.Message);
                    }
                }
            }
            else
            {
                Logger.Info("UPN found in cache");
                result = upn;
            }
            return result;
        }

        private string GetUPNFromAgent(string domainName, string userName)
        {
            var agentFolder = "Privaro\\Channels Agent";
            var channelsFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), agentFolder, "Temp");
            Logger.Info("ChannelsFolder {path}", channelsFolder);
            // Clearing the folder before the run means a result file left by an earlier run cannot
            // be read as this run's answer. Clearing it again afterwards removes this run's file.
            sharedFileHelper.CleanDirectory(channelsFolder);
            string result = FetchUPNWithAgent(channelsFolder, domainName, userName);
            sharedFileHelper.CleanDirectory(channelsFolder);
            return result;
        }
        private string FetchUPNWithAgent(string folderPath, string domainName, string userName)
        {
            Logger.Info("Starting Agent execution to fetch UPN");
            // Lancement de l’Agent
            ApplicationLoader.Start(Privaro.Channels.AgentService.Utils.GetAgentPath(), "--upn --dom " + QuoteArgument(domainName) + " --user " + QuoteArgument(userName));
            // The file is read immediately after Start returns, so the code relies on the Agent
            // having written its result by then.
            Logger.Info("Execution ended");

            // récupération du fichier de résultat
            var filePath = sharedFileHelper.GetUpnFilePath(folderPath, domainName, userName);
            // Decrypts with DPAPI at machine scope and no extra entropy. It succeeds only for data
            // protected the same way on this machine and throws otherwise, which the caller
            // catches.
            byte[] hashDecoded = System.Security.Cryptography.ProtectedData.Unprotect(sharedFileHelper.ReadFileContent(filePath), null, System.Security.Cryptography.DataProtectionScope.LocalMachine);
            // The decrypted bytes are read as ASCII, so any byte above 127 becomes '?'.
            return Encoding.ASCII.GetString(hashDecoded, 0, hashDecoded.Length);
        }

        /// <summary>
        /// Wraps a value in double quotes for the Agent command line and backslash-escapes any
        /// embedded quotes. A trailing backslash is doubled so it cannot escape the closing quote;
        /// for example, DOM\ becomes "DOM\\". A null value becomes "".
        /// </summary>
        private static string QuoteArgument(string value)
        {
            var escaped = (value ?? string.Empty).Replace("\"", "\\\"");
            if (escaped.EndsWith("\\"))
                escaped += "\\";
            return "\"" + escaped + "\"";
        }
    }
}
