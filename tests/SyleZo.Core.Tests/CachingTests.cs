/*
 * Tests of the SyleZo caching layer across its memory, Redis and hybrid back ends. They cover the
 * shared `ICache` calls, batch, counter and hash APIs, cross-instance invalidation, warm-up at
 * host start, health checks, metrics, key helpers, the distributed lock and exponential backoff.
 * Redis tests give each provider a random key prefix, so runs on a shared server do not collide.
 * The static `WarmupOrder` list is shared state: the two warm-up classes append to it and K7
 * clears it before reading.
 */
using System.Net.Http;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using StackExchange.Redis;
using SyleZo.Core.Caching;
using SyleZo.Core.Caching.Configuration;
using SyleZo.Core.Caching.Extensions;
using SyleZo.Core.Caching.Metrics;
using SyleZo.Core.Locking;
using Xunit;

namespace SyleZo.Core.Tests;

/// <summary>
/// K7 expects this warm-up to run before `SecondWarmup` because of its lower `Order`. It records
/// its class name in the shared list.
/// </summary>
public class FirstWarmup : ICacheWarmup
{
    public int Order => 1;

    public Task WarmupAsync(CancellationToken cancellationToken = default)
    {
        CachingTests.WarmupOrder.Add(nameof(FirstWarmup));
        return Task.CompletedTask;
    }
}

/// <summary>
/// Order 2, so it is expected to run after `FirstWarmup` at host start.
/// </summary>
public class SecondWarmup : ICacheWarmup
{
    public int Order => 2;

    public Task WarmupAsync(CancellationToken cancellationToken = default)
    {
        CachingTests.WarmupOrder.Add(nameof(SecondWarmup));
        return Task.CompletedTask;
    }
}

public class CachingTests
{
    /// <summary>
    /// Filled by the warm-up classes during a host start. K7 clears it first, because it is shared
    /// by everything in the process.
    /// </summary>
    public static readonly List<string> WarmupOrder = [];

    /// <summary>
    /// "t" followed by twelve hex characters of a new Guid, a fresh Redis namespace for each test.
    /// </summary>
    private static string NewPrefix() => "t" + Guid.NewGuid().ToString("N")[..12];

    /// <summary>
    /// Returns a configure delegate for a Redis cache at the test server with the given prefix. K8
    /// combines it with a second delegate.
    /// </summary>
    private static Action<CacheOptions> Redis(string prefix) => o =>
    {
        o.Type = "Redis";
        o.ConnectionString = TestSettings.Redis;
        o.KeyPrefix = prefix;
    };

    /// <summary>
    /// Registers services through the callback and builds a root provider. Callers dispose it with
    /// `await using`.
    /// </summary>
    private static async Task<ServiceProvider> Provider(Action<IServiceCollection> register)
    {
        var services = new ServiceCollection();
        register(services);
        await Task.CompletedTask;
        return services.BuildServiceProvider();
    }

