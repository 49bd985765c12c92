/*
 * Extends the LaunchDarkly event source so that every subscriber can be detached in one call. The
 * message, closed and error events are hidden with new events whose accessors forward to the base
 * event and record each handler in a list. RemoveAllEvents unsubscribes every recorded handler
 * from the base and clears the lists. Hiding applies only through this type: handlers attached
 * through an EventSource-typed reference reach the base directly and are never recorded.
 */
using LaunchDarkly.EventSource;
using NLog;

namespace Privaro.Channels.Agent.SSE;

public class RemovableEventSourceReader : EventSource, IRemovableEventSourceReader
{
    /// <summary>
    /// One list per event, mirroring what was added through this class's accessors. Adding the same
    /// handler twice records it twice.
    /// </summary>
    private readonly List<EventHandler<MessageReceivedEventArgs>> messageEventHandlers;
    private readonly List<EventHandler<StateChangedEventArgs>> closeEventHandlers;
    private readonly List<EventHandler<ExceptionEventArgs>> errorEventHandlers;

    /// <summary>
    /// A logger is fetched from NLog on each access.
    /// </summary>
    public static Logger Logger => LogManager.GetCurrentClassLogger();

    public RemovableEventSourceReader(LaunchDarkly.EventSource.Configuration? config = null) : base(config)
    {
        messageEventHandlers = new List<EventHandler<MessageReceivedEventArgs>>();
        closeEventHandlers = new List<EventHandler<StateChangedEventArgs>>();
        errorEventHandlers = new List<EventHandler<ExceptionEventArgs>>();
    }

    /// <summary>
    /// Event handler that will be executed each time a message is received.
    /// </summary>
    public new event EventHandler<MessageReceivedEventArgs>? MessageReceived
    {
        add
        {
            base.MessageReceived += value;
            messageEventHandlers.Add(value);
        }
        remove
        {
            // Delegate removal drops the last matching subscription, and List.Remove drops the
            // first matching entry. Each remove call takes out exactly one copy of a duplicated
            // handler.
            base.MessageReceived -= value;
            messageEventHandlers.Remove(value);
        }
    }

    /// <summary>
    /// Event handler that will be executed when the connection closes.
    /// </summary>
    public new event EventHandler<StateChangedEventArgs>? Closed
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

    /// <summary>
    /// Event handler that will be executed when a problem is encountered.
    /// </summary>
    public new event EventHandler<ExceptionEventArgs>? Error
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

    public void RemoveAllEvents()
    {
        try
        {
            // Each list is unsubscribed and then cleared in turn. An exception stops the sequence,
            // leaving later lists and their base subscriptions in place, and is only logged.
            messageEventHandlers.ForEach(x => { base.MessageReceived -= x; });
            messageEventHandlers.Clear();
            closeEventHandlers.ForEach(x => { base.Closed -= x; });
            closeEventHandlers.Clear();
            errorEventHandlers.ForEach(x => { base.Error -= x; });
            errorEventHandlers.Clear();

            Logger.Info("All events removed");

        }
        catch (Exception e)
        {
            Logger.Error("Failed to remove all events: " + e.Message);
        }
    }
}
