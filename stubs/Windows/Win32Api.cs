// Stand-in for the Win32 API that the core's session code calls (wtsapi32, advapi32, userenv,
// kernel32, secur32, user32). The current process's session is the one active session; its user
// and domain are those of this process; tokens and environment blocks are handles that close;
// CreateProcessAsUser starts the program in this session; the screen size comes from screen.json
// in the stand-in folder, else 1920x1080.
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using System.Threading;

namespace Privaro.Channels.Agent.Core
{
    public static class Win32Api
    {
        public const int MAXIMUM_ALLOWED = 0x2000000;
        public const int SW_HIDE = 0;
        public const int SW_SHOW = 5;
        public const int CREATE_NEW_CONSOLE = 0x00000010;
        public const int CREATE_NO_WINDOW = 0x08000000;
        public const int CREATE_UNICODE_ENVIRONMENT = 0x00000400;
        public static readonly IntPtr WTS_CURRENT_SERVER_HANDLE = IntPtr.Zero;

        private const int ERROR_FILE_NOT_FOUND = 2;
        private const int ERROR_INVALID_HANDLE = 6;
        private const int ERROR_INVALID_PARAMETER = 87;
        private const int ERROR_NONE_MAPPED = 1332;

        private static readonly ConcurrentDictionary<IntPtr, object> handles = new ConcurrentDictionary<IntPtr, object>();
        private static long lastHandle = 0x100;

        private static int CurrentSessionId => Process.GetCurrentProcess().SessionId;

        private static IntPtr NewHandle(object target)
        {
            var handle = new IntPtr(Interlocked.Add(ref lastHandle, 4));
            handles[handle] = target;
            return handle;
        }

        private static bool Fail(int error)
        {
            Marshal.SetLastPInvokeError(error);
            return false;
        }

        public static uint WTSGetActiveConsoleSessionId()
        {
            return (uint)CurrentSessionId;
        }

        /// <summary>
        /// Fills an unmanaged array of WtsSessionInfo, to be released with WTSFreeMemory.
        /// </summary>
        public static bool WTSEnumerateSessions(IntPtr hServer, int reserved, int version, ref IntPtr ppSessionInfo, ref int pCount)
        {
            var info = new WtsSessionInfo { SessionID = CurrentSessionId, pWinStationName = "Console", State = WtsConnectStateClass.WTSActive };
            ppSessionInfo = Marshal.AllocHGlobal(Marshal.SizeOf<WtsSessionInfo>());
            Marshal.StructureToPtr(info, ppSessionInfo, false);
            pCount = 1;
            return true;
        }

        /// <summary>
        /// Answers an ANSI string, to be released with WTSFreeMemory.
        /// </summary>
        public static bool WTSQuerySessionInformation(IntPtr hServer, int sessionId, WTS_INFO_CLASS wtsInfoClass, out IntPtr ppBuffer, out int pBytesReturned)
        {
            ppBuffer = IntPtr.Zero;
            pBytesReturned = 0;
            if (sessionId != CurrentSessionId)
            {
                return Fail(ERROR_INVALID_PARAMETER);
            }

            string value;
            switch (wtsInfoClass)
            {
                case WTS_INFO_CLASS.WTSUserName:
                    value = Environment.UserName;
                    break;
                case WTS_INFO_CLASS.WTSDomainName:
                    value = Environment.UserDomainName;
                    break;
                case WTS_INFO_CLASS.WTSWinStationName:
                    value = "Console";
                    break;
                default:
                    return Fail(ERROR_INVALID_PARAMETER);
            }

            ppBuffer = Marshal.StringToHGlobalAnsi(value);
            pBytesReturned = value.Length + 1;
            return true;
        }

        public static void WTSFreeMemory(IntPtr memory)
        {
            if (memory != IntPtr.Zero)
            {
                Marshal.FreeHGlobal(memory);
            }
        }

        /// <summary>
        /// No directory serves this machine, so there is no principal name to map.
        /// </summary>
        public static bool GetUserNameEx(int nameFormat, StringBuilder userName, ref uint userNameSize)
        {
            return Fail(ERROR_NONE_MAPPED);
        }

