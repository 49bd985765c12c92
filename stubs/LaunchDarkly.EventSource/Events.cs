// Replacement for the LaunchDarkly.EventSource package (not served): the stream's states, events
// and errors.
using System;

namespace LaunchDarkly.EventSource
{
    public enum ReadyState
    {
        Raw,
        Connecting,
        Open,
        Closed,
        Shutdown
    }

    public sealed class MessageEvent
    {
        public MessageEvent(string name, string data, string lastEventId, Uri origin)
        {
            Name = name;
            Data = data;
            LastEventId = lastEventId;
            Origin = origin;
        }

        public string Name { get; }
        public string Data { get; }
        public string LastEventId { get; }
        public Uri Origin { get; }
    }

    public class MessageReceivedEventArgs : EventArgs
    {
        public MessageReceivedEventArgs(MessageEvent message) { Message = message; }
        public MessageEvent Message { get; }
    }

    public class StateChangedEventArgs : EventArgs
    {
        public StateChangedEventArgs(ReadyState readyState) { ReadyState = readyState; }
        public ReadyState ReadyState { get; }
    }

    public class ExceptionEventArgs : EventArgs
    {
        public ExceptionEventArgs(Exception exception) { Exception = exception; }
        public Exception Exception { get; }
    }

    /// <summary>The server answered the stream request with a non-2xx status.</summary>
    public class EventSourceServiceUnsuccessfulResponseException : Exception
    {
        public EventSourceServiceUnsuccessfulResponseException(int statusCode)
            : base($"Unexpected HTTP status {statusCode} from the event source")
        {
            StatusCode = statusCode;
        }

        public int StatusCode { get; }
    }

    /// <summary>No data came within the read timeout.</summary>
    public class ReadTimeoutException : Exception
    {
        public ReadTimeoutException() : base("No data was received within the read timeout") { }
    }
}
