using Newtonsoft.Json;
using NLog;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using Privaro.Channels.Agent.Helpers;

namespace Privaro.Channels.Agent
{
	public static class SseClient
	{
		public static Logger Logger => LogManager.GetCurrentClassLogger();
				
		public static List<int> GetCriteriaIdsFromUrl(string serverUrl, string criteriaUrl)
		{
			List<int> criteria;
			string url = serverUrl + criteriaUrl;
                        Logger.Info($"Get criteria scripts from url {url}");
			try
			{
		                Task<List<int>> retrieveCriteria = Utils.GetFromServerAsync<List<int>>(url);
				criteria = retrieveCriteria.Result;
			}
			catch (AggregateException e)
			{
				throw new ArgumentException($"Failed to get criteria ids from {url} : {e}");
			}
			return criteria;
		}

		public static async Task SendCriteriaValuesAsync(string serverConnectionId, string criteriaUrl, string domainName, string userName)
		{
			try
			{
				var criteriaValues = await GetCriteriaValuesAsync(criteriaUrl);
				SendCriteriaValues(serverConnectionId, domainName, userName, criteriaValues);
			} catch (Exception e)
			{
				Logger.Error($"Failed to send criteria values : {e.Message}");
				SendAckCriteriaValues(serverConnectionId, e);
			}
		}

		private static Dictionary<int, List<string>> GetCriteriaValuesFromCache(string domainName, string userName)
		{
			var criteriaValues = new Dictionary<int, List<string>>();
			try
			{
				var criteriaValuesFilePath = Utils.GetCriteriaValuesJsonPath(domainName, userName);
				if (!File.Exists(criteriaValuesFilePath))
				{
					File.Create(criteriaValuesFilePath).Close();
				}
				criteriaValues = (Dictionary<int, List<string>>)JsonConvert.DeserializeObject(File.ReadAllText(criteriaValuesFilePath), typeof(Dictionary<int, List<string>>));
			} catch (Exception e)
			{
				Logger.Warn($"Can't retrieve cached criteria values: {e.Message}");
			}
			return criteriaValues;
		}

		private static async Task<Dictionary<int, List<string>>> GetCriteriaValuesFromScriptsAsync(string serverUrl, string criteriaUrl, List<int> criteriaIds)
		{
			var criteriaValues = new Dictionary<int, List<string>>();
			var criterionUrl = criteriaUrl.Split('?').FirstOrDefault();
			if (!string.IsNullOrEmpty(criterionUrl))
			{
				foreach (var id in criteriaIds)
				{
					string scriptFileUrl = $"{serverUrl}{criterionUrl}/{id}?companyIdentifier={ChannelsConfiguration.CompanyIdentifier.ToLowerInvariant()}";
					string fileName = $"{id}{Constants.ScriptExtension}";
					var (success, localFilePath) = await Utils.TryDownloadAsync(scriptFileUrl, fileName, System.Net.Cache.RequestCacheLevel.Revalidate);
					if (!success)
					{
						Logger.Warn($"Failed to download file {scriptFileUrl}");
					}
					else
					{
						var values = Script.Execute(localFilePath);
						if (values.Any())
						{
							criteriaValues.Add(id, values);
						}
					}
				}
			} else
			{
				Logger.Warn($"No valid criterion url found on criteria url : {criteriaUrl}");
			}
			return criteriaValues;
		}

		private static bool IsDifferentFrom(this Dictionary<int, List<string>> left, Dictionary<int, List<string>> right)
		{
			if (right == null)
			{
				return true;
			}
			if (left.Keys.Except(right.Keys).Any() || right.Keys.Except(left.Keys).Any())
			{
				return true;
			}
			foreach (var leftValuesId in left.Keys)
			{
				if (left[leftValuesId].Except(right[leftValuesId]).Any() || right[leftValuesId].Except(left[leftValuesId]).Any())
				{
					return true;
				}
			}
			return false;
		}

		private static HttpResponseMessage PostCriteriaValues(string srvConnectionId, Dictionary<int, List<string>> criteriaValues)
		{
			var url = Utils.GetSetCriteriaValuesUrl(srvConnectionId);
			var settings = new JsonSerializerSettings()
			{
				Formatting = Formatting.Indented,
				ContractResolver = new Helpers.DictionaryAsArrayResolver(),
			};
			var json = JsonConvert.SerializeObject(criteriaValues, settings);
			var content = new StringContent(json, Encoding.UTF8, "application/json");
			Logger.Info($"Post query to url {url} with content\n {json}");
			return Utils.PostAsync(url, content).Result;
		}

