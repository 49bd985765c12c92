/*
 * Keeps a file cache of user principal names keyed by domain and user name. It locates and checks
 * the cache file, loads its entries, encrypts or decrypts its content, and reads or stores one
 * entry.
 */
using System.Collections.Generic;

namespace Privaro.Channels.Agent.Core.Helpers
{
    public interface IUserPrincipalNameCacheHelper
    {
        string GetCacheFilename();
        bool CacheFileExists();

        List<UserUpnData> Load();
        string UncypherCacheContent(byte[] cacheContent);
        byte[] CypherCacheContent(string content);

        string Get(string domainName, string userName);
        bool Set(string domainName, string userName, string userPrincipalName);
    }
}
