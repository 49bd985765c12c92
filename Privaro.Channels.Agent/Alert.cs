/*
 * Turns a server message into a full-window alert. The message is deserialized, and its content is
 * appended to the resources server URL to download an alert XML. A delivery acknowledgment is then
 * posted, and only when that post succeeds is the alert program started with the XML path. After
 * the start, a read acknowledgment follows if the message options ask for one. Every
 * acknowledgment post blocks the calling thread until it completes, and any exception in the flow
 * is logged rather than rethrown.
 */
using System;

using System.IO;
using System.Net.Http;
using System.Threading.Tasks;

using Newtonsoft.Json;

using NLog;

using Privaro.Channels.Agent.Core;
using Privaro.Channels.Agent.Core.Helpers;
using Privaro.Channels.Agent.Core.Models;
using Privaro.Channels.Business.Enums;

namespace Privaro.Channels.Agent
{
    static class Alert
    {
        public static Logger Logger => LogManager.GetCurrentClassLogger();

        #region Private Functions

        /// <summary>
        /// The content is concatenated as is, with no separator inserted, so it must already carry
        /// any path or query the resources server expects.
        /// </summary>
        private static string GetXmlUrlFromMessage(IMessage message)
        {
            return ChannelsConfiguration.ResourcesServerUrl + message.Content;
        }

        #endregion

        #region Public Functions

        public static async Task DisplayAlertAsync(string serverConnectionId, string messageText)
        {
            try
            {
                IMessage message = MessageHelper.Deserialize(messageText, serverConnectionId);
                string xmlUrl = GetXmlUrlFromMessage(message);
                var fileName = Utils.GetFileNameFromUri(xmlUrl, "alert.xml");
                // A failed download is only logged here. The existence check below decides whether
                // to go on, so processing continues if the returned path still points at an
                // existing file.
                var (result, xmlPath) = await Utils.TryDownloadAsync(xmlUrl, fileName);
                if (!result)
                {
                    Logger.Error($"Can't download the xml file : {xmlUrl}");
                }

                if (!File.Exists(xmlPath))
                {
                    Logger.Error($"XML file {xmlPath} doesn't exist");
                    return;
                }
                else
                {
                    Logger.Info($"XML file {xmlPath} exists");
                }

                // The alert is opened only on a success status. A null response or an error status
                // leaves the alert unshown and is only logged as a warning.
                HttpResponseMessage postResponse = PostDeliveryAck(message);
                if (postResponse != null && postResponse.IsSuccessStatusCode)
                {
                    Logger.Info("Succeed to send acknowledgment");
                    OpenAlert(xmlPath, message);
                }
                else
                {
                    Logger.Warn($"Failed to send acknowledgment with code {(int?)postResponse?.StatusCode} : {postResponse?.StatusCode}");
                }
            }
            catch (Exception e)
            {
                Logger.Error($"Unknown error: {e}");
            }
        }

        private static HttpResponseMessage PostAlertAck(IMessage message, AckMessageType ackType)
        {
            string url = Utils.GetAckAlertsMessagesUrl(ackType);
            StringContent content = new StringContent(JsonConvert.SerializeObject(message), System.Text.Encoding.UTF8, "application/json");
            // Blocks on the async post through Result, so the caller waits for the whole request.
            HttpResponseMessage response = Utils.PostAsync(url, content, 30, 60000).Result;
            return response;
        }

        private static HttpResponseMessage PostDeliveryAck(IMessage message)
        {
            return PostAlertAck(message, AckMessageType.DELIVERY);
        }

        private static HttpResponseMessage PostReadAck(IMessage message)
        {
            return PostAlertAck(message, AckMessageType.READ);
        }

        private static void OpenAlert(string xmlPath, IMessage message)
        {
            ApplicationLoader.Start(Utils.GetAgentAlertPath(), $"--xml \"{xmlPath}\"");
            // The read acknowledgment is posted right after the alert process is started, not when
            // the user closes it. Convert.ToBoolean throws on values it cannot convert, and the
            // catch in DisplayAlertAsync then logs that.
            if (message.Options != null && message.Options.TryGetValue(AckMessageOptionsKey.HasReadAck, out var hasReadAckValue) && Convert.ToBoolean(hasReadAckValue))
            {
                PostReadAck(message);
            }
        }

        #endregion
    }
}
