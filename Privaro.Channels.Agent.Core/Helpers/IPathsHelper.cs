/*
 * Central source of the agent's file system locations: install and data folders, executables,
 * settings, images, XML, saved logs, cache and backup files. It also maps a file extension to its
 * folder and derives a file name from a URI, with a base name supplied. A separate check reports
 * whether the settings file exists.
 */
namespace Privaro.Channels.Agent.Core.Helpers
{
    public interface IPathsHelper
    {
        string ProgramFilesFolderPath();
        string AgentExecutablePath();
        string ServiceExecutablePath();
        string AppSettingsPath();
        string ProgramDataFolderPath();
        string ImagesFolderPath();
        string XmlFolderPath();
        string SaveLogsFolderPath();
        string GetFolder(string fileExtension);
        string CacheFolderPath();
        string GetAgentAlertPath();
        string GetFileNameFromUri(string uri, string baseFileName);
        string BackupFolderPath();
        string CspBackupFilePath();
        string LockscreenBackupFilePath();
        string LockscreenBackupImagePath();
        string WallpaperBackupFilePath();
        bool AppSettingsFileExists();
    }
}
