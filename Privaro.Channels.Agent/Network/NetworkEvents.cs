/*
 * Exposes the static NetworkChange events through an instance, so handlers subscribe through an
 * injectable interface. Adding or removing a handler forwards straight to the static event, which
 * fires for the whole process.
 */
using System.Net.NetworkInformation;
using NetCore.AutoRegisterDi;

namespace Privaro.Channels.Agent.Network
{
    [RegisterAsSingleton]
    public class NetworkEvents : INetworkEvents
    {
        public event NetworkAddressChangedEventHandler? NetworkAddressChanged {
            add => NetworkChange.NetworkAddressChanged += value;
            remove => NetworkChange.NetworkAddressChanged -= value;
        }

        public event NetworkAvailabilityChangedEventHandler? NetworkAvailabilityChanged {
            add => NetworkChange.NetworkAvailabilityChanged += value;
            remove => NetworkChange.NetworkAvailabilityChanged -= value;
        }
    }
}
