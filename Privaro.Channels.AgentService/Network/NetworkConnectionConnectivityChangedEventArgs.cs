/*
 * Holds a network connection's identifier and its new connectivity flags for a per-connection
 * change event; only the internal constructor sets both values.
 */
using System;

namespace Privaro.Channels.AgentService.Network
{
    public class NetworkConnectionConnectivityChangedEventArgs : EventArgs
    {
        public Guid ConnectionId { get; private set; }
        public NETWORKLIST.NLM_CONNECTIVITY NewConnectivity { get; private set; }

        internal NetworkConnectionConnectivityChangedEventArgs(Guid connectionId, NETWORKLIST.NLM_CONNECTIVITY newConnectivity)
        {
            ConnectionId = connectionId;
            NewConnectivity = newConnectivity;
        }
    }
}