        public static int GetSystemMetrics(int nIndex)
        {
            var width = 1920;
            var height = 1080;
            var screenFile = WindowsStandIn.StandInFolder.File("screen.json");
            if (File.Exists(screenFile))
            {
                using var screen = JsonDocument.Parse(File.ReadAllText(screenFile));
                width = screen.RootElement.GetProperty("Width").GetInt32();
                height = screen.RootElement.GetProperty("Height").GetInt32();
            }

            // Only indexes 0 and 1, the screen width and height, are answered, and every other
            // index gives 0, where Windows answers most indexes. A screen.json without Width or
            // Height throws here.
            return nIndex switch { 0 => width, 1 => height, _ => 0 };
        }

        /// <summary>
        /// This succeeds for any caller, while Windows grants the token only to a LocalSystem
        /// process holding the TCB privilege.
        /// </summary>
        public static bool WTSQueryUserToken(uint sessionId, ref IntPtr phToken)
        {
            if (sessionId != CurrentSessionId)
            {
                return Fail(ERROR_INVALID_PARAMETER);
            }

            phToken = NewHandle("token:" + sessionId);
            return true;
        }

        public static bool DuplicateTokenEx(IntPtr hExistingToken, int dwDesiredAccess, ref SecurityAttributes lpTokenAttributes,
            int impersonationLevel, int tokenType, ref IntPtr phNewToken)
        {
            if (!handles.TryGetValue(hExistingToken, out var token))
            {
                return Fail(ERROR_INVALID_HANDLE);
            }

            phNewToken = NewHandle(token);
            return true;
        }

        /// <summary>
        /// The block is only a handle with no variables behind it, and CreateProcessAsUser ignores
        /// it, so children get this process's environment.
        /// </summary>
        public static bool CreateEnvironmentBlock(ref IntPtr lpEnvironment, IntPtr hToken, bool bInherit)
        {
            if (!handles.ContainsKey(hToken))
            {
                return Fail(ERROR_INVALID_HANDLE);
            }

            lpEnvironment = NewHandle("environment");
            return true;
        }

        public static bool DestroyEnvironmentBlock(IntPtr lpEnvironment)
        {
            return handles.TryRemove(lpEnvironment, out _) || Fail(ERROR_INVALID_HANDLE);
        }

        public static bool CloseHandle(IntPtr hObject)
        {
            if (!handles.TryRemove(hObject, out var target))
            {
                return Fail(ERROR_INVALID_HANDLE);
            }

            (target as IDisposable)?.Dispose();
            return true;
        }

        /// <summary>
        /// Starts applicationName with commandLine as its arguments in this session. A path ending
        /// in .exe that does not exist runs the same path without .exe (the apphost's name here).
        /// </summary>
        public static bool CreateProcessAsUser(IntPtr hToken, string lpApplicationName, string lpCommandLine,
            ref SecurityAttributes lpProcessAttributes, ref SecurityAttributes lpThreadAttributes, bool bInheritHandle,
            int dwCreationFlags, IntPtr lpEnvironment, string lpCurrentDirectory, ref StartupInfo lpStartupInfo,
            out ProcessInformation lpProcessInformation)
        {
            lpProcessInformation = new ProcessInformation();
            if (!handles.ContainsKey(hToken))
            {
                return Fail(ERROR_INVALID_HANDLE);
            }

            var path = lpApplicationName;
            if (!File.Exists(path) && path.EndsWith(".exe", StringComparison.OrdinalIgnoreCase)
                && File.Exists(path.Substring(0, path.Length - 4)))
            {
                path = path.Substring(0, path.Length - 4);
            }

            if (!File.Exists(path))
            {
                return Fail(ERROR_FILE_NOT_FOUND);
            }

            // The token, creation flags and startup info are ignored, so the child runs as this
            // process's user. Windows reads lpCommandLine as the whole command line, program
            // included, while here all of it becomes the child's arguments.
            var startInfo = new ProcessStartInfo(path, lpCommandLine ?? string.Empty) { UseShellExecute = false };
            if (lpCurrentDirectory != null)
            {
                startInfo.WorkingDirectory = lpCurrentDirectory;
            }

            var process = Process.Start(startInfo);
            lpProcessInformation.hProcess = NewHandle(process);
            lpProcessInformation.hThread = NewHandle("thread:" + process.Id);
            lpProcessInformation.dwProcessId = (uint)process.Id;
            // The thread id repeats the process id, while Windows gives the main thread an id of
            // its own.
            lpProcessInformation.dwThreadId = (uint)process.Id;
            return true;
        }
    }
}
