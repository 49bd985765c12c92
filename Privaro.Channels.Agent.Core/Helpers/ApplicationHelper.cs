using System;
using System.IO;

namespace Privaro.Channels.Agent.Core.Helpers
{
    /// <summary>
    /// Machine-wide folder shared by all users, ending in Privaro\Channels Agent.
    /// </summary>
    public static class ApplicationHelper
    {
        /// <summary>
        /// Same value as PathsHelper.ProgramDataFolderPath().
        /// </summary>
        public static string ProgramDataFolderPath => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Privaro", "Channels Agent");
    }
}
