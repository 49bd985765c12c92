/*
 * Shows a toast notification in a user's session. The agent is launched with --toast, the
 * message's connection id, and the whole message serialized as one quoted argument, plus the
 * session's domain and user. Exceptions from the session lookup or the launch propagate to the
 * caller.
 */
using Privaro.Channels.Agent.Core;
using Privaro.Channels.Agent.Core.Helpers;
using Privaro.Channels.Agent.Core.Models;
using NLog;
using System.Text;
using Privaro.Channels.Agent;
using Privaro.Channels.Agent.Helpers;

namespace Privaro.Channels.AgentService.Operations
{
    public class SendToastNotification : IOperation
    {
        public static Logger Logger { get; } = LogManager.GetCurrentClassLogger();

        public void Execute(int sessionId, IMessage message)
        {
            Logger.Info($"Starting execution");

            string domainName = ConnectionsManager.Instance[sessionId].DomainName;
            string userName = ConnectionsManager.Instance[sessionId].UserName;

            ApplicationLoader.Start(
                Utils.GetAgentPath(),
                $"--toast --srv-con-id {message.ConnectionId} --message {QuoteArgument(MessageHelper.Serialize(message))} --dom {QuoteArgument(domainName)} --user {QuoteArgument(userName)}");

            Logger.Info($"Execution ended");
        }

        /// <summary>
        /// Each quote inside the serialized message is preceded by an odd number of backslashes.
        /// For example, a backslash followed by a quote in a\"b becomes "a\\\"b": one existing
        /// backslash gives three, then the quote. The receiving parser can then read back the same
        /// text.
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