    /// <summary>The calls every ICache implementation shares (K1 on memory, K2 on Redis).</summary>
    private static async Task ExerciseCache(ICache cache)
    {
        await cache.SetAsync("user:1", "alice");
        Assert.Equal("alice", await cache.GetAsync<string>("user:1"));
        Assert.Equal((true, "alice"), await cache.TryGetAsync<string>("user:1"));
        Assert.False((await cache.TryGetAsync<string>("user:missing")).Success);
        Assert.True(await cache.ExistsAsync("user:1"));

        await cache.SetAsync("user:2", "bob");
        // Removal by pattern must still remove a key that was written twice.
        await cache.SetAsync("user:2", "bobby"); // written twice
        await cache.SetAsync("order:1", "o");
        await Task.Delay(100);
        // The glob "user:*" must remove both user keys and leave "order:1".
        await cache.RemoveByPatternAsync("user:*");
        Assert.False(await cache.ExistsAsync("user:1"));
        Assert.False(await cache.ExistsAsync("user:2"));
        Assert.True(await cache.ExistsAsync("order:1"));

        await cache.RemoveAsync("order:1");
        Assert.False(await cache.ExistsAsync("order:1"));

        await cache.SetAsync("short", 1, TimeSpan.FromMilliseconds(300));
        await cache.SetAsync("sliding", 2, CacheEntryOptions.Sliding(TimeSpan.FromMilliseconds(1500)));
        await cache.SetAsync("unread", 2, CacheEntryOptions.Sliding(TimeSpan.FromMilliseconds(1500)));
        await cache.SetAsync("refreshed", 2, CacheEntryOptions.Sliding(TimeSpan.FromMilliseconds(1500)));
        // Reads every 400 ms would keep a 1.5 s window alive, so the entry being gone at the 1.6 s
        // check shows that the one-second duration bounds it.
        await cache.SetAsync("bounded", 2, CacheEntryOptions.Mixed(TimeSpan.FromMilliseconds(1500), TimeSpan.FromSeconds(1)));
        await cache.SetAsync("expire", 3, TimeSpan.FromMinutes(5));
        await cache.ExpireAsync("expire", TimeSpan.FromMilliseconds(300));
        for (var i = 0; i < 4; i++)
        {
            await Task.Delay(400);
            Assert.Equal(2, await cache.GetAsync<int>("sliding"));
            await cache.RefreshAsync("refreshed");
            await cache.GetAsync<int>("bounded"); // reads slide it no further than its absolute expiry
        }

        Assert.False(await cache.ExistsAsync("short"));
        Assert.False(await cache.ExistsAsync("expire"));
        Assert.True(await cache.ExistsAsync("refreshed"));
        Assert.False(await cache.ExistsAsync("bounded"));
        // "sliding" was last read at about 1.6 s and has been idle for 2 s, past its 1.5 s window.
        // "unread" was never touched after being set.
        await Task.Delay(2000);
        Assert.False(await cache.ExistsAsync("sliding"));
        Assert.False(await cache.ExistsAsync("unread"));

        await cache.SetAsync("keep", 1);
        // After `ClearAsync`, even a key written just before is gone.
        await cache.ClearAsync();
        Assert.False(await cache.ExistsAsync("keep"));
    }

    [Fact]
    public async Task K1_MemoryCache_DoesEveryCall()
    {
        await using var provider = await Provider(s => s.AddSyleZoMemoryCache());
        await ExerciseCache(provider.GetRequiredService<ICache>());
    }

    [Fact]
    public async Task K2_RedisCache_DoesEveryCall_AndStoresThePrefixedKey()
    {
        var prefix = NewPrefix();
        await using var provider = await Provider(s => s.AddSyleZoCache(Redis(prefix)));
        var cache = provider.GetRequiredService<ICache>();
        Assert.Equal("RedisCache", cache.GetType().Name);

        await cache.SetAsync("visible", "x");
        var redis = provider.GetRequiredService<IConnectionMultiplexer>().GetDatabase();
        Assert.True(await redis.KeyExistsAsync($"{prefix}:visible"));
        await cache.RemoveAsync("visible");

        await ExerciseCache(cache);
    }

    [Fact]
    public async Task K2_CacheSectionSelectsRedis_AndAnUnreachableRedisFallsBackToMemory()
    {
        var configuration = new ConfigurationBuilder().AddInMemoryCollection(new Dictionary<string, string?>
        {
            ["Cache:Type"] = "Redis",
            ["Cache:ConnectionString"] = TestSettings.Redis,
            ["Cache:KeyPrefix"] = NewPrefix()
        }).Build();
        // Called without a delegate, `AddSyleZoCache` reads the `Cache` section from the
        // registered `IConfiguration`. There, Type "Redis" selects the Redis implementation.
        await using (var provider = await Provider(s => s.AddSingleton<IConfiguration>(configuration).AddSyleZoCache()))
        {
            Assert.Equal("RedisCache", provider.GetRequiredService<ICache>().GetType().Name);
        }

        await using (var provider = await Provider(s => s.AddSyleZoCache(o =>
               {
                   o.Type = "Redis";
                   // Port 1 is not expected to accept connections, and the short timeout with zero
                   // retries keeps the failed connect brief. The cache is expected to fall back to
                   // memory and still store and read values.
                   o.ConnectionString = "127.0.0.1:1,connectTimeout=500";
                   o.ConnectTimeout = 500;
                   o.ReconnectRetryCount = 0;
               })))
        {
            var cache = provider.GetRequiredService<ICache>();
            Assert.Equal("MemoryCache", cache.GetType().Name);
            await cache.SetAsync("k", 1);
            Assert.Equal(1, await cache.GetAsync<int>("k"));
        }
    }

