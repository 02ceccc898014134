/*
 * Wraps a Redis database as a string cache whose keys are split into two namespaces by a prefix
 * chosen from the isSandbox flag, so the same logical key never collides between sandbox and
 * production. Each operation prepends the prefix and calls the async database API. Failures become
 * logged warnings or errors plus a fixed result rather than exceptions for the caller. One
 * database handle is taken in the constructor and shared by all calls.
 */
using CoreRepositories.Interfacases;
using Microsoft.Extensions.Logging;
using StackExchange.Redis;
using System;
using System.Threading.Tasks;

namespace CoreRepositories.Services
{
    public class CacheRedisService : ICacheRedisService
    {
        private readonly IConnectionMultiplexer _redisCache;
        private readonly IDatabaseAsync _redisDbAsync;
        private readonly ILogger<CacheRedisService> _log;
        /// <summary>
        /// These prefixes go in front of every key: for key "abc", production uses "P#abc" and
        /// sandbox uses "S#abc".
        /// </summary>
        private readonly string _prefixProd = "P#";
        private readonly string _prefixSandbox = "S#";

        public CacheRedisService(IConnectionMultiplexer redisCache, ILogger<CacheRedisService> log)
        {
            _redisCache = redisCache;
            // GetDatabase is called once here, and every method reuses the same handle.
            _redisDbAsync = _redisCache.GetDatabase();
            _log = log;
        }

        public async Task<string> GetCache(string key, bool isSandbox)
        {
            var prefix = isSandbox ? _prefixSandbox : _prefixProd;
            try
            {
                key = prefix + key;
                var cacheKeyVal = await _redisDbAsync.StringGetAsync(key);
                // A missing key yields a null value, which is handled the same way as a blank
                // stored value, so callers cannot tell a miss from a whitespace-only entry.
                if (string.IsNullOrWhiteSpace(cacheKeyVal))
                {
                    return string.Empty;
                }
                return cacheKeyVal;
            }
            catch (Exception ex)
            {
                _log.LogError(ex, "[CacheRedisService.GetCache] Error '{errorMessage}'", ex.Message);
                // Errors also return string.Empty, so a failed read looks like a cache miss to the
                // caller.
                return string.Empty;
            }

        }

        public async Task<bool> SetCache(string key, string value, int cacheLifetimeInMinutes, bool isSandbox)
        {
            var prefix = isSandbox ? _prefixSandbox : _prefixProd;
            try
            {
                key = prefix + key;
                // The minutes become the key's expiry; for example, 30 gives a TimeSpan of 30
                // minutes.
                TimeSpan cacheLifetime = TimeSpan.FromMinutes(cacheLifetimeInMinutes);
                if (await _redisDbAsync.StringSetAsync(key, value, cacheLifetime))
                {
                    return true;
                }
                _log.LogWarning("[CacheRedisService.SetCache] Insert Cache Gagal {key}", key);
                return false;
            }
            catch (Exception ex)
            {
                _log.LogError(ex, "[CacheRedisService.SetCache] Error '{errorMessage}'", ex.Message);
                return false;
            }
        }

        public async Task<bool> RemoveCache(string key, bool isSandbox)
        {
            var prefix = isSandbox ? _prefixSandbox : _prefixProd;
            try
            {
                key = prefix + key;
                // KeyDeleteAsync returns false when the prefixed key did not exist, so removing an
                // absent key logs a warning and returns false.
                if (await _redisDbAsync.KeyDeleteAsync(key))
                {
                    return true;
                }
                _log.LogWarning("[CacheRedisService.RemoveCache] Remove Cache Gagal {key}", key);
                return false;
            }
            catch (Exception ex)
            {
                _log.LogError(ex, "[CacheRedisService.RemoveCache] Error '{errorMessage}'", ex.Message);
                return false;
            }
        }

        public async Task<bool> SetCacheWithoutDuplicationData(string key, string value, int cacheLifetimeInMinutes, bool isSandbox)
        {
            var prefix = isSandbox ? _prefixSandbox : _prefixProd;
            try
            {
                key = prefix + key;
                TimeSpan cacheLifetime = TimeSpan.FromMinutes(cacheLifetimeInMinutes);
                // When.NotExists makes the write succeed only if the prefixed key is absent. An
                // existing key keeps its value and expiry, and false is returned.
                if (await _redisDbAsync.StringSetAsync(key, value, cacheLifetime, When.NotExists))
                {
                    return true;
                }
                _log.LogWarning("[CacheRedisService.SetCacheWithoutDuplicationData] Insert Cache Failed, Duplicated data for {key}", key);
                return false;
            }
            catch (RedisConnectionException ex)
            {
                _log.LogError(ex, "[CacheRedisService.SetCacheWithoutDuplicationData] Connection Error Redis '{ex.Message}'", ex.Message);
                return true;
            }
            catch (Exception ex)
            {
                _log.LogError(ex, "[CacheRedisService.SetCacheWithoutDuplicationData] Error '{ex.Message}'", ex.Message);
                return true;
            }
        }
    }
}
