/*
 * Builds the agent's install, data, cache and backup locations from fixed folder names, the
 * Windows special folders and the current user's domain and name. Program Files paths locate the
 * executables, while ProgramData paths hold settings, images, XML, saved logs and backups. Path
 * joining mostly goes through the injected IFileSystem; AppSettingsFileExists checks the file
 * through it, and GetAgentAlertPath reads the install folder from the registry. Some members take
 * their ProgramData base from ApplicationHelper rather than from ProgramDataFolderPath().
 */
using System;
using System.IO;
using System.IO.Abstractions;
using Microsoft.Win32;
using Privaro.Channels.Agent.Core.Settings;

namespace Privaro.Channels.Agent.Core.Helpers
{
    public class PathsHelper : IPathsHelper
    {
        private const string PRIVARO = "Privaro";
        private const string CHANNELS_AGENT = "Channels Agent";
        private const string CHANNELS_AGENT_DEV = "Channels Agent Dev";
        private const string AGENT = "Agent";
        private const string SERVICE = "Service";
        private const string CACHE = "Cache";
        private const string XML = "Xml";
        private const string SAVE_LOGS = "SaveLogs";
        private const string IMAGES = "Images";
        private const string BACKUP = "Backup";
        private const string SCRIPTS = "Scripts";
        private const string AGENT_EXE = "ChannelsAgent.exe";
        private const string SERVICE_EXE = "ChannelsAgentService.exe";
        private const string APPSETTINGS_JSON = "appsettings.json";
        /// <summary>
        /// Registry key read by GetAgentAlertPath for its InstallPath value.
        /// </summary>
        private const string CHANNELS_AGENT_KEY = @"HKEY_LOCAL_MACHINE\Software\Privaro\Channels Agent";
        private const string CSP_BACKUP_FILE = "GlobalConfigBackup.ini";
        private const string WALLPAPER_BACKUP_FILE = "WallpaperProfile.json";
        private const string LOCKSCREEN_BACKUP_FILE = "LockscreenProfile.json";
        private const string LOCKSCREEN_BACKUP_IMAGE_FILE = "LockscreenBackupImage.jpg";

        private readonly IFileSystem fileSystem;
        private readonly IUserSettings userSettings;

        public PathsHelper(IFileSystem fileSystem, IUserSettings userSettings)
        {
            this.fileSystem = fileSystem;
            this.userSettings = userSettings;
        }

        public string ProgramFilesFolderPath()
        {
            var programFilesFolderPath = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);

            return fileSystem.Path.Combine(programFilesFolderPath, PRIVARO, CHANNELS_AGENT);
        }

        public string AgentExecutablePath()
        {
            var agentFolderPath = fileSystem.Path.Combine(ProgramFilesFolderPath(), AGENT);

            // Gives "<Program Files>\Privaro\Channels Agent\Agent\ChannelsAgent.exe".
            return $"{agentFolderPath}{Path.DirectorySeparatorChar}{AGENT_EXE}";
        }

        public string ServiceExecutablePath()
        {
            var serviceFolderPath = fileSystem.Path.Combine(ProgramFilesFolderPath(), SERVICE);

            return $"{serviceFolderPath}{Path.DirectorySeparatorChar}{SERVICE_EXE}";
        }

        public string GetFolder(string fileExtension)
        {
            var path = ProgramFilesFolderPath();

            // Matching uses the lower-cased extension including its dot: ".PNG" goes to Images,
            // ".ps1" and ".json" go to Scripts, and any other value, such as "xml" without a dot,
            // keeps the Program Files folder. fileExtension must not be null.
            switch (fileExtension.ToLower())
            {
                case ".xml":
                    path = XmlFolderPath();
                    break;
                case ".ps1":
                case ".json":
                    path = ScriptsFolderPath();
                    break;
                case ".jpg":
                case ".png":
                case ".jpeg":
                    path = ImagesFolderPath();
                    break;
            }

            return path;
        }