		private static HttpResponseMessage AckCriteriaValues(string srvConnectionId, Exception exception)
		{
			var url = Utils.GetAckCriteriaValuesUrl(srvConnectionId);
			var ack = new {
				message = exception.Message
			};
			var json = JsonConvert.SerializeObject(ack);
			var content = new StringContent(json, Encoding.UTF8, "application/json");
			Logger.Info($"Ack criteria status to url {url}");
			return Utils.PostAsync(url, content).Result;
		}

		private static void PutInCache(string domainName, string userName, Dictionary<int, List<string>> criteriaValues)
		{
			var criteriaValuesFilePath = Utils.GetCriteriaValuesJsonPath(domainName, userName);
			var json = JsonConvert.SerializeObject(criteriaValues, Formatting.Indented);
			File.WriteAllText(criteriaValuesFilePath, json);
			Logger.Info("Criteria values are cached");
		}

		private static void SendCriteriaValues(string serverConnectionId, string domainName, string userName, Dictionary<int, List<string>> criteriaValues)
		{
			var cachedCriteriaValues = GetCriteriaValuesFromCache(domainName, userName);
			var valuesUpdated = IsDifferentFrom(criteriaValues, cachedCriteriaValues);
			if (valuesUpdated)
			{
				Logger.Info("Criteria values are different from the cached values");
			} else
			{
				Logger.Info("Criteria values are identical to the cached values");
			}
			HttpResponseMessage response = PostCriteriaValues(serverConnectionId, valuesUpdated ? criteriaValues : new Dictionary<int, List<string>>());
			if (response != null && response.IsSuccessStatusCode)
			{
			     Logger.Info("Post query succeeded");
			     if (valuesUpdated)
			     {
				     PutInCache(domainName, userName, criteriaValues);
			     }
			}
			else
			{
				Logger.Error($"Post query failed with code {(int?)response?.StatusCode} ({response?.StatusCode}) - {response?.ReasonPhrase}");
			}			
		}
		
		private static void SendAckCriteriaValues(string serverConnectionId, Exception exception)
		{
			try
			{
				HttpResponseMessage response = AckCriteriaValues(serverConnectionId, exception);
				if (response != null && response.IsSuccessStatusCode)
				{
				     Logger.Info("Criteria acknowledgement succeeded");
				}
				else
				{
					Logger.Error($"Criteria acknowledgement query failed with code {(int?)response?.StatusCode} ({response?.StatusCode}) - {response?.ReasonPhrase}");
				}			
			}
			catch (Exception ex)
			{
				Logger.Warn($"Criteria acknowledgement query failed: {ex.Message}");
			}

		}
		private static async Task<Dictionary<int, List<string>>> GetCriteriaValuesAsync(string criteriaUrl)
		{
			List<int> criteriaIds = GetCriteriaIdsFromUrl(ChannelsConfiguration.ResourcesServerUrl, criteriaUrl);
			DeleteUnusedScriptFiles(criteriaIds);
			return await GetCriteriaValuesFromScriptsAsync(ChannelsConfiguration.ResourcesServerUrl, criteriaUrl, criteriaIds);
			
		}
		
		private static void DeleteUnusedScriptFiles(List<int> usedIds)
		{
			try
			{
				Logger.Info("Deleting unused scripts");
				string folder = Utils.GetFolder(Constants.ScriptExtension);
				string wildCard = $"*{Constants.ScriptExtension}";
				foreach (var filePath in Directory.GetFiles(folder, wildCard))
				{
					if (!int.TryParse(Path.GetFileNameWithoutExtension(filePath), out int id) || !usedIds.Contains(id))
					{
						try
						{
							File.Delete(filePath);
							Logger.Info($"File deleted : {filePath}");
						}
						catch (Exception e)
						{
							Logger.Info($"Can't delete file {filePath} : {e.Message}");
						}
					}

				}
			}
			catch (Exception e)
			{
				Logger.Info($"Error while deleting unused script files : {e.Message}");
			}
		}
		
	}
}
