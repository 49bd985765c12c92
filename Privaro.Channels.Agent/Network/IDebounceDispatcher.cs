/*
 * Runs an action once calls stop for the given milliseconds.
 */
using System;
using System.Threading.Tasks;

namespace Privaro.Channels.Agent.Network
{
    public interface IDebounceDispatcher
    {
        void Debounce(int milliseconds, Func<Task> action);
    }
}