    [Fact]
    public async Task K2_RedisBatchCallsSeeSlidingEntries()
    {
        await using var provider = await Provider(s => s.AddSyleZoRedisCache(Redis(NewPrefix())));
        var cache = provider.GetRequiredService<ICache>();
        var batch = provider.GetRequiredService<ICacheBatch>();
        // Batch reads, existence checks and `SetIfNotExists` must all see the sliding entry as
        // present.
        await cache.SetAsync("s", "slide", CacheEntryOptions.Sliding(TimeSpan.FromMinutes(1)));
        await cache.SetAsync("a", "abs");

        Assert.Equal("slide", (await batch.GetManyAsync<string>(["s", "a"]))["s"]);
        Assert.True((await batch.ExistsManyAsync(["s"]))["s"]);
        Assert.False(await cache.SetIfNotExistsAsync("s", "other"));
        await batch.SetManyAsync(new Dictionary<string, string?> { ["s"] = "batch" });
        Assert.Equal("batch", await cache.GetAsync<string>("s"));

        // The 300 ms sliding entry expires during the 500 ms wait, so `SetIfNotExistsAsync` is
        // expected to succeed and store the new value.
        await cache.SetAsync("n", "old", CacheEntryOptions.Sliding(TimeSpan.FromMilliseconds(300)));
        await Task.Delay(500);
        Assert.True(await cache.SetIfNotExistsAsync("n", "new"));
        Assert.Equal("new", await cache.GetAsync<string>("n"));
        await batch.RemoveManyAsync(["s", "a"]);
        Assert.False(await cache.ExistsAsync("s"));
        Assert.False(await cache.ExistsAsync("a"));
    }

    [Fact]
    public async Task K3_GetOrSetRunsTheFactoryOnceUnderConcurrency()
    {
        await using var memory = await Provider(s => s.AddSyleZoMemoryCache());
        // The Redis provider also registers the distributed lock, which this run needs to keep the
        // factory from running more than once across concurrent callers.
        await using var redis = await Provider(s => s.AddSyleZoRedisCache(Redis(NewPrefix())).AddSyleZoDistributedLock());
        foreach (var cache in new[] { memory.GetRequiredService<ICache>(), redis.GetRequiredService<ICache>() })
        {
            var calls = 0;
            // Ten concurrent callers for one key. The factory's 100 ms delay keeps every caller
            // overlapping, yet the factory must run once and all callers get 42.
            var results = await Task.WhenAll(Enumerable.Range(0, 10).Select(_ => cache.GetOrSetAsync("once", async () =>
            {
                Interlocked.Increment(ref calls);
                await Task.Delay(100);
                return 42;
            })));
            Assert.All(results, r => Assert.Equal(42, r));
            Assert.Equal(1, calls);

            // "once" keeps its cached 42, so the factory's 7 reaches only the missing key "other".
            var many = await cache.GetOrSetManyAsync<int>(["once", "other"], missing => Task.FromResult(missing.ToDictionary(k => k, _ => 7)));
            Assert.Equal(42, many["once"]);
            Assert.Equal(7, many["other"]);
        }
    }

