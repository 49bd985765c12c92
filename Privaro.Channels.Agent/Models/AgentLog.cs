/*
 * Carries one agent log entry, with its time, text, an agent id and a count; HttpLogger serializes
 * it to JSON.
 */
using System;

namespace Privaro.Channels.Agent.Models
{
    public class AgentLog
    {
        public int ConsumersAgentId { get; set; }
        public DateTime TimeStamp { get; set; }
        public string? Message { get; set; }
        public int Count { get; set; }
    }
}
