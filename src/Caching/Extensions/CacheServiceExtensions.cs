/*
 * Registers the cache in a dependency injection container in four ways: an automatic choice
 * between Redis and an in-process memory cache, a memory-only cache, a Redis-only cache exposed
 * through several interfaces, and a two-level cache that wraps whatever ICache the automatic path
 * produced. The factories read CacheOptions only when they are first resolved. In the automatic
 * path, a null IConnectionMultiplexer tells the ICache factory to build a MemoryCache. Because
 * most registrations use TryAdd, the first registration of a service wins; only the hybrid path
 * replaces an existing ICache. Event publishing and a hosted service that drops local entries on
 * incoming invalidations are registered by separate calls.
 */
using SyleZo.Core.Caching.Configuration;
using SyleZo.Core.Configuration.Extensions;
using SyleZo.Core.Exceptions;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Microsoft.Extensions.Options;
using StackExchange.Redis;
using SyleZo.Core.Logging;

namespace SyleZo.Core.Caching.Extensions;

public static class CacheServiceExtensions
{
    /// <summary>
    /// 注册缓存服务（自动选择 Redis 或内存缓存）
    /// </summary>
    public static IServiceCollection AddSyleZoCache(
        this IServiceCollection services,
        Action<CacheOptions>? configure = null)
    {
        services.AddConfigurableOptions<CacheOptions>();

        if (configure != null)
        {
            services.Configure(configure);
        }

        // 注册 Redis 连接器 (延迟加载)
        services.TryAddSingleton<IConnectionMultiplexer>(provider =>
        {
            var options = provider.GetRequiredService<IOptions<CacheOptions>>().Value;

            // A null return makes the container resolve IConnectionMultiplexer as null, which the
            // ICache factory below checks for.
            if (!options.IsRedis)
                return null!;

            try
            {
                // With AbortOnConnectFail off, Connect returns a disconnected multiplexer
                // instead of throwing, so an unreachable server is detected here.
                var connection = BuildRedisConnection(options);
                if (connection.IsConnected)
                    return connection;
                // The disconnected multiplexer is disposed before the throw, since no caller will
                // ever get a reference to it.
                connection.Dispose();
                // This throw is caught just below, so an unreachable server takes the same
                // fallback path as a parse error or an exception from Connect itself (when
                // AbortOnConnectFail is on).
                throw new RedisConnectionException(ConnectionFailureType.UnableToConnect, "Redis 无法连接: " + options.ConnectionString);
            }
            catch (Exception ex)
            {
                Log.Error("[Cache] Redis 连接失败: {Error}", ex.Message);

                // With fallback off, the CacheException reaches whoever first resolves
                // IConnectionMultiplexer or ICache.
                if (!options.FallbackToMemory)
                    throw new CacheException($"Redis 连接失败且未启用降级: {ex.Message}", ex);

                Log.Warning("[Cache] 降级到内存缓存");
                return null!;
            }
        });

        // 注册 ICache → 优先 Redis，降级到内存
        services.TryAddSingleton<ICache>(provider =>
        {
            var options = provider.GetRequiredService<IOptions<CacheOptions>>().Value;
            // Null when no ICacheMetrics is registered; it is passed on as is.
            var metrics = provider.GetService<Metrics.ICacheMetrics>();

            var redis = provider.GetService<IConnectionMultiplexer>();

                        // Both conditions must hold: a multiplexer that other code registered
                        // earlier is ignored when the options do not select Redis.
                        if (options.IsRedis && redis != null)
            {
                var distributedLock = provider.GetService<Locking.IDistributedLock>();
                Log.Information("[Cache] Redis 缓存已初始化");
                return new RedisCache(redis, options, distributedLock, metrics);
            }

            Log.Information("[Cache] 内存缓存已初始化, 最大条目: {MaxItems}", options.LocalCacheMaxItems);
            // When a Microsoft.Extensions.Caching.Memory cache has a SizeLimit, every entry set
            // into it must carry a Size, and the limit is the sum of those sizes. It counts items
            // only if each entry gets Size 1.
            return new MemoryCache(
                new Microsoft.Extensions.Caching.Memory.MemoryCacheOptions
                {
                    SizeLimit = options.LocalCacheMaxItems
                },
                options,
                metrics);
        });

        return services;
    }

