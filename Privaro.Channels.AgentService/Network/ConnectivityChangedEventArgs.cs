/*
 * Holds the new overall connectivity flags for a connectivity change event; only the internal
 * constructor sets the value.
 */
using System;

namespace Privaro.Channels.AgentService.Network
{
    public class ConnectivityChangedEventArgs : EventArgs
    {
        public NETWORKLIST.NLM_CONNECTIVITY NewConnectivity { get; private set; }

        internal ConnectivityChangedEventArgs(NETWORKLIST.NLM_CONNECTIVITY newConnectivity)
        {
            NewConnectivity = newConnectivity;
        }
    }
}
