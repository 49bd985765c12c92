/*
 * Classifies connectivity into a ConnectionStatus using the given HttpClient, stopping when the
 * caller's token is cancelled.
 */
using System.Threading.Tasks;
using Privaro.Channels.Agent.Enums;
using System.Net.Http;
using System.Threading;

namespace Privaro.Channels.Agent.Network
{
    public interface INetworkStatus
    {
        Task<ConnectionStatus> GetConnectivityStatus(HttpClient client, CancellationToken userToken);
    }
}
