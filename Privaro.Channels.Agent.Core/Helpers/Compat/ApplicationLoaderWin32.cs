/*
 * Starts a program inside another Windows session under that session's logged-on user.
 * StartProcessInSession gets the user's token for the session and duplicates it as a primary
 * token. It builds that user's environment block and hands all three to CreateProcessAsUser. Each
 * failing step logs an error, closes the handles opened so far and returns false.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Security.Principal;
using Microsoft.Extensions.Logging;
using Privaro.Channels.Agent.Core.Helpers.Compat;

namespace Privaro.Channels.Agent.Core.Helpers.Compat
{
    public class ApplicationLoaderWin32 : IApplicationLoaderWin32, IApplicationLoader
    {
        private readonly ILogger<ApplicationLoaderWin32> logger;

        public ApplicationLoaderWin32(ILogger<ApplicationLoaderWin32> logger)
        {
            this.logger = logger;
        }

        /// <summary>
        /// Returns true only when CreateProcessAsUser succeeds, and the new process's handles are
        /// closed before returning, so the caller gets no handle to it.
        /// </summary>
        public bool StartProcessInSession(uint sessionId, string applicationPath, string arguments, bool visible)
        {
            IntPtr hToken = IntPtr.Zero;

            //récupération du token de l'utilisateur distant
            if (!Win32Api.WTSQueryUserToken(sessionId, ref hToken))
            {
                logger.LogError("Failed to query user token");
                return false;
            }

            IntPtr hUserTokenDup = IntPtr.Zero;

            //duplication du token
            SecurityAttributes sa = new SecurityAttributes();
            // The Win32 calls read nLength as the struct size, so it is set before use; the same
            // sa also serves as process and thread attributes below.
            sa.nLength = Marshal.SizeOf(sa);
            // CreateProcessAsUser needs a primary token, hence TokenPrimary; on failure only
            // hToken is open, so only it is closed.
            if (!Win32Api.DuplicateTokenEx(hToken, Win32Api.MAXIMUM_ALLOWED, ref sa,
                (int)SECURITY_IMPERSONATION_LEVEL.SecurityIdentification, (int)TOKEN_TYPE.TokenPrimary,
                ref hUserTokenDup))
            {
                logger.LogError("Failed to duplicate user token");
                Win32Api.CloseHandle(hToken);
                return false;
            }

            //création d'un environnement utilisateur sur le token
            IntPtr pEnv = IntPtr.Zero;
            // Gives the new process the session user's variables rather than the caller's; false
            // means the current environment is not inherited.
            if (!Win32Api.CreateEnvironmentBlock(ref pEnv, hUserTokenDup, false))
            {
                logger.LogError("Failed to create environment block");
                Win32Api.CloseHandle(hToken);
                Win32Api.CloseHandle(hUserTokenDup);
                return false;
            }

            //initialisation de la structure de démarrage
            StartupInfo si = new StartupInfo();
            si.cb = Marshal.SizeOf(si);
            si.lpDesktop = "winsta0\\default";
            si.wShowWindow = (short)(visible ? Win32Api.SW_SHOW : Win32Api.SW_HIDE);


            // Example: visible true yields SW_SHOW above and CREATE_NEW_CONSOLE here, while false
            // yields SW_HIDE and CREATE_NO_WINDOW; CREATE_UNICODE_ENVIRONMENT matches the Unicode
            // block from CreateEnvironmentBlock.
            int flags = 0x220 /* NORMAL_PRIORITY_CLASS | CREATE_NEW_PROCESS_GROUP */ |
                        (visible ? Win32Api.CREATE_NEW_CONSOLE : Win32Api.CREATE_NO_WINDOW) |
                        Win32Api.CREATE_UNICODE_ENVIRONMENT;

            //lancement du programme
            ProcessInformation pi = new ProcessInformation();
            bool result = Win32Api.CreateProcessAsUser(hUserTokenDup, applicationPath, arguments,
                ref sa, ref sa, false, flags, pEnv, null, ref si, out pi);

            if (!result)
            {
                // The error code is read right after the failed call, before the cleanup calls
                // below can overwrite it.
                var error = new Win32Exception(Marshal.GetLastWin32Error());
                logger.LogError("CreateProcessAsUser failed : {ErrorMessage}", error.Message);
            }
            else if (pi.hProcess != IntPtr.Zero)
            {
                logger.LogDebug("Process {ProcInfohProcess} launched with success",pi.hProcess);
            }
           
            //Un peu de nettoyage
            Win32Api.CloseHandle(hToken);
            Win32Api.CloseHandle(hUserTokenDup);
            if (pEnv != IntPtr.Zero)
            {
                Win32Api.DestroyEnvironmentBlock(pEnv);
            }
            Win32Api.CloseHandle(pi.hThread);
            Win32Api.CloseHandle(pi.hProcess);
            
            return result;
        }
    }
}
