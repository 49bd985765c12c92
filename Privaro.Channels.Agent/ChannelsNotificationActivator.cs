/*
 * Handles clicks on toast notifications as a COM-visible activator registered under a fixed GUID.
 * The toast's launch string, built in Notification.BuildToast, is a semicolon-separated list of
 * key=value parts followed by the serialized message JSON. OnActivated opens any url= part with
 * the system handler. Then, in its finally block, it rebuilds the message, stores the user values
 * in UserSettings, and posts a read acknowledgment when the message asks for one. Last, it signals
 * NotificationActivatedEvent. Clear removes the cached images and XML for a notification id.
 */
using System;

using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading;

using Microsoft.Toolkit.Uwp.Notifications;

using Newtonsoft.Json;

using NLog;

using Privaro.Channels.Agent.Core;
using Privaro.Channels.Agent.Core.Models;
using Privaro.Channels.Business.Enums;

using UserSettings = Privaro.Channels.Agent.Core.UserSettings;

namespace Privaro.Channels.Agent
{
    [ClassInterface(ClassInterfaceType.None)]
    [ComSourceInterfaces(typeof(NotificationActivator.INotificationActivationCallback))]
    [ComVisible(true)]
    [Guid("83F2C475-C4CD-42FE-AD51-85D62158AB98")]
    internal class ChannelsNotificationActivator : NotificationActivator
    {
        #region Public Members

        public static Logger Logger => LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Auto-reset event: each Set releases one waiting thread, then the event resets itself. It
        /// is set at the end of every activation, even when opening the URL fails.
        /// </summary>
        public static AutoResetEvent NotificationActivatedEvent = new AutoResetEvent(false);

        #endregion Public Members

        #region Constructor

        /// <summary>
        /// Public parameterless constructor so COM can create the activator.
        /// </summary>
        public ChannelsNotificationActivator()
        {
        }

        #endregion Constructor

        #region Public Functions

        public override void OnActivated(string arguments, NotificationUserInput userInput, string appUserModelId)
        {
            try
            {
                Logger.Info("Notification activated with arguments " + arguments);
                // Starts the URL string as a process, so the system opens it with the handler
                // registered for its scheme.
                string url = GetUrl(arguments);
                if (url != null)
                {
                    // Only absolute, well-formed URIs are opened. Relative or malformed strings
                    // are logged and skipped.
                    if (Uri.IsWellFormedUriString(url, UriKind.Absolute))
                    {
                        Logger.Info("Open url " + url);
                        Process.Start(url);
                    }
                    else
                    {
                        Logger.Error("The url " + url + " is not well formed.");
                    }
                }
                else
                {
                    Logger.Info("No url to open");
                }
            }
            catch (Exception e)
            {
                Logger.Error(e.Message);
            }
            finally
            {
                // The acknowledgment runs in finally, so it happens whether or not the URL was
                // opened.
                var message = GetMessage(arguments);
                if (message != null)
                {
                    if (message.Options != null && message.Options.TryGetValue(AckMessageOptionsKey.HasReadAck, out var hasReadAckValue) && Convert.ToBoolean(hasReadAckValue))
                    {
                        Logger.Info($"Ack notification connectionId={message.ConnectionId};{message}");
                        PostReadAck(message);
                        Logger.Info("Ack notification ended");
                    }
                    else
                    {
                        Logger.Info("No need to ack");
                    }
                }
                else
                {
                    Logger.Info("No message for ack");
                }

                Logger.Info("Notification activation ended");
                NotificationActivatedEvent.Set();
            }
        }

        private static HttpResponseMessage PostReadAck(IMessage message)
        {
            // A null URL is replaced by an empty string before posting.
            string url = Utils.GetAckNotificationsMessagesUrl(AckMessageType.READ) ?? "";
            try
            {
                // Only Id, Content and MessageType are sent here. The delivery acks in Alert and
                // Notification serialize the whole message instead.
                StringContent content = new StringContent(JsonConvert.SerializeObject(new
                {
                    message.Id,
                    message.Content,
                    message.MessageType
                }), System.Text.Encoding.UTF8, "application/json");
                // Blocks on the async post. Any exception yields null, and OnActivated ignores the
                // returned response.
                HttpResponseMessage response = Utils.PostAsync(url, content, 30, 60000).Result;
                return response;
            }
            catch (Exception e)
            {
                Logger.Info($"PostReadAckError: {e}");
                return null;
            }
        }

