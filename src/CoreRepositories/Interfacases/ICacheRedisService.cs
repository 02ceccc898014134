/*
 * Redis cache access by key, with lifetimes in minutes and an isSandbox flag on every call.
 */
namespace CoreRepositories.Interfacases;

public interface ICacheRedisService
{
    Task<string> GetCache(string key, bool isSandbox);
    Task<bool> SetCache(string key, string value, int cacheLifetimeInMinutes, bool isSandbox);
    Task<bool> RemoveCache(string key, bool isSandbox);
    Task<bool> SetCacheWithoutDuplicationData(string key, string value, int cacheLifetimeInMinutes, bool isSandbox);
}
