/*
 * Controls one SSE connection: connect asynchronously, reconnect, or close.
 */
using System.Net.Http;
using System.Threading.Tasks;
using Privaro.Channels.Agent.Core.Settings;
using Privaro.Channels.Business.Enums;

namespace Privaro.Channels.Agent.SSE
{
    public interface ISseConnection
    {
        public void Close();

        public Task ConnectAsync();

        public void Reconnect();
    }
}