    [Fact]
    public async Task K4_RedisCountersHashesBatchesAndTtl()
    {
        await using var provider = await Provider(s => s.AddSyleZoRedisCache(Redis(NewPrefix())));
        var counter = provider.GetRequiredService<ICacheCounter>();
        // 1 then +2 gives 3, and the TTL set on the key stays within its one-minute expiry.
        var first = await counter.IncrementWithExpiryAsync("hits", 1, TimeSpan.FromMinutes(1));
        var second = await counter.IncrementWithExpiryAsync("hits", 2, TimeSpan.FromMinutes(1));
        Assert.Equal(1, first.NewValue);
        Assert.Equal(3, second.NewValue);
        Assert.InRange(second.Ttl!.Value.TotalSeconds, 1, 60);

        var hash = provider.GetRequiredService<ICacheHash>();
        await hash.HashSetAsync("profile", "name", "alice");
        await hash.HashSetAsync("profile", "city", "rome");
        var all = await hash.HashGetAllAsync<string>("profile");
        Assert.Equal("rome", all["city"]);
        Assert.Equal(2, all.Count);

        var batch = provider.GetRequiredService<ICacheBatch>();
        await batch.SetManyAsync(new Dictionary<string, int?> { ["b1"] = 1, ["b2"] = 2 }, TimeSpan.FromMinutes(2));
        // A key that was never set reads as null in the batch result.
        var values = await batch.GetManyAsync<int?>(["b1", "b2", "b3"]);
        Assert.Equal([1, 2, null], new[] { values["b1"], values["b2"], values["b3"] });

        var advanced = provider.GetRequiredService<IAdvancedCache>();
        // The window around the 120 s requested allows for expiry adjustment by the cache.
        Assert.InRange((await advanced.GetExpirationAsync("b1"))!.Value.TotalSeconds, 60, 140);
    }

    [Fact]
    public async Task K5_HybridCacheServesFromL1UntilL1Expires()
    {
        var prefix = NewPrefix();
        // The local (L1) layer holds entries for 1 s. Deleting the Redis key directly leaves only
        // the L1 copy, which answers until it expires, and after 1.5 s the read finds nothing.
        await using var provider = await Provider(s => s.AddSyleZoHybridCache(Redis(prefix), h => h.LocalExpirationSeconds = 1));
        var cache = provider.GetRequiredService<ICache>();
        await cache.SetAsync("h", "v", TimeSpan.FromMinutes(1));
        await provider.GetRequiredService<IConnectionMultiplexer>().GetDatabase().KeyDeleteAsync($"{prefix}:h");

        Assert.Equal("v", await cache.GetAsync<string>("h"));
        await Task.Delay(1500);
        Assert.Null(await cache.GetAsync<string>("h"));
    }

    [Fact]
    public async Task K6_InvalidationReachesTheOtherInstanceOnce()
    {
        var prefix = NewPrefix();
        // A separate connection subscribes to the invalidation channel and counts every message
        // published on it.
        using var mux = await ConnectionMultiplexer.ConnectAsync(TestSettings.Redis);
        var published = 0;
        await mux.GetSubscriber().SubscribeAsync(RedisChannel.Literal("sylezo:cache:invalidation"), (_, _) => Interlocked.Increment(ref published));

        // Builds an unstarted host using either the hybrid or the memory cache, wired to events
        // over the shared multiplexer with local invalidation.
        IHost Instance(bool hybrid)
        {
            var builder = Host.CreateApplicationBuilder();
            if (hybrid) builder.Services.AddSyleZoHybridCache(Redis(prefix));
            else builder.Services.AddSyleZoMemoryCache();
            builder.Services.AddCacheEvents(mux).AddLocalCacheInvalidation();
            return builder.Build();
        }

        foreach (var hybrid in new[] { true, false })
        {
            using var a = Instance(hybrid);
            using var b = Instance(hybrid);
            await a.StartAsync();
            await b.StartAsync();
            // Gives both hosts time to subscribe before any writes.
            await Task.Delay(300);
            var cacheA = a.Services.GetRequiredService<ICache>();
            var cacheB = b.Services.GetRequiredService<ICache>();
            await cacheA.SetAsync("shared", "old");
            await cacheB.SetAsync("shared", "old");
            if (hybrid)
            {
                await cacheA.SetAsync("shared", "new");
                await Task.Delay(500);
                // In hybrid mode, `b` must read A's new value within 500 ms, which shows that its
                // local copy was invalidated.
                Assert.Equal("new", await cacheB.GetAsync<string>("shared"));
            }
            await Task.Delay(300);
            // The counter resets after the setup writes have settled, so only the removal or the
            // explicit publish below is counted.
            published = 0;

            if (hybrid) await cacheA.RemoveAsync("shared");
            else await a.Services.GetRequiredService<SyleZo.Core.Caching.Events.ICacheEventPublisher>().PublishInvalidationAsync("shared");
            await Task.Delay(1000);

            // Exactly one invalidation message per removal, and `b`'s entry must be gone.
            Assert.Equal(1, published);
            Assert.False(await cacheB.ExistsAsync("shared"));
            await a.StopAsync();
            await b.StopAsync();
        }
    }

