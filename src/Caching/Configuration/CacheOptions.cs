using SyleZo.Core.Configuration;

namespace SyleZo.Core.Caching.Configuration;
/// <summary>
/// 统一缓存配置选项
/// <para>支持配置 Redis 或 Memory 类型，以及各种缓存行为参数</para>
/// </summary>
public class CacheOptions : IConfigurableOptions<CacheOptions>
{
    /// <summary>
    /// 配置节名称
    /// </summary>
    public const string SectionName = "Cache";

    /// <summary>
    /// 缓存类型：Memory 或 Redis
    /// <para>默认为 Memory</para>
    /// </summary>
    public string Type { get; set; } = "Memory";

    /// <summary>
    /// Redis 连接字符串
    /// <para>支持格式：server:port[,options][,password=xxx]</para>
    /// <para>示例：localhost:6379 或 redis1:6379,redis2:6379,abortConnect=false</para>
    /// <para>密码通过 connectionString 中 password= 段声明，或通过下方独立的 RedisPassword 传入（优先级更高）。</para>
    /// </summary>
    public string? ConnectionString { get; set; }

    /// <summary>
    /// Redis 访问密码（独立字段）。
    /// <para>设置后将覆盖 ConnectionString 中的 password 参数，适合配合机密管理（Key Vault/环境变量）使用。</para>
    /// </summary>
    public string? RedisPassword { get; set; }

    /// <summary>
    /// Redis 数据库编号，默认 0。
    /// </summary>
    public int RedisDatabase { get; set; }

    /// <summary>
    /// 是否使用 Redis（Type 为 Redis 且已配置连接字符串）
    /// </summary>
    public bool IsRedis => Type.Equals("Redis", StringComparison.OrdinalIgnoreCase) && !string.IsNullOrWhiteSpace(ConnectionString);

    /// <summary>key 前缀，用于在同一 Redis 上隔离字典等数据</summary>
    public string KeyPrefix { get; set; } = "sylezo";

    /// <summary>
    /// 默认缓存过期时间（单位：秒）
    /// <para>默认 3600 秒（1 小时）</para>
    /// </summary>
    public int DefaultExpirationSeconds { get; set; } = 3600;

    /// <summary>
    /// 空值缓存过期时间（单位：秒）
    /// <para>用于防止缓存穿透，默认 30 秒</para>
    /// </summary>
    public int NullValueTTLSeconds { get; set; } = 30;

    /// <summary>
    /// 是否启用并发保护
    /// <para>默认为 true</para>
    /// </summary>
    public bool EnableConcurrencyProtection { get; set; } = true;

    /// <summary>
    /// 分布式锁等待超时时间（单位：秒）
    /// <para>默认 30 秒</para>
    /// </summary>
    public int LockWaitTimeoutSeconds { get; set; } = 30;

    /// <summary>
    /// 分布式锁过期时间（单位：秒）
    /// <para>默认 10 秒</para>
    /// </summary>
    public int LockExpirySeconds { get; set; } = 10;

    /// <summary>
    /// 是否启用 Redis 不可用时自动降级到内存缓存
    /// <para>默认为 true</para>
    /// </summary>
    public bool FallbackToMemory { get; set; } = true;

    /// <summary>
    /// 本地缓存最大条目数
    /// <para>默认 10000</para>
    /// </summary>
    public int LocalCacheMaxItems { get; set; } = 10000;

    /// <summary>
    /// Redis 连接超时时间（单位：毫秒）
    /// <para>默认 5000ms</para>
    /// </summary>
    public int ConnectTimeout { get; set; } = 5000;

    /// <summary>
    /// Redis 同步操作超时时间（单位：毫秒）
    /// <para>默认 3000ms</para>
    /// </summary>
    public int SyncTimeout { get; set; } = 3000;

    /// <summary>
    /// 缓存过期时间浮动百分比（用于防止缓存同时过期）
    /// <para>例如：30 表示 ±30% 的随机浮动</para>
    /// <para>默认 10%</para>
    /// </summary>
    public int ExpirationJitterPercent { get; set; } = 10;

