/*
 * Registers IDistributedLock as a Redis-backed singleton built from IConnectionMultiplexer and
 * DistributedLockOptions. Registration itself succeeds without Redis. The factory runs on first
 * resolve, and only then does it log a warning and throw if no multiplexer is registered.
 */
using System;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Microsoft.Extensions.Options;
using StackExchange.Redis;
using SyleZo.Core.Logging;

namespace SyleZo.Core.Locking;

public static class LockingExtensions
{
    public static IServiceCollection AddSyleZoDistributedLock(this IServiceCollection services,
        Action<DistributedLockOptions>? configure = null)
    {
        if (configure != null)
            services.Configure(configure);

        // TryAdd keeps any IDistributedLock already registered, so calling this twice keeps the
        // first registration; configure is applied each time it is given.
        services.TryAddSingleton<IDistributedLock>(sp =>
        {
            var connectionMultiplexer = sp.GetService<IConnectionMultiplexer>();
            if (connectionMultiplexer == null)
            {
                Log.Warning("[Locking] IConnectionMultiplexer 不可用（非 Redis 模式或降级），IDistributedLock 无法初始化。请确认已调用 AddSyleZoRedisCache 或在 Cache 配置中启用 Redis。");
                throw new InvalidOperationException(
                    "IConnectionMultiplexer 不可用：当前未配置 Redis 或已降级到内存缓存。分布式锁依赖 Redis，请在 appsettings 中配置 Cache:Type=Redis 并提供 ConnectionString。");
            }

            var options = sp.GetRequiredService<IOptions<DistributedLockOptions>>().Value;
            return new RedisDistributedLock(connectionMultiplexer, options);
        });

        return services;
    }
}