    [Fact]
    public async Task K7_WarmupsRunAtHostStartInOrder()
    {
        WarmupOrder.Clear();
        var builder = Host.CreateApplicationBuilder();
        builder.Services.AddSyleZoMemoryCache().AddCacheWarmup();
        using var host = builder.Build();
        await host.StartAsync();
        // Both warm-ups run during `StartAsync`, in ascending `Order`.
        Assert.Equal([nameof(FirstWarmup), nameof(SecondWarmup)], WarmupOrder);
        await host.StopAsync();
    }

    [Theory]
    [InlineData("Memory", "Healthy")]
    [InlineData("Redis", "Healthy")]
    [InlineData("RedisDown", "Unhealthy")]
    public async Task K8_HealthEndpointReportsTheCache(string mode, string expected)
    {
        var builder = WebApplication.CreateBuilder();
        builder.WebHost.UseUrls("http://127.0.0.1:0");
        if (mode == "Memory") builder.Services.AddSyleZoMemoryCache();
        else builder.Services.AddSyleZoCache(Redis(NewPrefix()) + (o =>
        {
            if (mode == "Redis") return;
            o.ConnectionString = "127.0.0.1:6390,connectTimeout=500";
            o.ReconnectRetryCount = 0;
            o.FallbackToMemory = false;
        }));
        builder.Services.AddHealthChecks().AddCacheHealthCheck();
        await using var app = builder.Build();
        app.MapHealthChecks("/health");
        await app.StartAsync();

        using var http = new HttpClient { BaseAddress = new Uri(app.Urls.First()) };
        var response = await http.GetAsync("/health");
        // The default health-check response body is the bare status text.
        Assert.Equal(expected, await response.Content.ReadAsStringAsync());
        await app.StopAsync();
    }

    [Fact]
    public async Task K9_MetricsCountHitsAndMisses()
    {
        await using var provider = await Provider(s => s.AddSyleZoRedisCache(Redis(NewPrefix())));
        var cache = provider.GetRequiredService<ICache>();
        var metrics = provider.GetRequiredService<ICacheMetrics>();
        await cache.SetAsync("m", 1);
        // Reset after the write, so only the two reads below count: one miss and one hit give a
        // hit rate of 0.5 over 2 operations.
        metrics.Reset();

        await cache.GetAsync<int>("absent");
        await cache.GetAsync<int>("m");
        var snapshot = metrics.GetSnapshot();
        Assert.Equal(0.5, snapshot.HitRate, 3);
        Assert.Equal(2, snapshot.TotalOperations);
        metrics.Reset();
        Assert.Equal(0, metrics.TotalOperations);
    }

