/*
 * Holds one message with its type, connection, source, consumer, text content and free-form
 * options, and renders it as a single pipe-separated line.
 */
using System;
using System.Collections.Generic;
using Privaro.Channels.Business.Enums;
using Newtonsoft.Json;

namespace Privaro.Channels.Agent.Core.Models
{
    public class Message : IMessage
    {
        public MessageType MessageType { get; set; }
        public Guid ConnectionId { get; set; }
        public int SourceId { get; set; }
        public string? Content { get; set; }
        public int Id { get; set; }
        public int ConsumerId { get; set; }
        public string? CompanyIdentifier { get; set; }
        public Dictionary<string, object>? Options { get; set; }

        public string MessageTypeToString()
        {
            // Returns the enum member's name; an integer value that matches no defined member
            // gives null.
            return Enum.GetName(typeof(MessageType), MessageType);
        }

        public override string ToString()
        {
            // Fields appear in the order ConsumerId|Id|MessageType|Content|options JSON. With
            // ConsumerId 7, Id 3 and null Options the line ends in |null, because Json.NET writes
            // a null object as null.
            return $"{ConsumerId}|{Id}|{MessageType}|{Content}|{JsonConvert.SerializeObject(Options)}";
        }

    }
}
