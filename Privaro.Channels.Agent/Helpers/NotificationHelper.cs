/*
 * Shows Windows toast notifications for server messages and reads back the arguments a toast
 * carries when it is activated. SendToastAsync downloads an XML toast template for the message,
 * builds the toast through BuildToast, posts a delivery acknowledgement, and only then shows the
 * toast. Any failure along this path is logged as a warning and no toast appears. BuildToast
 * appends connection, user and serialized-message data to the template's launch string, writes the
 * base64 images to local files, and adds one action that repeats the launch string.
 * GetUrlFromArgument and GetMessageFromArgument parse those ';'-separated arguments.
 */
using System;
using System.Linq;
using Windows.Data.Xml.Dom;
using Windows.UI.Notifications;
using Microsoft.Extensions.Logging;
using System.Threading.Tasks;
using Privaro.Channels.Agent.Configuration;
using Newtonsoft.Json;
using Privaro.Channels.Agent.Core.Models;
using Privaro.Channels.Business.Enums;
using Privaro.Channels.Agent.Core.Settings;
using Microsoft.Toolkit.Uwp.Notifications;
using Microsoft.Extensions.Options;

namespace Privaro.Channels.Agent.Helpers
{
    public class NotificationHelper(
        ILogger<NotificationHelper> logger,
        IOptions<AppSettings> appSettings,
        IUserSettings userSettings,
        IRessourceHelper ressourceHelper,
        IHttpRequestHelper httpRequestHelper)
        : INotificationHelper
    {
        /// <summary>
        /// Returns the text after the first "url=" part. For example, "id=5;url=abc" gives "abc".
        /// It returns an empty string when arguments is null or no part starts with "url=". A URL
        /// that contains ';' is cut at that ';'.
        /// </summary>
        public string GetUrlFromArgument(string arguments)
        {
            string result = "";

            if (arguments is not null)
            {
                string argument = Array.Find(arguments.Split(';'), x => x.StartsWith("url="));
                if (!string.IsNullOrEmpty(argument))
                {
                    result = argument.Substring(4);
                }
            }

            return result;
        }

        /// <summary>
        /// The serialized message always ends the launch string built in BuildToast: it is taken
        /// from its first ';'-separated part that opens a JSON object, so a ';' inside it is kept.
        /// </summary>
        public Message GetMessageFromArgument(string arguments)
        {
            Message result = null;

            // When no part starts with '{', SkipWhile yields nothing, the join is empty, and null
            // is returned.
            var json = string.Join(";", arguments.Split(';').SkipWhile(part => !part.StartsWith("{")));
            if (!string.IsNullOrEmpty(json))
            {
                result = JsonConvert.DeserializeObject<Message>(json);
            }

            return result;
        }

        public async Task SendToastAsync(string serverConnectionId, IMessage message)
        {
            try
            {
                var url = ressourceHelper.GetRootResourcesUrl();
                // Only the Content before any '?' is used. For example, "news/a?x=1" gives
                // "news/a", which is requested as root + "news/a/?companyIdentifier=<lowercased
                // id>&embeded=true".
                var baseKey = message.Content.Split('?').FirstOrDefault();
                var requestUri = $"{url}{baseKey}/?companyIdentifier={appSettings.Value.CompanyIdentifier.ToLowerInvariant()}&embeded=true";
                var filename = $"{message.Id}_toast.xml";

                // The message id makes the local template file name unique per message.
                string xmlPath = await httpRequestHelper.TryDownloadAsync(requestUri, filename, "application/xml");
                // A missing template stops the method before any acknowledgement is posted.
                if (!System.IO.File.Exists(xmlPath))
                {
                    logger.LogWarning("XML file {XmlPath} doesn't exist", xmlPath);
                    return;
                }
                else
                {
                    logger.LogDebug("XML file {XmlPath} exists", xmlPath);
                }

                ToastNotification toast = BuildToast(xmlPath, message);

                // The acknowledgement comes after BuildToast, so a toast that fails to build is
                // never acknowledged. If the acknowledgement throws, the toast is not shown.
                await PostDeliveryAckAsync(message);

                ToastNotificationManagerCompat.CreateToastNotifier().Show(toast);
            }
            catch (Exception ex)
            {
                logger.LogWarning(ex, "Error while sending toast");
            }
        }

        private async Task<System.Net.Http.HttpResponseMessage> PostDeliveryAckAsync(IMessage message)
        {
            var url = ressourceHelper.GetAckNotificationsMessagesUrl();
            return await httpRequestHelper.PostAckAsync(message, url);
        }

        private ToastNotification BuildToast(string xmlPath, IMessage message)
        {
            // Load template from xml file
            XmlDocument document = new XmlDocument();
            document.LoadXml(System.IO.File.ReadAllText(xmlPath));
            XmlElement root = document.DocumentElement;

            IXmlNode launchAttribute = root.Attributes.GetNamedItem("launch");
            // The template's launch attribute is parsed as a query string. Its "id" value names
            // the image files and becomes the toast Tag, and a "url=" in it switches the button
            // label.
            var toastId = Microsoft.QueryStringDotNET.QueryString.Parse(launchAttribute.InnerText)["id"];
            var hasUrl = launchAttribute.InnerText.Contains("url=");

            // Keep history of toast and add toast message informations
            string launch = $"{launchAttribute.InnerText};connectionId={message.ConnectionId};domainName={userSettings.DomainName};userName={userSettings.UserName};{JsonConvert.SerializeObject(message)}";
            // The serialized message is appended last, which GetMessageFromArgument relies on to
            // find it by its first '{' part.
            root.SetAttribute("launch", launch);
            // The Windows "reminder" scenario keeps the toast on screen until the user acts on it.
            XmlAttribute scenario = document.CreateAttribute("scenario");
            scenario.Value = "reminder";
            root.SetAttributeNode(scenario);

            // Management of images in the toast
            var isInError = false;
            // Each image element must hold base64 data in src and a placement. Invalid base64
            // throws out of BuildToast, and SendToastAsync catches it.
            foreach (XmlNamedNodeMap attributes in document.GetElementsByTagName("image").Select(el => el.Attributes))
            {
                IXmlNode src = attributes.GetNamedItem("src");
                string imageData = src.InnerText;
                var placement = attributes.GetNamedItem("placement").InnerText;
                // Placements other than "hero" and "appLogoOverride" get an empty file name.
                string imageName = GetFileName(toastId, placement);
                var data = Convert.FromBase64String(imageData);
                var imagePath = httpRequestHelper.GetFilePath(imageName);
                // An existing file at this path is kept, so the images for a given toast id are
                // written once and then reused.
                CreateOrReplaceImage(data, imagePath);

                if (!System.IO.File.Exists(imagePath))
                {
                    logger.LogWarning("Image file {ImagePath} doesn't exist", imagePath);
                    isInError = true;
                    // Stops at the first missing image. The exception is thrown only after the
                    // actions are added, at the isInError check.
                    break;
                }
                else
                {
                    logger.LogDebug("Image file {ImagePath} exists.", imagePath);
                    // Replaces the base64 data with the local path so the toast loads the image
                    // from disk.
                    src.InnerText = imagePath;
                }
            }

            // Without a toast element, no action is added.
            XmlNodeList toasts = document.GetElementsByTagName("toast");
            // Add the actions (at least Ack action) to the toast
            if (toasts.Count > 0)
            {
                // Labels come from the Notification resources, looked up for the current culture.
                var stringLoader = new System.Resources.ResourceManager("Privaro.Channels.Agent.Resources.Notification", typeof(Program).Assembly);
                IXmlNode toast = toasts.Item(0);
                IXmlNode actions = document.CreateElement("actions");

                XmlElement ackAction = document.CreateElement("action");
                string actionContent = stringLoader.GetString("Action_Ack", System.Globalization.CultureInfo.CurrentCulture);
                if (hasUrl)
                {
                    actionContent = stringLoader.GetString("Action_SeeMore", System.Globalization.CultureInfo.CurrentCulture);
                }

                ackAction.SetAttribute("content", actionContent);
                // Both arguments and launch carry the full launch string, so pressing the button
                // yields the same data as tapping the toast body.
                ackAction.SetAttribute("arguments", launch);
                ackAction.SetAttribute("launch", launch);

                actions.AppendChild(ackAction);
                toast.AppendChild(actions);
            }
            if (isInError)
            {
                throw new InvalidOperationException("Toast not sent: failed to get all images.");
            }

            // Create Notification from the document (final)
            return new ToastNotification(document)
            {
                Tag = toastId,
                Group = "Program.AUMID"
            };
        }

        /// <summary>
        /// For example, toast id "42" with "hero" gives "42_hero.png" and with "appLogoOverride"
        /// gives "42_logo.png".
        /// </summary>
        private string GetFileName(string toastId, string placement)
        {
            var imageName = string.Empty;

            if (placement == "hero")
            {
                imageName = toastId + "_hero.png";
            }
            else if (placement == "appLogoOverride")
            {
                imageName = toastId + "_logo.png";
            }
            return imageName;
        }

        private void CreateOrReplaceImage(byte[] imageData, string imagePath)
        {
            logger.LogDebug("Trying to create or replace an image for path: {Path}", imagePath);
            // An existing image is left untouched rather than overwritten.
            if (System.IO.File.Exists(imagePath))
            {
                logger.LogDebug("Image already exists and will be preserved: {ImagePath}.", imagePath);
                return;
            }
            try
            {
                using (var fs = new System.IO.FileStream(
                    imagePath,
                    System.IO.FileMode.OpenOrCreate,
                    System.IO.FileAccess.ReadWrite,
                    System.IO.FileShare.None))
                {
                    // If a file exists by the time it is opened, it is truncated first so no old
                    // bytes remain past the new data.
                    if (fs.Length != 0)
                    {
                        fs.SetLength(0);
                    }
                    fs.Write(imageData, 0, imageData.Length);
                    logger.LogDebug("File written successfully: {ImagePath}.", imagePath);
                }
            }
            catch (System.IO.IOException ex)
            {
                // Write failures are only logged. BuildToast then decides by checking whether the
                // file exists.
                logger.LogWarning(ex, "Failed to write to {ImagePath}: {ErrMessage}", imagePath, ex.Message);
            }
            catch (UnauthorizedAccessException accessEx)
            {
                logger.LogWarning(accessEx, "Unauthorized Access Exception, execution will continue");
            }
            catch (Exception exception)
            {
                logger.LogWarning(exception, "An unexpected error occurred while writing to {ImagePath}: {ErrMessage}",
                    imagePath, exception.Message);
            }
        }
    }
}
