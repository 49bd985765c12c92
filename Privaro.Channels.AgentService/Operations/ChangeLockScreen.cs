/*
 * Applies a lock-screen image sent by the server for one session. It first restores the previous
 * personalisation setting. Unless the content is RESET, it then launches the agent executable to
 * download the image into the images folder. If the file appears there, the file is recorded
 * through the personalisation settings. Any exception is logged and swallowed, so the caller never
 * sees a failure.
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
    public class ChangeLockScreen : IOperation
    {
        private const string LOCKSCREEN_IMAGE_PATH = "LockScreenImagePath";
        private const string LOCKSCREEN_IMAGE_STATUS = "LockScreenImageStatus";

        public static Logger Logger { get; } = LogManager.GetCurrentClassLogger();

        public void Execute(int sessionId, IMessage message)
        {
            try
            {
                Logger.Info($"Starting execution");

                // Restoring happens before the RESET check, so a RESET message only undoes the
                // earlier image and applies nothing new.
                Utils.RestorePersonalisationCSP(LOCKSCREEN_IMAGE_PATH, LOCKSCREEN_IMAGE_STATUS);

                if ("RESET" == message.Content)
                {
                    return;
                }

                // The message content is appended to the resource server URL. lockscreen.png is
                // passed as the default name when the file name is derived from that URL.
                string url = ChannelsConfiguration.ResourcesServerUrl + message.Content;
                string fileName = Privaro.Channels.Agent.Utils.GetFileNameFromUri(url, "lockscreen.png");

                string filePath = Path.Combine(ChannelsConfiguration.ImagesFolderPath, fileName);

                string domainName = ConnectionsManager.Instance[sessionId].DomainName;
                string userName = ConnectionsManager.Instance[sessionId].UserName;

                // Download resource
                ApplicationLoader.Start(
                    Utils.GetAgentPath(),
                    $"--download-uri {QuoteArgument(url)} --file-name {QuoteArgument(fileName)} --dom {QuoteArgument(domainName)} --user {QuoteArgument(userName)}");

                // Success of the download is judged only by the file existing at this path
                // afterwards. A missing file ends the operation without any log entry.
                if (false == File.Exists(filePath))
                {
                    return;
                }

                Utils.SetPersonalisationCSP(LOCKSCREEN_IMAGE_PATH, LOCKSCREEN_IMAGE_STATUS, filePath);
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
        /// Wraps a value in double quotes as one command-line argument. A run of backslashes is
        /// copied as is before an ordinary character, doubled plus one before a quote, and doubled
        /// before the closing quote. For example, C:\img\ becomes "C:\img\\" and a"b becomes
        /// "a\"b". Null gives "".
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
