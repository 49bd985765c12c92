/*
 * Performs the action a single message calls for.
 */
using System.Threading.Tasks;
using Privaro.Channels.Agent.Core.Models;

namespace Privaro.Channels.Agent.Operations
{
    public interface IOperation
    {
        Task ExecuteAsync(IMessage message);
    }
}
