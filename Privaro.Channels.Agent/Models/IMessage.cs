/*
 * A server message: its type, connection and source ids, content, consumer, company and free-form
 * options.
 */
using System;
using System.Collections.Generic;
using Privaro.Channels.Business.Enums;

namespace Privaro.Channels.Agent.Models
{
    public interface IMessage
    {
        public MessageType MessageType { get; set; }

        public Guid ConnectionId { get; set; }

        public int SourceId { get; set; }

        public string Content { get; set; }

        public int Id { get; set; }

        public int ConsumerId { get; set; }

        public string CompanyIdentifier { get; set; }

        /// <summary>
        /// Values are typed as object, so each reader must cast the entries it expects.
        /// </summary>
        public Dictionary<string, object> Options { get; set; }

    }
}
