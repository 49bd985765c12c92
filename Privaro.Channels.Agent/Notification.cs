/*
 * Shows a Windows toast for a server message. The message is deserialized and a toast XML is
 * downloaded from the resources server. The XML's inline base64 images are written out as PNG
 * files. Its launch attribute is extended with the connection, user and message JSON that
 * ChannelsNotificationActivator parses back on click. The toast is built before the delivery
 * acknowledgment is posted and shown only after that post returns success. Any exception,
 * including a failed image write or an invalid id, is logged and the toast is dropped.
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

using Windows.Data.Xml.Dom;
using Windows.UI.Notifications;

using ToastNotificationManagerCompat = Microsoft.Toolkit.Uwp.Notifications.DesktopNotificationManagerCompat;

namespace Privaro.Channels.Agent
{
    static class Notification
    {
        public static Logger Logger => LogManager.GetCurrentClassLogger();

        #region Private Functions

        private static string GetXmlUrlFromMessage(IMessage message)
        {
            // Appends embeded=true with '&', so message.Content has to carry its own query string
            // already.
            return ChannelsConfiguration.ResourcesServerUrl + message.Content + "&embeded=true";
        }

        #endregion

        #region Public Functions

        public static async Task SendToastAsync(string serverConnectionId, string messageText)
        {
            try
            {
                IMessage message = MessageHelper.Deserialize(messageText, serverConnectionId);
                string xmlUrl = GetXmlUrlFromMessage(message);
                var fileName = Utils.GetFileNameFromUri(xmlUrl, "toast.xml");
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

                // Built before the ack, so an invalid toast throws and no delivery ack is posted
                // for it.
                ToastNotification toastNotification = BuildToast(xmlPath, message);
                HttpResponseMessage postResponse = PostDeliveryAck(message);
                if (postResponse != null && postResponse.IsSuccessStatusCode)
                {
                    Logger.Info("Succeed to send acknowledgment");

                    //Push toast
                    ToastNotificationManagerCompat.CreateToastNotifier().Show(toastNotification);
                }
                else
                {
                    Logger.Warn($"Failed to send acknowledgment with code {(int?)postResponse?.StatusCode} : {postResponse?.StatusCode}");
                }
            }
            catch (Exception e)
            {
                Logger.Error(e.Message);
            }
        }

        private static HttpResponseMessage PostDeliveryAck(IMessage message)
        {
            string url = Utils.GetAckNotificationsMessagesUrl(AckMessageType.DELIVERY);
            StringContent content = new StringContent(JsonConvert.SerializeObject(message), System.Text.Encoding.UTF8, "application/json");
            HttpResponseMessage response = Utils.PostAsync(url, content, 30, 60000).Result;
            return response;
        }

        private static ToastNotification BuildToast(string xmlPath, IMessage message)
        {
            XmlDocument doc = new XmlDocument();
            doc.LoadXml(File.ReadAllText(xmlPath));
            XmlElement toastElement = doc.DocumentElement;
            var launchParameters = toastElement.Attributes.GetNamedItem("launch");
            // Parses the launch attribute as a query string to read its id. The id becomes the
            // toast tag and the prefix of the image file names.
            var launchQuery = Microsoft.QueryStringDotNET.QueryString.Parse(launchParameters.InnerText);
            var notificationId = launchQuery["id"];
            if (notificationId != null && notificationId.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0)
            {
                throw new InvalidOperationException($"Toast not sent: invalid notification id '{notificationId}'.");
            }
            // The original launch text stays in front so its url and id parts remain readable. The
            // key=value parts come next and the JSON goes last, because the activator's GetMessage
            // rejoins everything from the first part starting with '{'.
            toastElement.SetAttribute("launch", $"{launchParameters.InnerText};connectionId={message.ConnectionId};domainName={UserSettings.DomainName};userName={UserSettings.UserName};{JsonConvert.SerializeObject(message)}");

            bool errorOccurred = false; // The toast is not displayed if any image can't be written
            XmlNodeList nodeList = doc.GetElementsByTagName("image");
            // Each image's src is changed from inline base64 to the path of the PNG written for
            // it.
            foreach (var node in nodeList)
            {
                IXmlNode imageNode = node.Attributes.GetNamedItem("src");
                string base64Image = imageNode.InnerText;
                string placement = node.Attributes.GetNamedItem("placement").InnerText;
                string newFileName = string.Empty;
                // Hero and appLogoOverride placements get names derived from the notification id,
                // the same names that the activator's Clear deletes.
                if (placement == "hero")
                {
                    newFileName = $"{notificationId}_hero.png";
                }
                else if (placement == "appLogoOverride")
                {
                    newFileName = $"{notificationId}_logo.png";
                }

                var imageBytes = Convert.FromBase64String(base64Image);
                var imagePath = Utils.GetFilePath(newFileName);
                File.WriteAllBytes(imagePath, imageBytes);
                // Existence check after the write. A missing file stops the loop and makes the
                // whole toast fail.
                if (!File.Exists(imagePath))
                {
                    Logger.Error($"Image file {imagePath} doesn't exist");
                    errorOccurred = true;
                    break;
                }
                else
                {
                    Logger.Info($"Image file {imagePath} exists.");
                }

                imageNode.InnerText = imagePath;
            }

            if (errorOccurred)
            {
                throw new InvalidOperationException($"Toast not sent: failed to get all images.");
            }

            ToastNotification toast = new ToastNotification(doc);
            // The tag and group identify this toast among the app's notifications.
            toast.Tag = notificationId;
            toast.Group = "Privaro.Channels.Agent";
            return toast;
        }

        #endregion
    }
}
