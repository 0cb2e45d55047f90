using SyleZo.Core.Configuration;

namespace SyleZo.Core.Auth;

/// <summary>
/// Token 自动续期中间件配置
/// </summary>
public class TokenAutoRefreshOptions : IConfigurableOptions, IConfigurableOptions<TokenAutoRefreshOptions>
{
    /// <summary>
    /// Configuration section name that these options bind from.
    /// </summary>
    public const string SectionName = "TokenAutoRefresh";

    Type IConfigurableOptions<TokenAutoRefreshOptions>.ValidatorType => typeof(TokenAutoRefreshOptionsValidator);

    /// <summary>
    /// 是否启用自动续期
    /// </summary>
    public bool Enabled { get; set; }

    /// <summary>
    /// 续期阈值（秒）- 当 Token 剩余时间小于此值时触发续期
    /// </summary>
    public int RefreshThresholdSeconds { get; set; } = 300;

    /// <summary>
    /// 是否同时续期 Refresh Token
    /// </summary>
    public bool RotateRefreshToken { get; set; }

    /// <summary>
    /// 跳过续期的路径列表（支持前缀匹配）
    /// </summary>
    public List<string> SkipPaths { get; set; } = new();
}
