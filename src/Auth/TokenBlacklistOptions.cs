using SyleZo.Core.Configuration;

namespace SyleZo.Core.Auth;

/// <summary>
/// Token 黑名单中间件配置
/// </summary>
public class TokenBlacklistOptions : IConfigurableOptions, IConfigurableOptions<TokenBlacklistOptions>
{
    /// <summary>
    /// Configuration section name that these options bind from.
    /// </summary>
    public const string SectionName = "TokenBlacklist";

    Type IConfigurableOptions<TokenBlacklistOptions>.ValidatorType => typeof(TokenBlacklistOptionsValidator);

    /// <summary>
    /// 是否启用黑名单检查
    /// </summary>
    public bool Enabled { get; set; }

    /// <summary>
    /// 是否启用用户 Token 版本控制
    /// </summary>
    public bool EnableUserTokenVersion { get; set; }

    /// <summary>
    /// 缓存服务异常时是否拒绝请求
    /// true: 拒绝（安全优先）
    /// false: 放行（可用性优先）
    /// </summary>
    public bool FailOnCacheException { get; set; }

    /// <summary>
    /// 跳过黑名单检查的路径列表（支持前缀匹配）
    /// </summary>
    public List<string> SkipPaths { get; set; } = new();
}
