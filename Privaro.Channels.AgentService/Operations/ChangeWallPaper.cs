/*
 * Changes the desktop wallpaper of a session's user in response to a server message. It restores
 * the previous personalisation setting, then takes one of two paths. For RESET content, it
 * launches the agent with reset arguments. Otherwise, it downloads the image through the agent,
 * records it in the personalisation settings, and launches the agent again to apply it with the
 * Stretch style. Every launch passes the domain and user names from the session's connection info.
 * Exceptions are logged and not rethrown.
 */
using NLog;
using System;
using System.IO;
using System.Text;
using Privaro.Channels.Agent;
using Privaro.Channels.Agent.Core;
using Privaro.Channels.Agent.Core.Models;

namespace Privaro.Channels.AgentService.Operations
{
    public class ChangeWallPaper : IOperation
    {
        private const string DESKTOP_IMAGE_PATH = "DesktopImagePath";
        private const string DESKTOP_IMAGE_STATUS = "DesktopImageStatus";

        public static Logger Logger { get; } = LogManager.GetCurrentClassLogger();

        public void Execute(int sessionId, IMessage message)
        {
            try
            {
                Logger.Info($"Starting execution");

                Utils.RestorePersonalisationCSP(DESKTOP_IMAGE_PATH, DESKTOP_IMAGE_STATUS);

                // The names are read before the RESET check because both paths pass them to the
                // agent.
                string domainName = ConnectionsManager.Instance[sessionId].DomainName;
                string userName = ConnectionsManager.Instance[sessionId].UserName;

                // RESET here also launches the agent to reset the desktop image and its style, not
                // only the stored setting.
                if ("RESET" == message.Content)
                {
                    ApplicationLoader.Start(
                        Utils.GetAgentPath(),
                        $"--reset-desk-img --reset-desk-img-style --dom {QuoteArgument(domainName)} --user {QuoteArgument(userName)}");
                    return;
                }

                // The content is treated as a path appended to the resource server URL, with
                // wallpaper.png passed as the default file name.
                string url = ChannelsConfiguration.ResourcesServerUrl + message.Content;
                string fileName = Privaro.Channels.Agent.Utils.GetFileNameFromUri(url, "wallpaper.png");

                string filePath = Path.Combine(ChannelsConfiguration.ImagesFolderPath, fileName);

                // Download resource
                ApplicationLoader.Start(
                    Utils.GetAgentPath(),
                    $"--download-uri {QuoteArgument(url)} --file-name {QuoteArgument(fileName)} --dom {QuoteArgument(domainName)} --user {QuoteArgument(userName)}");

                // If the download left no file at this path, the operation ends without changing
                // the setting or the background.
                if (false == File.Exists(filePath))
                {
                    return;
                }

                // The setting is recorded before the background is applied, so it is already
                // stored when the final agent launch runs.
                Utils.SetPersonalisationCSP(DESKTOP_IMAGE_PATH, DESKTOP_IMAGE_STATUS, filePath);

                //Set background
                ApplicationLoader.Start(
                    Utils.GetAgentPath(),
                    $"--desk-img {QuoteArgument(filePath)} --dom {QuoteArgument(domainName)} --user {QuoteArgument(userName)} --desk-img-style Stretch");
            }
            catch (Exception ex)
            {
                Logger.Error(ex.Message);
            }
            finally
            {
                Logger.Info($"Execution ended");
            }
        }

        /// <summary>
        /// Quotes a value so the agent receives it as one argument. For example, the path C:\img\
        /// becomes "C:\img\\": the trailing backslash is doubled so the closing quote still ends
        /// the argument. A quote inside the value gets one extra escaping backslash.
        /// </summary>
        private static string QuoteArgument(string value)
        {
            var sb = new StringBuilder("\"");
            int backslashes = 0;
            foreach (char c in value ?? string.Empty)
            {
                if (c == '\\')
                {
                    backslashes++;
                    continue;
                }
                sb.Append('\\', c == '"' ? backslashes * 2 + 1 : backslashes);
                backslashes = 0;
                sb.Append(c);
            }
            sb.Append('\\', backslashes * 2);
            sb.Append('"');
            return sb.ToString();
        }
    }
}
