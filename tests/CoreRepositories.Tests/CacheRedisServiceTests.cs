/*
 * Tests the Redis-backed cache service alongside a raw IDatabase from the same provider, so stored
 * keys and their lifetimes can be inspected directly. Sandbox and non-sandbox entries of one key
 * must not see each other. A missing key reads as an empty string, and removing a key that is
 * already gone returns false.
 */
using CoreRepositories.Interfacases;
using Microsoft.Extensions.DependencyInjection;
using StackExchange.Redis;
using Xunit;

namespace CoreRepositories.Tests
{
    [Collection("services")]
    public class CacheRedisServiceTests
    {
        private readonly IServiceProvider services;
        private readonly ICacheRedisService cache;
        private readonly IDatabase redis;

        public CacheRedisServiceTests(ServicesFixture fixture)
        {
            // The cache service and the raw Redis handle are resolved from one provider.
            services = fixture.Services();
            cache = services.GetRequiredService<ICacheRedisService>();
            redis = services.GetRequiredService<IConnectionMultiplexer>().GetDatabase();
        }

        [Fact]
        public async Task SetGetRemove_KeepModesApartWithLifetime()
        {
            var key = ServicesFixture.Id();

            Assert.True(await cache.SetCache(key, "sandbox", 5, isSandbox: true));

            Assert.Equal("sandbox", await cache.GetCache(key, isSandbox: true));
            Assert.Equal(string.Empty, await cache.GetCache(key, isSandbox: false));
            // Sandbox keys are expected to sit under an S# prefix, and the raw key's TTL shows
            // that the 5 passed to SetCache counts minutes.
            var ttl = await redis.KeyTimeToLiveAsync("S#" + key);
            // The 4-to-5 range allows for time passing between the set and the TTL read.
            Assert.InRange(ttl.Value.TotalMinutes, 4, 5);

            Assert.True(await cache.RemoveCache(key, isSandbox: true));
            Assert.Equal(string.Empty, await cache.GetCache(key, isSandbox: true));
            Assert.False(await cache.RemoveCache(key, isSandbox: true));
        }

        [Fact]
        public async Task SetCacheWithoutDuplicationData_RefusesExistingKey()
        {
            var key = ServicesFixture.Id();

            Assert.True(await cache.SetCacheWithoutDuplicationData(key, "first", 5, isSandbox: false));
            Assert.False(await cache.SetCacheWithoutDuplicationData(key, "second", 5, isSandbox: false));

            Assert.Equal("first", await cache.GetCache(key, isSandbox: false));
            // The same key in sandbox mode counts as a different entry, so it is not refused as a
            // duplicate.
            Assert.True(await cache.SetCacheWithoutDuplicationData(key, "other mode", 5, isSandbox: true));
        }
    }
}
