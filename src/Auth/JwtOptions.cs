using SyleZo.Core.Configuration;

namespace SyleZo.Core.Auth;

/// <summary>
/// 用户 JWT 配置选项
/// </summary>
/// <remarks>
/// 与 <see cref="AppTokenOptions"/> 独立（配置节 "Jwt"），用户 Token 与应用 Token 可使用不同的密钥、颁发者和有效期
/// </remarks>
public class JwtOptions : IConfigurableOptions<JwtOptions>
{
    /// <summary>
    /// 配置节名称
    /// </summary>
    public const string SectionName = "Jwt";

    /// <summary>
    /// 签名算法
    /// </summary>
    public JwtSigningAlgorithm SigningAlgorithm { get; set; } = JwtSigningAlgorithm.HmacSha256;

    /// <summary>
    /// 签名密钥（HMAC 算法使用，至少 32 字节）
    /// </summary>
    public string SecretKey { get; set; } = string.Empty;

    /// <summary>
    /// RSA 私钥（RS256/RS384/RS512 使用）
    /// </summary>
    public string RsaPrivateKey { get; set; } = string.Empty;

    /// <summary>
    /// RSA 公钥（RS256/RS384/RS512 使用）
    /// </summary>
    public string RsaPublicKey { get; set; } = string.Empty;

    /// <summary>
    /// ECDSA 私钥（ES256/ES384/ES512 使用）
    /// </summary>
    public string EcdsaPrivateKey { get; set; } = string.Empty;

    /// <summary>
    /// ECDSA 公钥（ES256/ES384/ES512 使用）
    /// </summary>
    public string EcdsaPublicKey { get; set; } = string.Empty;

    /// <summary>
    /// 颁发者
    /// </summary>
    public string Issuer { get; set; } = "SyleZo.Platform";

    /// <summary>
    /// 受众
    /// </summary>
    public string Audience { get; set; } = "SyleZo.Platform";

    /// <summary>
    /// 访问 Token 有效期（秒）
    /// </summary>
    public int AccessTokenLifetimeSeconds { get; set; } = 7200; // 2 hours

    /// <summary>
    /// 刷新 Token 有效期（秒）
    /// </summary>
    public int RefreshTokenLifetimeSeconds { get; set; } = 604800; // 7 days

    /// <summary>
    /// 时钟偏移容差（秒）
    /// </summary>
    public int ClockSkewSeconds { get; set; } = 300;

    /// <summary>
    /// 是否验证发行者
    /// </summary>
    public bool ValidateIssuer { get; set; } = true;

    /// <summary>
    /// 是否验证受众
    /// </summary>
    public bool ValidateAudience { get; set; } = true;

    /// <summary>
    /// 是否验证有效期
    /// </summary>
    public bool ValidateLifetime { get; set; } = true;

    /// <summary>
    /// 是否要求强密钥（Medium 强度也视为错误）
    /// </summary>
    public bool RequireStrongKey { get; set; }

    /// <summary>
    /// 按签名算法验证密钥
    /// </summary>
    public KeyValidationResult ValidateKey() => JwtKeyValidator.ValidateForAlgorithm(this);

    /// <summary>
    /// 分析 HMAC 密钥强度
    /// </summary>
    public KeyStrengthAnalysis AnalyzeKeyStrength() => JwtKeyValidator.AnalyzeStrength(SecretKey);

    /// <inheritdoc />
    Type IConfigurableOptions<JwtOptions>.ValidatorType => typeof(JwtOptionsValidator);
}
