/*
 * Holds the rate-limiting settings bound from the "RateLimiting" section. Every property has an
 * initializer, so an empty section still yields usable values. In the shown extension code, the
 * partition selector reads Enabled, the five policies and the three whitelists, and the rejection
 * handler reads StatusCode, Message and LogRejections. The statistics, proxy, distributed and
 * metrics settings are not read there. Each policy default comes from its own factory call, so no
 * two properties share a RateLimitPolicy instance.
 */
using SyleZo.Core.Configuration;

namespace SyleZo.Core.RateLimiting.Configuration;

/// <summary>
/// 限流配置选项。
/// </summary>
public class RateLimitingOptions : IConfigurableOptions<RateLimitingOptions>
{
    /// <summary>配置节名称（appsettings.json 中的 Key）</summary>
    public const string SectionName = "RateLimiting";

    /// <summary>
    /// Implemented explicitly, so the validator type is reachable only through an
    /// IConfigurableOptions&lt;RateLimitingOptions&gt; reference and does not appear on the
    /// options' public surface.
    /// </summary>
    Type IConfigurableOptions<RateLimitingOptions>.ValidatorType => typeof(RateLimitingOptionsValidator);

    /// <summary>
    /// Property initializers run before this empty body, so every new instance starts from the
    /// defaults declared below.
    /// </summary>
    public RateLimitingOptions()
    {
    }

    /// <summary>是否启用限流</summary>
    public bool Enabled { get; set; } = true;

    /// <summary>全局限流策略</summary>
    public RateLimitPolicy GlobalPolicy { get; set; } = RateLimitPolicy.Global();

    /// <summary>IP 限流策略</summary>
    public RateLimitPolicy IpPolicy { get; set; } = RateLimitPolicy.ByIp();

    /// <summary>用户限流策略</summary>
    public RateLimitPolicy UserPolicy { get; set; } = RateLimitPolicy.ByUser();

    /// <summary>严格限流策略</summary>
    public RateLimitPolicy StrictPolicy { get; set; } = RateLimitPolicy.Strict();

    /// <summary>宽松限流策略</summary>
    public RateLimitPolicy RelaxedPolicy { get; set; } = RateLimitPolicy.Relaxed();

    /// <summary>IP 白名单（不受限流影响）</summary>
    public List<string> IpWhitelist { get; set; } = new();

    /// <summary>用户白名单（不受限流影响）</summary>
    public List<string> UserWhitelist { get; set; } = new();

    /// <summary>端点白名单（不受限流影响）</summary>
    public List<string> EndpointWhitelist { get; set; } = new() { "/health", "/swagger", "/metrics" };

    /// <summary>限流拒绝时的 HTTP 状态码（默认 429 Too Many Requests）</summary>
    public int StatusCode { get; set; } = 429;

    /// <summary>限流拒绝时的响应消息</summary>
    public string Message { get; set; } = "请求过于频繁，请稍后再试";

    /// <summary>是否记录限流拒绝事件到日志</summary>
    public bool LogRejections { get; set; } = true;

    /// <summary>统计记录保留上限</summary>
    public int MaxStatisticsRecords { get; set; } = 10000;

    /// <summary>统计分析周期（分钟）</summary>
    public int StatisticsPeriodMinutes { get; set; } = 60;

    /// <summary>是否信任 Forwarded Headers</summary>
    public bool TrustForwardedHeaders { get; set; }

    /// <summary>受信任的代理 IP 列表（支持 CIDR 格式）</summary>
    public List<string> TrustedProxies { get; set; } = new();

    /// <summary>是否要求代理来源才信任 Forwarded Headers</summary>
    public bool RequireTrustedProxyForForwarded { get; set; } = true;

    /// <summary>分布式限流：当 Redis 不可用时的降级策略（默认 Reject）</summary>
    public DistributedRateLimitFallback DistributedFallback { get; set; } = DistributedRateLimitFallback.Reject;

    /// <summary>是否启用分布式限流指标采集（默认 true）</summary>
    public bool EnableDistributedMetrics { get; set; } = true;

    /// <summary>
    /// 是否启用统计信息收集。
    /// </summary>
    public bool EnableStatistics { get; set; }
}
