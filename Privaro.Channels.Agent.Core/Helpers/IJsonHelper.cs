/*
 * Contract that reads a JSON file and deserializes it into type T.
 */
using Newtonsoft.Json;

namespace Privaro.Channels.Agent.Core.Helpers
{
    public interface IJsonHelper
    {
        T ReadJsonFile<T>(string filePath);
    }
}
