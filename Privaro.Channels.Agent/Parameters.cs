/*
 * Command-line options parsed by the CommandLine library into one object, with each property
 * mapped to the long option named in its attribute. The boolean options are switches that default
 * to false when absent. The string options stay null when absent, except FileName and Message,
 * which default to empty strings. The options cover a server connection id, desktop image
 * settings, toast and alert switches, user identity, time zone and download inputs.
 */
using CommandLine;

namespace Privaro.Channels.Agent
{
    class Parameters
    {
        #region Public Properties

        [Option("srv-con-id", HelpText = "Connection identifier to the server")]
        public string ServerConnectionId { get; set; }

        [Option("desk-img", HelpText = "The URI of the desktop image for the machine")]
        public string DesktopImageUri { get; set; }

        /// <summary>
        /// A free string: the help text lists Tile, Center, Stretch, Fit and Fill, but the parser
        /// does not restrict the value to them.
        /// </summary>
        [Option("desk-img-style", HelpText = "The user desktop image style: Tile, Center, Stretch, Fit, Fill")]
        public string DesktopImageStyle { get; set; }

        [Option("toast", Default = false, HelpText = "Indicates whether it is a toast notification or not")]
        public bool Toast { get; set; }

        [Option("alert", Default = false, HelpText = "Indicates whether it is an alert or not")]
        public bool Alert { get; set; }

        [Option("criteria", HelpText = "The file's URI that contains the list of scripts to execute to determine the criteria values")]
        public string CriteriaScriptsFileUri { get; set; }

        [Option("dom", HelpText = "The domain name")]
        public string DomainName { get; set; }

        [Option("timezone", HelpText = "The agent timezone")]
        public string TimeZone { get; set; }

        [Option("user", HelpText = "The user name")]
        public string UserName { get; set; }

        [Option("reset-desk-img", Default = false, HelpText = "Indicates to reset the personalisation of the desktop image")]
        public bool ResetDesktopImage { get; set; }

        [Option("reset-desk-img-style", Default = false, HelpText = "Indicates to reset the personalisation of the desktop image style")]
        public bool ResetWallpaperStyle { get; set; }

        [Option("download-uri", HelpText = "The download URI")]
        public string DownloadUri { get; set; }

        /// <summary>
        /// Because of the empty default, an absent option yields "" rather than null, so callers
        /// need no null check.
        /// </summary>
        [Option("file-name", HelpText = "A file name", Default = "")]
        public string FileName { get; set; }

        [Option("message", HelpText = "Server message", Default = "")]
        public string Message { get; set; }

        #endregion
    }
}