    /// <summary>
    /// 构建 Redis 连接
    /// </summary>
    private static IConnectionMultiplexer BuildRedisConnection(CacheOptions options)
    {
        // The values set below overwrite any matching settings parsed from the connection string.
        var config = ConfigurationOptions.Parse(options.ConnectionString!);
        config.ConnectTimeout = options.ConnectTimeout;
        config.SyncTimeout = options.SyncTimeout;
        config.AbortOnConnectFail = options.AbortOnConnectFail;
        config.KeepAlive = options.KeepAliveSeconds;
        // Reconnect attempts are spaced by an exponentially growing delay, starting from
        // ReconnectRetryDelayMs milliseconds.
        config.ReconnectRetryPolicy = new ExponentialRetry(options.ReconnectRetryDelayMs);
        config.ConnectRetry = options.ReconnectRetryCount;
        config.AllowAdmin = options.AllowAdmin;

        // The password is set only when non-empty, so a password given inside the connection
        // string survives an empty RedisPassword.
        if (!string.IsNullOrEmpty(options.RedisPassword))
        {
            config.Password = options.RedisPassword;
        }

        if (!string.IsNullOrEmpty(options.ClientName))
        {
            config.ClientName = options.ClientName;
        }

        var connection = ConnectionMultiplexer.Connect(config);

        // includePassword: false keeps the password out of the log; RedisDatabase is only logged
        // here and is not part of the connection config.
        Log.Information("[Cache] Redis 连接已建立: {ConnectionString}, 数据库: {Database}",
            config.ToString(includePassword: false), options.RedisDatabase);

        return connection;
    }

    /// <summary>
    /// 注册内存缓存（明确指定）
    /// </summary>
    public static IServiceCollection AddSyleZoMemoryCache(
        this IServiceCollection services,
        Action<CacheOptions>? configure = null)
    {
        services.AddConfigurableOptions<CacheOptions>();

        if (configure != null)
        {
            services.Configure(configure);
        }

        // 注册 .NET 内存缓存
        services.AddMemoryCache();

        // 注册 ICache → 直接使用内存缓存
        services.TryAddSingleton<ICache>(provider =>
        {
            // This factory does not use the IMemoryCache added by AddMemoryCache; it builds the
            // cache from fresh MemoryCacheOptions, so the two do not share entries.
            var options = provider.GetRequiredService<IOptions<CacheOptions>>().Value;
            var metrics = provider.GetService<Metrics.ICacheMetrics>();

            Log.Information("[Cache] 内存缓存已初始化, 最大条目: {MaxItems}", options.LocalCacheMaxItems);
            // Same SizeLimit rule as in AddSyleZoCache applies to this registration.
            return new MemoryCache(
                new Microsoft.Extensions.Caching.Memory.MemoryCacheOptions
                {
                    SizeLimit = options.LocalCacheMaxItems
                },
                options,
                metrics);
        });

        return services;
    }

