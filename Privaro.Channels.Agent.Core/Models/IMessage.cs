/*
 * Shape of a message sent over a connection: its type, the connection Guid, source, consumer and
 * own integer ids, text content, a company identifier, and a dictionary of named options.
 */
using System;
using System.Collections.Generic;
using Privaro.Channels.Business.Enums;

namespace Privaro.Channels.Agent.Core.Models
{
    public interface IMessage
    {
        MessageType MessageType { get; set; }
        Guid ConnectionId { get; set; }
        int SourceId { get; set; }
        string Content { get; set; }
        int Id { get; set; }
        int ConsumerId { get; set; }
        string CompanyIdentifier { get; set; }
        Dictionary<string, object> Options { get; set; }
    }
}