        public string ProgramDataFolderPath()
        {
            // CommonApplicationData is the machine-wide ProgramData folder, so these paths are
            // shared by every user on the machine.
            var programDataFolderPath = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);

            return fileSystem.Path.Combine(programDataFolderPath, PRIVARO, CHANNELS_AGENT);
        }

        public string AppSettingsPath()
        {
            return fileSystem.Path.Combine(ProgramDataFolderPath(), APPSETTINGS_JSON);
        }

        public string ImagesFolderPath()
        {
            return fileSystem.Path.Combine(ProgramDataFolderPath(), IMAGES);
        }

        public string XmlFolderPath()
        {
            return fileSystem.Path.Combine(ProgramDataFolderPath(), XML);
        }

        public string SaveLogsFolderPath()
        {
            // Domain "corp" and user "jdoe" give "<ProgramData>\Privaro\Channels
            // Agent\SaveLogs\CORP\jdoe"; only the domain is upper-cased, and a null domain or user
            // makes Path.Combine throw.
            return Path.Combine(ProgramDataFolderPath(), SAVE_LOGS, userSettings.DomainName?.ToUpperInvariant(), userSettings.UserName);
        }

        private string ScriptsFolderPath()
        {
            // Scripts, Cache, Backup and the CSP backup file take their base from
            // ApplicationHelper.ProgramDataFolderPath, not from ProgramDataFolderPath().
            return fileSystem.Path.Combine(ApplicationHelper.ProgramDataFolderPath, SCRIPTS);
        }

        public string CacheFolderPath()
        {
            return fileSystem.Path.Combine(ApplicationHelper.ProgramDataFolderPath, CACHE, userSettings.DomainName?.ToUpperInvariant(), userSettings.UserName);
        }

        public string BackupFolderPath()
        {
            return fileSystem.Path.Combine(ApplicationHelper.ProgramDataFolderPath, BACKUP, userSettings.DomainName?.ToUpperInvariant(), userSettings.UserName);
        }

        public string WallpaperBackupFilePath()
        {
            // Wallpaper and lockscreen backups sit in the current user's backup folder, so each
            // user keeps a separate copy.
            return fileSystem.Path.Combine(BackupFolderPath(), WALLPAPER_BACKUP_FILE);
        }

        public string LockscreenBackupFilePath()
        {
            return fileSystem.Path.Combine(BackupFolderPath(), LOCKSCREEN_BACKUP_FILE);
        }

        public string LockscreenBackupImagePath()
        {
            return fileSystem.Path.Combine(BackupFolderPath(), LOCKSCREEN_BACKUP_IMAGE_FILE);
        }

        public string CspBackupFilePath()
        {
            // Unlike the other backup paths this has no domain or user segment, so one file serves
            // the whole machine.
            return fileSystem.Path.Combine(ApplicationHelper.ProgramDataFolderPath, BACKUP, CSP_BACKUP_FILE);
        }

        public string GetFileNameFromUri(string uri, string baseFileName)
        {
            // uri must be absolute or the Uri constructor throws. A path ending in photo.jpg gives
            // "photo.jpg"; a path ending in "download" with baseFileName "wallpaper" gives
            // "download_wallpaper", because a name without an extension gets the base appended.
            string fileName = fileSystem.Path.GetFileName(new Uri(uri).LocalPath);

            if (string.IsNullOrEmpty(fileSystem.Path.GetExtension(fileName)))
            {
                fileName = $"{fileName}_{baseFileName}";
            }

            return fileName;
        }

        public string GetAgentAlertPath()
        {
            // The registry call returns null if the key is missing and string.Empty if only the
            // value is missing; both give an empty install path, and Combine then gives the
            // relative path "Alert\ChannelsAgentAlert.exe".
            var installPath = (string)Registry.GetValue(CHANNELS_AGENT_KEY, "InstallPath", string.Empty) ?? string.Empty;
            return fileSystem.Path.Combine(installPath, "Alert", "ChannelsAgentAlert.exe");
        }

        public bool AppSettingsFileExists()
        {
            return fileSystem.File.Exists(AppSettingsPath());
        }
    }
}