    [Fact]
    public void K10_KeyHelpersBuildTheDocumentedKeys()
    {
        // The builder emits tenant and version segments ahead of module and entity, whatever the
        // call order: Tenant("a") and Version("2") become "t:a:v:2:" before "user:5".
        Assert.Equal("t:a:v:2:user:5", CacheKeyBuilder.Create().Module("user").Entity(5).Version("2").Tenant("a").Build());
        Assert.Equal("app:user:5:lock", CacheKeyBuilder.Create().Module("user").Entity(5).Lock().BuildWithPrefix("app"));
        Assert.Equal("user:permissions:9", CacheKeys.UserPermissions("9"));
        Assert.Equal("sylezo:a:b", CacheKeys.BuildWithPrefix(CacheKeys.DefaultPrefix, "a", "b"));
        var pooled = CacheKeyPool.Shared.GetOrCreate("user", "42");
        Assert.Equal("user:42", pooled);
        // The pool must return the very same string instance for the same parts.
        Assert.Same(pooled, CacheKeyPool.Shared.GetOrCreate("user", "42"));
    }

    [Fact]
    public async Task K11_DistributedLockOnRedis()
    {
        await using var provider = await Provider(s => s.AddSyleZoRedisCache(Redis(NewPrefix())).AddSyleZoDistributedLock());
        var locks = provider.GetRequiredService<IDistributedLock>();
        var redis = provider.GetRequiredService<IConnectionMultiplexer>().GetDatabase();
        var key = LockKeys.Resource("Order", Guid.NewGuid());

        var handle = await locks.TryAcquireAsync(key, TimeSpan.FromSeconds(30));
        Assert.NotNull(handle);
        // While the handle is held, a second try returns null, and a 200 ms wait ends in
        // `TimeoutException`.
        Assert.Null(await locks.TryAcquireAsync(key, TimeSpan.FromSeconds(30)));
        await Assert.ThrowsAsync<TimeoutException>(() => locks.AcquireAsync(key, TimeSpan.FromSeconds(30), TimeSpan.FromMilliseconds(200)));
        await handle!.DisposeAsync();
        // Disposing the handle deletes the lock key, which is checked under "sylezo:lock:" rather
        // than the cache's test prefix.
        Assert.False(await redis.KeyExistsAsync("sylezo:lock:" + key));

        // `ExecuteWithLockAsync` returns the delegate's result. The zero-wait acquire right after
        // succeeds only because that call released the lock.
        Assert.Equal(5, await locks.ExecuteWithLockAsync(key, () => Task.FromResult(5)));
        await using (await locks.AcquireAsync(key, TimeSpan.FromSeconds(30), TimeSpan.Zero))
        {
        }
        Assert.Equal("idempotent:12.5", LockKeys.Idempotent(12.5m));
        Assert.Equal("job:Cleanup", LockKeys.ScheduledJob("Cleanup"));
        Assert.Equal("7", LockKeys.FormatId(7L));
    }

    [Fact]
    public async Task K12_BackoffRetriesThenSucceedsOrRethrows()
    {
        // Delays of 1–5 ms keep the test fast. With `MaxRetries` at 3, the test expects three
        // attempts in total.
        var options = new ExponentialBackoffOptions { InitialDelayMs = 1, MaxDelayMs = 5, MaxRetries = 3 };
        var calls = 0;
        var result = await ExponentialBackoffExtensions.ExecuteWithBackoffAsync(() =>
        {
            if (++calls < 3) throw new InvalidOperationException("flaky");
            return Task.FromResult("ok");
        }, options);
        // Attempts 1 and 2 throw and attempt 3 returns, so the call yields "ok" after 3 calls.
        Assert.Equal(("ok", 3), (result, calls));

        calls = 0;
        await Assert.ThrowsAsync<InvalidOperationException>(() => ExponentialBackoffExtensions.ExecuteWithBackoffAsync<int>(() =>
        {
            calls++;
            throw new InvalidOperationException("always");
        }, options));
        // A delegate that always throws is called 3 times, and the last exception is rethrown.
        Assert.Equal(3, calls);
    }
}
