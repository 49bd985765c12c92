/*
 * Handles network address and availability changes; the two handler signatures match the events in
 * INetworkEvents so they can be subscribed directly.
 */
using System;

namespace Privaro.Channels.Agent.Network
{
    public interface INetworkChangeHandler
    {
        void NetworkAddressChanged(object sender, EventArgs e);

        void NetworkAvailabilityChanged(object sender, System.Net.NetworkInformation.NetworkAvailabilityEventArgs e);

        void RegisterNetworkEventHandlers();
    }
}
