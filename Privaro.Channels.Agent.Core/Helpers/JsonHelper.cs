/*
 * Reads a file through ISharedFileHelper, decodes it as UTF-8 and deserializes it with
 * Newtonsoft.Json into the requested type, logging success or failure.
 */
using System;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using System.Text;

namespace Privaro.Channels.Agent.Core.Helpers
{
    public class JsonHelper : IJsonHelper
    {
        private readonly ISharedFileHelper fileHelper;
        private readonly ILogger<JsonHelper> logger;

        public JsonHelper(ISharedFileHelper fileHelper, ILogger<JsonHelper> logger)
        {
            this.fileHelper = fileHelper;
            this.logger = logger;
        }

        public T ReadJsonFile<T>(string filePath)
        {
            try
            {
                // Any exception from decoding or parsing is caught and gives default(T), so a bad
                // file never propagates; a missing file reaches this line as empty text.
                var result = JsonConvert.DeserializeObject<T>(Encoding.UTF8.GetString(fileHelper.ReadFileContent(filePath)));
                logger.LogInformation("Read the backed up profile for the current user at path {path}", filePath);
                return result;
            }
            catch (Exception ex)
            {
                logger.LogWarning(ex, "Failed to read the backed up profile for current user at path {path} with error", filePath);
                return default(T);
            }
        }
    }
}
