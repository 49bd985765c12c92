/*
 * Runs a script file and returns its output lines.
 */
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Privaro.Channels.Agent.Helpers
{
    public interface IScriptHelper
    {
        Task<List<string>> Execute(string filePath);
    }
}
