/*
 * Exposes the network address and availability events through an instance interface instead of
 * static events.
 */
using System.Net.NetworkInformation;

namespace Privaro.Channels.Agent.Network
{
    public interface INetworkEvents
    {
        public event NetworkAddressChangedEventHandler NetworkAddressChanged;

        public event NetworkAvailabilityChangedEventHandler NetworkAvailabilityChanged;
    }
}
