using LaunchDarkly.EventSource;
using System;
using System.Threading.Tasks;

namespace Privaro.Channels.Agent.SSE
{
    /// <summary>
    /// Event source reader whose handlers can be detached before disposal or replacement.
    /// </summary>
    public interface IRemovableEventSourceReader : IDisposable
    {
        /// <summary>
        ///     Removes all registered event handlers
        /// </summary>
        void RemoveAllEvents();

        ReadyState ReadyState { get; }

        /// <summary>
        ///     <inheritdoc/>
        /// </summary>
        Task StartAsync();

        /// <summary>
        ///     <inheritdoc/>
        /// </summary>
        void Restart(bool resetBackoffDelay);

        /// <summary>
        ///     <inheritdoc/>
        /// </summary>
        void Close();

        /// <summary>
        /// Raised per received server event.
        /// </summary>
        event EventHandler<MessageReceivedEventArgs> MessageReceived;
        event EventHandler<StateChangedEventArgs> Closed;
        /// <summary>
        /// Raised on stream failures; it may precede reconnection.
        /// </summary>
        event EventHandler<ExceptionEventArgs> Error;

    }
}
