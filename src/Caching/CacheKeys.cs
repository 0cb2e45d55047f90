using System;

namespace SyleZo.Core.Caching;

/// <summary>缓存键生成器 - 统一的缓存键命名规范</summary>
/// <remarks>
/// 命名规范:
/// - 格式：{module}:{entity}:{id}
/// - 示例：user:123456, stock:000001, config:system.name
///
/// 此类为向后兼容保留，推荐使用 CacheKeyBuilder
/// </remarks>
public static class CacheKeys
{
    /// <summary>默认缓存键前缀</summary>
    public const string DefaultPrefix = "sylezo";

    /// <summary>构建带模块名的缓存键</summary>
    public static string Build(params string[] parts) => string.Join(":", parts);

    /// <summary>构建带全局前缀的缓存键</summary>
    public static string BuildWithPrefix(string prefix, params string[] parts) => prefix + ":" + string.Join(":", parts);

    /// <summary>用户信息缓存键</summary>
    public static string User(string userId) => $"user:{userId}";

    // ==================== 用户相关 ====================

    /// <summary>用户缓存键 - 格式化用户 ID</summary>
    public static string UserInfo(Guid userId) => $"user:{userId}:info";

    /// <summary>用户权限缓存键</summary>
    public static string UserPermissions(string userId) => $"user:permissions:{userId}";

    /// <summary>用户角色缓存键</summary>
    public static string UserRoles(string userId) => $"user:roles:{userId}";

    /// <summary>用户Token版本号缓存键 - 用于强制失效所有Token</summary>
    public static string UserTokenVersion(string userId) => $"user:token_version:{userId}";

    /// <summary>登录失败次数缓存键</summary>
    public static string LoginFailedAttempts(string username) => $"login:failed:{username}";

    // ==================== 验证码相关 ====================

    /// <summary>验证码缓存键</summary>
    public static string Captcha(string key) => $"captcha:{key}";

    /// <summary>验证码尝试次数缓存键 - 用于防止暴力破解</summary>
    public static string CaptchaAttempts(string captchaId) => $"captcha:attempts:{captchaId}";

    /// <summary>验证码指标统计缓存键</summary>
    public static string CaptchaMetrics(string metricName) => $"captcha:metrics:{metricName}";

    /// <summary>账号锁定缓存键</summary>
    public static string AccountLocked(string account) => $"auth:locked:{account}";

    // ==================== 系统相关 ====================

    /// <summary>系统配置缓存键</summary>
    public static string Config(string key) => $"config:{key}";

    /// <summary>字典缓存键</summary>
    public static string Dict(string type) => $"dict:{type}";

    /// <summary>限流缓存键</summary>
    public static string RateLimit(string key) => $"ratelimit:{key}";

    /// <summary>分布式锁键</summary>
    public static string Lock(string key) => $"lock:{key}";

    /// <summary>幂等键</summary>
    public static string Idempotency(string key) => $"idempotency:{key}";

    // ==================== 限流统计相关 ====================

    /// <summary>限流统计缓存键 - 用于存储当前分钟的限流拒绝计数</summary>
    /// <param name="bucket">分桶键（endpoint、IP+endpoint 等）</param>
    /// <param name="policy">策略名称</param>
    /// <returns>缓存键</returns>
    public static string RateLimitStats(string bucket, string policy) => $"rl:stats:{bucket}:{policy}";

    /// <summary>限流统计缓存键 - 包含 IP 信息</summary>
    /// <param name="bucket">分桶键</param>
    /// <param name="policy">策略名称</param>
    /// <param name="ip">TLD 遮罩 IP</param>
    /// <returns>缓存键</returns>
    public static string RateLimitStatsIp(string bucket, string policy, string ip) => $"rl:stats:{bucket}:{policy}:ip:{ip}";

    /// <summary>限流统计缓存键 - 用于扫描当前窗口的分桶</summary>
    /// <param name="bucket">分桶键</param>
    /// <returns>缓存键模式</returns>
    public static string RateLimitStatsPattern(string bucket) => $"rl:stats:{bucket}:*";

    // ==================== 租户相关 ====================

    /// <summary>租户信息缓存键</summary>
    public static string TenantInfo(Guid tenantId) => $"tenant:{tenantId}:info";

    // ==================== 地理位置相关 ====================

    /// <summary>IP 地理位置缓存键</summary>
    public static string GeolocationIp(string ipAddress) => $"geo:ip:{ipAddress}";
}
