/*
 * Keeps the shared Utils.IsConnectedToNetwork flag in step with the machine's network state and
 * restarts SSE connections when a connection becomes usable. Initialize creates a NetworkManager,
 * seeds the flag from its current state and subscribes both handlers. After that, the handlers
 * update the flag as events arrive. Initialize must run before any event arrives, because the
 * per-connection handler reads the static networkManager field.
 */
using NLog;
using System.Security;

namespace Privaro.Channels.AgentService.Network
{
    public static class NetworkHelper
    {
        private static Logger Logger { get; } = LogManager.GetCurrentClassLogger();

        private static NetworkManager networkManager;

        public static void Initialize()
        {            
            networkManager = new NetworkManager();
            Utils.IsConnectedToNetwork = networkManager.IsConnected();

            networkManager.NLM_ConnectivityChanged += OnConnectivityChanged;
            networkManager.NLM_NetworkConnectionConnectivityChanged += OnNetworkConnectionConnectivityChanged;
        }

        private static void OnConnectivityChanged(object sender, ConnectivityChangedEventArgs e)
        {
            Logger.Info($"Network connectivity changed : {NetworkManager.ConnectivityToString(e.NewConnectivity)}");
            
            // The local-network and internet bits are tested separately for IPv4 and IPv6. For
            // example, a value carrying only IPV6_INTERNET still makes isConnectedToInternet true.
            bool isConnectedToLocalNetwork = 
                (e.NewConnectivity & NETWORKLIST.NLM_CONNECTIVITY.NLM_CONNECTIVITY_IPV4_LOCALNETWORK) != 0 ||
                (e.NewConnectivity & NETWORKLIST.NLM_CONNECTIVITY.NLM_CONNECTIVITY_IPV6_LOCALNETWORK) != 0;

            bool isConnectedToInternet =
                (e.NewConnectivity & NETWORKLIST.NLM_CONNECTIVITY.NLM_CONNECTIVITY_IPV4_INTERNET) != 0 ||
                (e.NewConnectivity & NETWORKLIST.NLM_CONNECTIVITY.NLM_CONNECTIVITY_IPV6_INTERNET) != 0;

            Logger.Info($"Connected to local network : {isConnectedToLocalNetwork}");
            Logger.Info($"Connected to internet      : {isConnectedToInternet}");

            // Either kind of access counts as connected. A machine with a LAN but no internet
            // therefore still lets ConnectAsync try to connect.
            Utils.IsConnectedToNetwork = isConnectedToLocalNetwork | isConnectedToInternet;
        }

        private static void OnNetworkConnectionConnectivityChanged(object sender, NetworkConnectionConnectivityChangedEventArgs e)
        {
            Logger.Info($"Network connection connectivity changed for connection {e.ConnectionId} : {NetworkManager.ConnectivityToString(e.NewConnectivity)}");

            bool isIdentified = networkManager.IsIdentified(e.ConnectionId);
            bool isConnected = networkManager.IsConnected(e.ConnectionId);

            // Only a connection that is both identified and connected changes anything here. Other
            // per-connection changes leave the flag alone; clearing it happens only in
            // OnConnectivityChanged.
            if (isIdentified && isConnected)
            {
                NETWORKLIST.INetwork network = networkManager.GetNetwork(e.ConnectionId);
                Logger.Info($"Connected to network {network.GetName()} : {NetworkManager.DomainTypeToString(network.GetDomainType())}");

                Utils.IsConnectedToNetwork = true;

                // Every registered session's SSE connection is restarted. The Task returned by
                // ConnectAsync is not awaited, so this handler does not wait for the attempts to
                // finish.
                foreach(var connectionInfo in ConnectionsManager.Instance.Values)
                {
                    connectionInfo.SseConnection?.ConnectAsync();
                }
            }
        }


    }
}