    /// <summary>
    /// 注册 Redis 缓存（明确指定，不可降级）
    /// </summary>
    public static IServiceCollection AddSyleZoRedisCache(
        this IServiceCollection services,
        Action<CacheOptions>? configure = null)
    {
        services.AddConfigurableOptions<CacheOptions>();

        if (configure != null)
        {
            services.Configure(configure);
        }

        // 注册 Redis 连接器
        services.TryAddSingleton<IConnectionMultiplexer>(provider =>
        {
            var options = provider.GetRequiredService<IOptions<CacheOptions>>().Value;

            // Unlike AddSyleZoCache there is no fallback here; a non-Redis configuration fails
            // when the multiplexer is first resolved.
            if (!options.IsRedis)
                throw new CacheException("AddSyleZoRedisCache 需要配置 Type=Redis 和 ConnectionString");

            // There is no IsConnected check here, so with AbortOnConnectFail off a disconnected
            // multiplexer is handed to RedisCache.
            return BuildRedisConnection(options);
        });

        // 注册 RedisCache
        services.TryAddSingleton<RedisCache>(provider =>
        {
            // All five interface registrations below resolve this one RedisCache singleton, so
            // they share its connection.
            var options = provider.GetRequiredService<IOptions<CacheOptions>>().Value;
            var connection = provider.GetRequiredService<IConnectionMultiplexer>();
            var distributedLock = provider.GetService<Locking.IDistributedLock>();
            var metrics = provider.GetService<Metrics.ICacheMetrics>();

            Log.Information("[Cache] Redis 缓存已初始化");
            return new RedisCache(connection, options, distributedLock, metrics);
        });

        // 注册 ICache
        services.TryAddSingleton<ICache>(provider =>
            provider.GetRequiredService<RedisCache>());

        // 注册 IAdvancedCache (增强功能：Stream、Publish、Eval 等)
        services.TryAddSingleton<IAdvancedCache>(provider =>
            provider.GetRequiredService<RedisCache>());

        // 注册 ICacheHash (Hash 操作)
        services.TryAddSingleton<ICacheHash>(provider =>
            provider.GetRequiredService<RedisCache>());

        // 注册 ICacheCounter (计数器操作)
        services.TryAddSingleton<ICacheCounter>(provider =>
            provider.GetRequiredService<RedisCache>());

        // 注册 ICacheBatch (批量操作)
        services.TryAddSingleton<ICacheBatch>(provider =>
            provider.GetRequiredService<RedisCache>());

        // 注册缓存指标
        services.TryAddSingleton<Metrics.ICacheMetrics, Metrics.CacheMetrics>();

        return services;
    }

    /// <summary>
    /// 注册多级缓存（L1 内存 + L2 Redis）
    /// </summary>
    public static IServiceCollection AddSyleZoHybridCache(
        this IServiceCollection services,
        Action<CacheOptions>? configureCache = null,
        Action<HybridCacheOptions>? configureHybrid = null)
    {
        // 先注册缓存
        services.AddSyleZoCache(configureCache);

        // Hybrid options are registered after AddSyleZoCache so the L2 ICache registration
        // already exists when it is captured below.
        services.AddConfigurableOptions<HybridCacheOptions>();

        if (configureHybrid != null)
        {
            services.Configure(configureHybrid);
        }

        // 注册缓存指标
        services.TryAddSingleton<Metrics.ICacheMetrics, Metrics.CacheMetrics>();

        // The plain ICache descriptor is captured now, before ICache is replaced with HybridCache
        // below. Rebuilding L2 from this descriptor's instance, factory or type avoids resolving
        // ICache, which would return the HybridCache itself. If an ICache was registered before
        // AddSyleZoCache ran, that earlier one is the one captured.
        var innerCacheDescriptor = services.FirstOrDefault(d => d.ServiceType == typeof(ICache) && !d.IsKeyedService);

        // 内部注入 L2: 使用命名服务门面
        services.TryAddSingleton<IDistributedCacheInner>(provider =>
            new DistributedCacheInner((ICache)(innerCacheDescriptor?.ImplementationInstance
                ?? innerCacheDescriptor?.ImplementationFactory?.Invoke(provider)
                ?? (innerCacheDescriptor?.ImplementationType != null
                    ? ActivatorUtilities.CreateInstance(provider, innerCacheDescriptor.ImplementationType)
                    : provider.GetRequiredService<ICache>()))));

        // 替换 ICache 为 HybridCache
        services.TryAddSingleton<HybridCache>(provider =>
        {
            var cache = provider.GetRequiredService<IDistributedCacheInner>().Cache;
            // May be null; the 60 in the log line below is only a display default, and HybridCache
            // receives the null.
            var hybridOptions = provider.GetService<IOptions<HybridCacheOptions>>()?.Value;
            // Null unless an ICacheEventPublisher is registered (for example by AddCacheEvents)
            // before the provider is built; without one, the log reports event sync as off.
            var eventPublisher = provider.GetService<Events.ICacheEventPublisher>();

            Log.Information("[Cache] 多级缓存已初始化, L1 TTL: {Ttl}s, 事件同步: {Enabled}",
                hybridOptions?.LocalExpirationSeconds ?? 60,
                eventPublisher != null ? "是" : "否");

            return new HybridCache(cache, hybridOptions, eventPublisher);
        });

        // 替换默认 ICache 注册
        services.Replace(ServiceDescriptor.Singleton<ICache>(
            provider => provider.GetRequiredService<HybridCache>()));

        return services;
    }

