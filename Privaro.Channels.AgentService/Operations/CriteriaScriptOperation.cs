/*
 * Forwards a criteria script from the server to the agent executable. The agent is launched with
 * the session's stored connection id, domain and user. An unknown session raises ArgumentException
 * instead of being logged, so the exception reaches the caller.
 */
using NLog;
using System;
using System.Text;
using Privaro.Channels.Agent.Core;
using Privaro.Channels.Agent.Core.Models;

namespace Privaro.Channels.AgentService.Operations
{
    public class CriteriaScriptOperation : IOperation
    {
        public static Logger Logger { get; } = LogManager.GetCurrentClassLogger();

        public void Execute(int sessionId, IMessage message)
        {
            Logger.Info($"Starting execution");

            if (!ConnectionsManager.Instance.ContainsKey(sessionId))
            {
                throw new ArgumentException($"No connection info linked to the session id {sessionId}");
            }

            // This id is the value stored by a CONNECTIONID message, not the id carried by the
            // current message.
            Guid connectionId = ConnectionsManager.Instance[sessionId].ConnectionId;
            string domainName = ConnectionsManager.Instance[sessionId].DomainName;
            string userName = ConnectionsManager.Instance[sessionId].UserName;

            // The Guid is written unquoted because its text has no spaces or quotes. The script
            // content is quoted because it may contain spaces, quotes or backslashes.
            ApplicationLoader.Start(
                Utils.GetAgentPath(),
                $"--srv-con-id {connectionId} --criteria {QuoteArgument(message.Content)} --dom {QuoteArgument(domainName)} --user {QuoteArgument(userName)}");

            Logger.Info($"Execution ended");
        }

        /// <summary>
        /// Produces one quoted argument. A null value gives "", and a"b becomes "a\"b".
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
