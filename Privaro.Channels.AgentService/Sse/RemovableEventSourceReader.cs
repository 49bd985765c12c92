/*
 * Extends the LaunchDarkly EventSource so that every handler attached through its MessageReceived,
 * Closed and Error events can be detached in one call. Each add or remove is passed to the base
 * event and mirrored in a list. RemoveAllEvents walks those lists to unsubscribe each handler from
 * the base event, then empties them. Because these events hide the base ones with new, only
 * handlers added through this type or its interface are tracked.
 */
using LaunchDarkly.EventSource;
using NLog;
using System;
using System.Collections.Generic;

namespace Privaro.Channels.AgentService.Sse
{
    public class RemovableEventSourceReader : EventSource, IRemovableEventSourceReader
    {
        /// <summary>
        /// The lists keep duplicates. A handler added twice is recorded twice, just as the base
        /// event holds it twice, and each Remove drops one occurrence.
        /// </summary>
        private readonly List<EventHandler<MessageReceivedEventArgs>> messageEventHandlers;
        private readonly List<EventHandler<StateChangedEventArgs>> closeEventHandlers;
        private readonly List<EventHandler<ExceptionEventArgs>> errorEventHandlers;

        public new event EventHandler<MessageReceivedEventArgs> MessageReceived
        {
            add
            {
                base.MessageReceived += value;
                messageEventHandlers.Add(value);
            }

            remove
            {
                base.MessageReceived -= value;
                messageEventHandlers.Remove(value);
            }
        }

        public new event EventHandler<StateChangedEventArgs> Closed
        {
            add
            {
                base.Closed += value;
                closeEventHandlers.Add(value);
            }

            remove
            {
                base.Closed -= value;
                closeEventHandlers.Remove(value);
            }
        }

        public new event EventHandler<ExceptionEventArgs> Error
        {
            add
            {
                base.Error += value;
                errorEventHandlers.Add(value);
            }

            remove
            {
                base.Error -= value;
                errorEventHandlers.Remove(value);
            }
        }

        public static Logger Logger { get; } = LogManager.GetCurrentClassLogger();

        public RemovableEventSourceReader(Configuration config = null)
            : base(config)
        {
            this.messageEventHandlers = new List<EventHandler<MessageReceivedEventArgs>>();
            this.closeEventHandlers = new List<EventHandler<StateChangedEventArgs>>();
            this.errorEventHandlers = new List<EventHandler<ExceptionEventArgs>>();
        }

        /// <summary>
        /// Remove all the events attached to the event source
        /// </summary>
        public void RemoveAllEvents()
        {
            try
            {
                // Each list is cleared only after its handlers have been unsubscribed. An
                // exception part-way through is logged, and the lists not yet reached keep their
                // entries.
                this.messageEventHandlers.ForEach(x => base.MessageReceived -= x);
                this.messageEventHandlers.Clear();

                this.closeEventHandlers.ForEach(x => base.Closed -= x);
                this.closeEventHandlers.Clear();

                this.errorEventHandlers.ForEach(x => base.Error -= x);
                this.errorEventHandlers.Clear();

                Logger.Info("All events removed");
            }
            catch (Exception ex)
            {
                Logger.Error($"Failed to remove all events: {ex.Message}");
            }
        }
    }
}