    /// <summary>
    /// 注册缓存事件发布器
    /// </summary>
    public static IServiceCollection AddCacheEvents(
        this IServiceCollection services,
        IConnectionMultiplexer? connection = null)
    {
        // Only the connection passed in is used; a multiplexer registered in the container is not
        // looked up. Calling this without an argument therefore registers the null publisher even
        // when Redis is in use.
        if (connection != null)
        {
            services.TryAddSingleton<Events.ICacheEventPublisher>(
                new Events.RedisCacheEventPublisher(connection, "sylezo"));
            Log.Information("[CacheEvents] Redis 事件发布已注册");
        }
        else
        {
            // The null publisher ignores every publish and subscribe call, so subscribed handlers
            // are never invoked.
            services.TryAddSingleton<Events.ICacheEventPublisher, Events.NullCacheEventPublisher>();
            Log.Debug("[CacheEvents] 空事件发布已注册（无 Redis）");
        }

        return services;
    }

    /// <summary>
    /// 注册本地缓存失效后台服务（订阅 Redis 失效事件）
    /// </summary>
    public static IServiceCollection AddLocalCacheInvalidation(
        this IServiceCollection services)
    {
        // The service's constructor needs an ICacheEventPublisher, so AddCacheEvents (or another
        // registration) must also be made, or the host fails to activate it.
        services.AddHostedService<LocalCacheInvalidationService>();
        return services;
    }

    /// <summary>
    /// Holds the captured L2 cache under a private type, so it can be resolved without being
    /// registered as ICache.
    /// </summary>
    private sealed class DistributedCacheInner : IDistributedCacheInner
    {
        public DistributedCacheInner(ICache cache) => Cache = cache;
        public ICache Cache { get; }
    }

    /// <summary>
    /// 内部接口：持有多级缓存所用的 L2 缓存实例
    /// </summary>
    private interface IDistributedCacheInner
    {
        ICache Cache { get; }
    }
}

/// <summary>
/// 本地缓存失效后台服务
/// 订阅 Redis 失效事件，清除本地 L1 缓存
/// </summary>
internal class LocalCacheInvalidationService : Microsoft.Extensions.Hosting.IHostedService
{
    private readonly Events.ICacheEventPublisher _eventPublisher;
    private readonly HybridCache? _hybridCache;
    private readonly MemoryCache? _memoryCache;

    public LocalCacheInvalidationService(
        Events.ICacheEventPublisher eventPublisher,
        ICache? cache = null)
    {
        // The local caches are found behind the registered ICache; a Redis cache has none
        _eventPublisher = eventPublisher;
        // ICache is optional here; with no registration both fields stay null and received events
        // change nothing.
        _hybridCache = cache as HybridCache;
        _memoryCache = cache as MemoryCache;
    }

    public async Task StartAsync(CancellationToken cancellationToken)
    {
        // StartAsync awaits the subscription, so host startup waits until the subscribe call
        // completes.
        await _eventPublisher.SubscribeInvalidationAsync(async args =>
        {
            // 清除 HybridCache 的 L1（只删本地，不再删 L2 或重新发布）
            _hybridCache?.RemoveLocal(args.Key);
            // For a memory-only ICache, the entry is removed through its normal RemoveAsync.
            if (_memoryCache != null)
            {
                await _memoryCache.RemoveAsync(args.Key);
            }
        }, cancellationToken);
    }

    /// <summary>
    /// Nothing is unsubscribed on stop.
    /// </summary>
    public Task StopAsync(CancellationToken cancellationToken)
    {
        return Task.CompletedTask;
    }
}