    /// <summary>
    /// 批量删除时的每批次大小
    /// <para>防止一次性操作过多 key 导致 Redis 内存占用过高</para>
    /// <para>默认 1000</para>
    /// </summary>
    public int PatternDeleteBatchSize { get; set; } = 1000;

    /// <summary>
    /// 是否启用健康检查
    /// <para>自动检测 Redis 连接状态，异常时触发重连或降级</para>
    /// <para>默认为 true</para>
    /// </summary>
    public bool EnableHealthCheck { get; set; } = true;

    /// <summary>
    /// 健康检查间隔（单位：秒）
    /// <para>默认 30 秒</para>
    /// </summary>
    public int HealthCheckIntervalSeconds { get; set; } = 30;

    /// <summary>
    /// 健康检查超时时间（单位：毫秒）
    /// <para>默认 1000ms</para>
    /// </summary>
    public int HealthCheckTimeoutMs { get; set; } = 1000;

    /// <summary>
    /// 重连重试次数
    /// <para>默认 3 次</para>
    /// </summary>
    public int ReconnectRetryCount { get; set; } = 3;

    /// <summary>
    /// 重连重试间隔（单位：毫秒）
    /// <para>默认 1000ms</para>
    /// </summary>
    public int ReconnectRetryDelayMs { get; set; } = 1000;

    /// <summary>
    /// 连接保活间隔（单位：秒）
    /// <para>达到 0 表示禁用保活</para>
    /// <para>默认 60 秒</para>
    /// </summary>
    public int KeepAliveSeconds { get; set; } = 60;

    /// <summary>
    /// 是否在连接失败时中止应用启动。
    /// <para>true：Redis 不可用则启动失败；false（推荐）：后台重试，避免首个连接失败导致整个 Worker 起不来。</para>
    /// </summary>
    public bool AbortOnConnectFail { get; set; }

    /// <summary>
    /// 是否允许执行 Redis 管理员命令（如 KEYS/SCAN 模式删除）。
    /// </summary>
    public bool AllowAdmin { get; set; }

    /// <summary>
    /// 客户端名称（便于在 CLIENT LIST 中定位本进程）。
    /// </summary>
    public string? ClientName { get; set; }

    /// <summary>
    /// 配置验证器类型
    /// </summary>
    System.Type IConfigurableOptions<CacheOptions>.ValidatorType => typeof(CacheOptionsValidator);

    /// <summary>
    /// 获取默认缓存过期时间（TimeSpan）
    /// </summary>
    public TimeSpan? GetDefaultExpiration()
    {
        // Zero means no default expiration; the validator rejects negatives, so only positive
        // values produce a TimeSpan.
        return DefaultExpirationSeconds > 0
            ? TimeSpan.FromSeconds(DefaultExpirationSeconds)
            : null;
    }

    /// <summary>
    /// 应用过期时间浮动（防止缓存同时过期）
    /// </summary>
    /// <param name="expiration">原始过期时间</param>
    /// <returns>应用浮动后的过期时间</returns>
    public TimeSpan? ApplyJitter(TimeSpan? expiration)
    {
        // Null (no expiry) and zero are returned unchanged; jitter only applies to a real
        // duration.
        if (expiration is null || expiration == TimeSpan.Zero)
            return expiration;

        if (ExpirationJitterPercent <= 0)
            return expiration;

        // Capped at 50 even if configured higher, so the result never drops below half of the
        // original before the 1-second floor.
        var jitterPercent = Math.Min(ExpirationJitterPercent, 50); // 最大 ±50%
        var maxJitter = expiration.Value.TotalMilliseconds * jitterPercent / 100.0;
        // Uniform in [-maxJitter, +maxJitter]. Example: 3600 s at 10% gives maxJitter 360 000 ms,
        // so the result falls between 3240 s and 3960 s.
        var actualJitter = (Random.Shared.NextDouble() * 2 - 1) * maxJitter;

        var newExpiration = expiration.Value.Add(TimeSpan.FromMilliseconds(actualJitter));
        // Short durations can shrink below a second after jitter; one second is the floor.
        return newExpiration.TotalSeconds < 1 ? TimeSpan.FromSeconds(1) : newExpiration;
    }
}
