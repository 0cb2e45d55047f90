namespace SyleZo.Core.Constants;

/// <summary>
/// 缓存键常量定义
/// </summary>
public static class CacheKeyConstants
{
    /// <summary>
    /// 缓存前缀
    /// </summary>
    public const string Prefix = "sylezo:";

    /// <summary>
    /// 用户缓存
    /// </summary>
    public const string User = Prefix + "user:";

    /// <summary>
    /// Token 缓存
    /// </summary>
    public const string Token = Prefix + "token:";

    /// <summary>
    /// 黑名单缓存
    /// </summary>
    public const string Blacklist = Prefix + "blacklist:";

    /// <summary>
    /// 验证码缓存
    /// </summary>
    public const string Verification = Prefix + "verify:";

    /// <summary>
    /// 频率限制缓存
    /// </summary>
    public const string RateLimit = Prefix + "ratelimit:";

    /// <summary>
    /// 锁缓存
    /// </summary>
    public const string Lock = Prefix + "lock:";

    /// <summary>
    /// 配置缓存
    /// </summary>
    public const string Config = Prefix + "config:";

    /// <summary>
    /// 业务数据缓存
    /// </summary>
    public const string Cache = Prefix + "cache:";

    /// <summary>
    /// 幂等性缓存
    /// </summary>
    public const string Idempotent = Prefix + "idempotent:";
}