        /// <summary>
        /// Returns the text after the first part that starts with "url=", or null if there is none.
        /// For example, "id=7;url=abc;..." gives "abc". A URL containing ';' is cut at that
        /// character.
        /// </summary>
        protected virtual string GetUrl(string arguments)
        {
            string urlToken = null;
            if (arguments != null)
            {
                var args = arguments.Split(';');
                string urlVariable = args.FirstOrDefault(x => x.StartsWith("url="));
                if (!string.IsNullOrEmpty(urlVariable))
                {
                    urlToken = urlVariable.Substring(4);
                }
            }

            return urlToken;
        }

        protected virtual Message GetMessage(string arguments)
        {
            Message message = null;
            if (arguments != null)
            {
                try
                {
                    var args = arguments.Split(';');
                    string serverConnectionIdVariable = GetPropertyValue(args, "connectionId");
                    string domainNameVariable = GetPropertyValue(args, "domainName");
                    string userNameVariable = GetPropertyValue(args, "userName");
                    Logger.Trace($"User informations: connectionId={serverConnectionIdVariable}, domainName={domainNameVariable}, userName={userNameVariable}");

                    // Rejoins every part from the first one starting with '{' using ';'. This
                    // restores any semicolons inside the JSON that Split removed.
                    string messageSerialized = string.Join(";", args.SkipWhile(part => !part.StartsWith("{")));
                    // The connectionId is not checked here. If it is missing or malformed,
                    // Guid.Parse throws, and the catch below turns that into a null message.
                    if (!string.IsNullOrEmpty(messageSerialized) && !string.IsNullOrEmpty(domainNameVariable) && !string.IsNullOrEmpty(userNameVariable))
                    {
                        message = JsonConvert.DeserializeObject<Message>(messageSerialized);
                        message.ConnectionId = Guid.Parse(serverConnectionIdVariable);
                        // Overwrites the shared static UserSettings with the values from this
                        // launch string.
                        UserSettings.DomainName = domainNameVariable;
                        UserSettings.UserName = userNameVariable;
                        UserSettings.Version = Assembly.GetExecutingAssembly().GetName().Version.ToString();
                        UserSettings.CompanyIdentifier = ChannelsConfiguration.CompanyIdentifier;
                        Logger.Trace($"Parsed message: {message}");
                    }
                    else
                    {
                        Logger.Error($"Invalid arguments : {domainNameVariable}/{userNameVariable} - {messageSerialized} with args {args}");
                    }
                }
                catch (Exception e)
                {
                    Logger.Error("Unknown error: " + e.Message);
                    message = null;
                }
            }

            return message;
        }

        private string GetPropertyValue(string[] args, string propertyName)
        {
            string propertyKey = propertyName + "=";
            // Returns null when no part starts with "name=". Otherwise it returns that part with
            // every occurrence of "name=" removed.
            return args.FirstOrDefault(x => x.StartsWith(propertyKey))?.Replace(propertyKey, string.Empty);
        }

        /// <summary>
        /// Deletes the files tied to a notification id: its hero and logo PNGs under
        /// ImagesFolderPath and its XML under XmlFolderPath. A missing file is skipped.
        /// </summary>
        protected void Clear(string arguments)
        {
            try
            {
                string idVariable = arguments.Split(';').FirstOrDefault(x => x.StartsWith("id="));
                if (!string.IsNullOrEmpty(idVariable))
                {
                    // Takes the text between the first and second '='. For example, "id=a=b" gives
                    // "a".
                    string id = idVariable.Split('=')[1];
                    // Rejects ids with path separators or any other character not allowed in a
                    // file name before they are used to build paths.
                    if (id.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0)
                    {
                        Logger.Warn("Invalid notification id " + id);
                        return;
                    }

                    string imagePath = Path.Combine(ChannelsConfiguration.ImagesFolderPath, $"{id}_hero.png");
                    if (File.Exists(imagePath))
                    {
                        File.Delete(imagePath);
                        Logger.Info("File " + imagePath + " removed");
                    }

                    string logoPath = Path.Combine(ChannelsConfiguration.ImagesFolderPath, $"{id}_logo.png");
                    if (File.Exists(logoPath))
                    {
                        File.Delete(logoPath);
                        Logger.Info("File " + logoPath + " removed");
                    }

                    string xmlPath = Path.Combine(ChannelsConfiguration.XmlFolderPath, $"{id}.xml");
                    if (File.Exists(xmlPath))
                        File.Delete(xmlPath);
                }
            }
            catch (Exception e)
            {
                // Failures are logged as warnings and not rethrown.
                Logger.Warn(e.Message);
            }
        }

        #endregion Public Functions
    }
}
