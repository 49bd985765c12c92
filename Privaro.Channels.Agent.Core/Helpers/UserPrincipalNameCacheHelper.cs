using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using NLog;
using Newtonsoft.Json;

namespace Privaro.Channels.Agent.Core.Helpers
{
    public class UserPrincipalNameCacheHelper : IUserPrincipalNameCacheHelper
    {
        /// <summary>
        /// Time to live in whole days, counted from FirstUsed.
        /// </summary>
        private const int cacheDays = 7;
        /// <summary>
        /// The mutex is unnamed, so it only coordinates threads that share this instance.
        /// </summary>
        private readonly Mutex fileMutex = new Mutex();

        private static Logger Logger => LogManager.GetCurrentClassLogger();

        public virtual string GetCacheFilename() => ApplicationHelper.ProgramDataFolderPath + @"\upn.json";

        public virtual bool CacheFileExists()
        {
            string cacheFilename = GetCacheFilename();
            Logger.Info("Testing if cache exists {cacheFilename}", cacheFilename);
            return File.Exists(cacheFilename);
        }

        public List<UserUpnData> Load()
        {
            // Mutex to ensure safe thread reading or writing
            fileMutex.WaitOne();

            // This empty list is returned when no file exists or when reading, decrypting or
            // parsing fails.
            List<UserUpnData> userUPN = new List<UserUpnData>();

            if (!CacheFileExists())
            {
                Logger.Info("Cache file does not exist");
                fileMutex.ReleaseMutex();
                return userUPN;
            }

            Logger.Info("Cache file exists");
            try
            {
                // The return inside try still runs the finally block, so the mutex is released on
                // every path. Deserializing can yield null, which Get checks for.
                return JsonConvert.DeserializeObject<List<UserUpnData>>(UncypherCacheContent(GetCacheContent()));
            }
            catch (Exception ex)
            {
                Logger.Error("Problem while reading and parsing UPN cache file: {exMessage}", ex.Message);
            }
            finally
            {
                fileMutex.ReleaseMutex();
            }

            return userUPN;
        }

        protected virtual byte[] GetCacheContent() => File.ReadAllBytes(GetCacheFilename());

        protected virtual void SetCacheContent(string content) => File.WriteAllBytes(GetCacheFilename(), CypherCacheContent(content));

        protected virtual void Save(List<UserUpnData> userUpnData)
        {
            // Mutex to ensure safe thread reading or writing
            fileMutex.WaitOne();

            try
            {
                // A non-empty list is serialized, encrypted and written over the file; a null or
                // empty list deletes the file instead, so no empty cache stays on disk.
                if (userUpnData?.Count > 0)
                {
                    string cacheContent = JsonConvert.SerializeObject(userUpnData, Formatting.None);
                    SetCacheContent(cacheContent);
                }
                else if (CacheFileExists())
                {
                    // Remove if empty
                    Logger.Info("Deleting cache file");
                    File.Delete(GetCacheFilename());
                }
            }
            catch (Exception ex)
            {
                Logger.Error("Problem while saving UPN cache file: {exMessage}", ex.Message);
            }
            finally
            {
                fileMutex.ReleaseMutex();
            }
        }

        /// <summary>
        /// Trimmed and lower-cased: " DOM " and "JDoe" give "dom\jdoe", so lookups ignore case and
        /// surrounding spaces.
        /// </summary>
        private string GetKey(string domainName, string userName) => domainName.Trim().ToLower() + @"\" + userName.Trim().ToLower();

        public virtual string UncypherCacheContent(byte[] cacheContent)
        {
            if (cacheContent == null)
            {
                Logger.Error("Cache content is null so it can't be uncyphered");
                throw new ArgumentNullException("cacheContent", "UPN cache content can't be null");
            }

            try
            {
                // Only content protected on this machine with no entropy can be decrypted; any
                // failure is logged and rethrown to Load.
                var uncipheredContent = ProtectedData.Unprotect(cacheContent, null, DataProtectionScope.LocalMachine);
                // Content is decoded as UTF-8, as CypherCacheContent encodes it.
                return Encoding.UTF8.GetString(uncipheredContent, 0, uncipheredContent.Length);
            }
            catch (Exception ex)
            {
                Logger.Error("Error while uncyphering UPN's cache content");
                Logger.Error(ex);
                throw;
            }
        }

        public virtual byte[] CypherCacheContent(string content)
        {
            if (string.IsNullOrWhiteSpace(content))
            {
                Logger.Error("Cache content is null or empty, so it can't be cyphered");
                throw new ArgumentNullException("content", "UPN cache content can't be null");
            }
            return ProtectedData.Protect(Encoding.UTF8.GetBytes(content), null, DataProtectionScope.LocalMachine);
        }

        public UserUpnData GetUserUpnDataFromIdentifier(List<UserUpnData> userUpnData, string identifier)
        {
            // Exact, case-sensitive match on the stored key, so the identifier must come from
            // GetKey; gives null when absent.
            return userUpnData.Find(x => x.Identifier == identifier);
        }

        public string Get(string domainName, string userName)
        {
            Logger.Info("Searching UPN in cache for {domainName} {userName}", domainName, userName);
            List<UserUpnData> userUpnsList = Load();

            if (userUpnsList == null)
            {
                return null;
            }

            string userIdentifier = GetKey(domainName, userName);
            UserUpnData userUpnData = GetUserUpnDataFromIdentifier(userUpnsList, userIdentifier);

            if (userUpnData == null)
            {
                Logger.Info("UPN not found in cache");
                return null;
            }

            // TimeSpan.Days is truncated, so an entry 7 days and 23 hours old still counts as 7
            // and is returned; at 8 full days it expires.
            if ((DateTime.UtcNow - userUpnData.FirstUsed).Days <= cacheDays)
            {
                Logger.Info("UPN is returned from cache");
                return userUpnData.UPN;
            }

            Logger.Info("UPN found in cache but ttl expired");
            // The expired entry is removed and the list saved, which deletes the file if that was
            // the last entry.
            userUpnsList.Remove(userUpnData);
            Save(userUpnsList);

            return null;
        }

        /// <summary>
        /// Loads the list after calling Get, so an expired entry that Get prunes is not saved back
        /// alongside the new one.
        /// </summary>
        public virtual bool Set(string domainName, string userName, string userPrincipalName)
        {
            Logger.Info("Saving UPN in cache domainName: {domainName}, userName: {userName}", domainName, userName);

            string userIdentifier = GetKey(domainName, userName);

            // Returns false without updating while a live entry exists, even if its UPN differs
            // from userPrincipalName.
            if (Get(domainName, userName) == null)
            {
                List<UserUpnData> userUpnList = Load();
                // The UPN is stored trimmed and lower-cased, and FirstUsed is set only here, so
                // later reads never extend the time to live.
                UserUpnData userUpnData = new UserUpnData
                {
                    Identifier = userIdentifier,
                    UPN = userPrincipalName.Trim().ToLower(),
                    FirstUsed = DateTime.UtcNow
                };

                userUpnList.Add(userUpnData);
                Save(userUpnList);
                Logger.Info("UPN not found in cache, adding it.");
                return true;
            }
            else
            {
                Logger.Info("UPN already in cache, it is not saved or updated.");
                return false;
            }
        }
    }

    /// <summary>
    /// One cache entry: the GetKey identifier, the UPN and the UTC time it was added.
    /// </summary>
    public class UserUpnData
    {
        public string Identifier { get; set; }
        public string UPN { get; set; }
        public DateTime FirstUsed { get; set; }
    }
}
