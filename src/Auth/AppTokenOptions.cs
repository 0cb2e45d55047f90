using System.Security.Cryptography;
using System.Text;
using SyleZo.Core.Configuration;

namespace SyleZo.Core.Auth;

/// <summary>
/// 应用 Token 配置验证器
/// </summary>
public class AppTokenOptionsValidator : OptionsValidator<AppTokenOptions>
{
    /// <inheritdoc />
    protected override void ValidateCore(AppTokenOptions options, List<string> errors)
    {
        // 验证密钥（根据签名算法）
        var keyResult = options.ValidateKey();

        // Key problems are added before the lifetime checks so all configuration errors are
        // reported together.
        if (!keyResult.IsValid)
        {
            errors.Add(keyResult.ErrorMessage!);
        }

        // 验证 Token 有效期
        if (options.TokenLifetimeSeconds <= 0)
        {
            // Zero is rejected because a token would expire as soon as it is issued.
            errors.Add($"TokenLifetimeSeconds 必须大于 0，当前: {options.TokenLifetimeSeconds}");
        }

        // 验证时钟偏移
        if (options.ClockSkewSeconds < 0)
        {
            // Zero is allowed and means expiry is enforced exactly; for example 300 lets a token
            // be accepted up to five minutes past its expiry time.
            errors.Add($"ClockSkewSeconds 不能为负数，当前: {options.ClockSkewSeconds}");
        }
    }
}

/// <summary>
/// 应用 Token 配置选项
/// </summary>
/// <remarks>
/// 用于内部 API 间服务调用认证（与用户 JWT 独立）：
/// <list type="bullet">
/// <item><description>支持 RSA/ECDSA/HMAC 多种签名算法，推荐 RSA-SHA256</description></item>
/// <item><description>签名时使用私钥，验证时使用公钥</description></item>
/// <item><description>使用 x-app-token Header，格式：`x-app-token: {token}`</description></item>
/// </list>
/// </remarks>
public class AppTokenOptions : global::SyleZo.Core.Configuration.IConfigurableOptions<AppTokenOptions>
{
    /// <summary>
    /// 配置节名称
    /// </summary>
    public const string SectionName = "AppToken";

    /// <summary>
    /// 签名算法
    /// </summary>
    /// <remarks>
    /// <para>推荐 RS256（RSA-SHA256），安全性高且公钥可公开验证</para>
    /// <para>HMAC-SHA256 适用于单体应用，RSA/ECDSA 适用于微服务场景（业务方持有私钥，服务端只需公钥验证）</para>
    /// </remarks>
    public JwtSigningAlgorithm SigningAlgorithm { get; set; } = JwtSigningAlgorithm.RS256;

    /// <summary>
    /// 签名密钥（HMAC 算法使用）
    /// </summary>
    /// <remarks>
    /// 长度至少 32 字节（256 位），建议使用随机生成的强密钥
    /// </remarks>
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
    /// <remarks>
    /// 默认用于验证的 Issuer，防止其他系统的 Token 被接受
    /// </remarks>
    public string Issuer { get; set; } = "SyleZo.Platform.App";

    /// <summary>
    /// 受众
    /// </summary>
    /// <remarks>
    /// 默认用于验证的 Audience，表示接受该 Token 的服务
    /// </remarks>
    public string Audience { get; set; } = "SyleZo.Platform.App";

    /// <summary>
    /// Token 有效期（秒）
    /// </summary>
    public int TokenLifetimeSeconds { get; set; } = 86400; // 默认 24 小时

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
    /// 时钟偏移容差（秒）
    /// </summary>
    public int ClockSkewSeconds { get; set; } = 300; // 5 分钟

    /// <summary>
    /// 验证密钥是否符合要求
    /// </summary>
    public KeyValidationResult ValidateKey()
    {
        // Each algorithm family checks only its own key fields; keys for other families are
        // ignored and may stay empty.
        return SigningAlgorithm switch
        {
            JwtSigningAlgorithm.HmacSha256 => ValidateHmacKey(),
            JwtSigningAlgorithm.RS256 or JwtSigningAlgorithm.RS384 or JwtSigningAlgorithm.RS512 => ValidateRsaKeys(),
            JwtSigningAlgorithm.ES256 or JwtSigningAlgorithm.ES384 or JwtSigningAlgorithm.ES512 => ValidateEcdsaKeys(),
            _ => KeyValidationResult.Failure($"不支持的签名算法: {SigningAlgorithm}", KeyStrength.Weak)
        };
    }

    /// <inheritdoc />
    Type global::SyleZo.Core.Configuration.IConfigurableOptions<AppTokenOptions>.ValidatorType => typeof(AppTokenOptionsValidator);

    /// <summary>
    /// 验证 HMAC 密钥
    /// </summary>
    private KeyValidationResult ValidateHmacKey()
    {
        if (string.IsNullOrWhiteSpace(SecretKey))
        {
            return KeyValidationResult.Failure("SecretKey 不能为空", KeyStrength.Weak);
        }

        // Length is counted in UTF-8 bytes, not characters: 32 ASCII characters pass, while 11
        // three-byte characters give only 33 bytes.
        var secretKeyBytes = Encoding.UTF8.GetBytes(SecretKey);

        if (secretKeyBytes.Length < 32)
        {
            return KeyValidationResult.Failure(
                $"SecretKey 长度至少 32 字节，当前: {secretKeyBytes.Length} 字节",
                KeyStrength.Weak);
        }

        return KeyValidationResult.Success(KeyStrength.Medium);
    }

    /// <summary>
    /// 验证 RSA 密钥
    /// </summary>
    private KeyValidationResult ValidateRsaKeys()
    {
        if (string.IsNullOrWhiteSpace(RsaPrivateKey))
        {
            return KeyValidationResult.Failure("RSA 私钥不能为空 (RsaPrivateKey)", KeyStrength.Weak);
        }

        // Both keys must be present even on a service that only verifies, because validation
        // requires each one.
        if (string.IsNullOrWhiteSpace(RsaPublicKey))
        {
            return KeyValidationResult.Failure("RSA 公钥不能为空 (RsaPublicKey)", KeyStrength.Weak);
        }

        try
        {
            using var rsa = RSA.Create();
            // Only the private key is parsed and sized; the public key is checked for presence but
            // not format or match with the private key.
            rsa.ImportFromPem(RsaPrivateKey.AsSpan());

            // For example a 1024-bit key fails here, while 2048, 3072 and 4096 succeed.
            if (rsa.KeySize < 2048)
            {
                return KeyValidationResult.Failure(
                    $"RSA 密钥大小 {rsa.KeySize} 位低于最小要求 2048 位",
                    KeyStrength.Medium);
            }

            return KeyValidationResult.Success(KeyStrength.Strong);
        }
        catch (Exception ex) when (ex is CryptographicException or ArgumentException)
        {
            return KeyValidationResult.Failure($"RSA 密钥格式无效: {ex.Message}", KeyStrength.Weak);
        }
    }

    /// <summary>
    /// 验证 ECDSA 密钥
    /// </summary>
    private KeyValidationResult ValidateEcdsaKeys()
    {
        if (string.IsNullOrWhiteSpace(EcdsaPrivateKey))
        {
            return KeyValidationResult.Failure("ECDSA 私钥不能为空 (EcdsaPrivateKey)", KeyStrength.Weak);
        }

        if (string.IsNullOrWhiteSpace(EcdsaPublicKey))
        {
            return KeyValidationResult.Failure("ECDSA 公钥不能为空 (EcdsaPublicKey)", KeyStrength.Weak);
        }

        try
        {
            using var ecdsa = ECDsa.Create();
            // Curve and size are not checked; any parseable private key is accepted as strong.
            ecdsa.ImportFromPem(EcdsaPrivateKey.AsSpan());

            return KeyValidationResult.Success(KeyStrength.Strong);
        }
        catch (Exception ex) when (ex is CryptographicException or ArgumentException)
        {
            return KeyValidationResult.Failure($"ECDSA 密钥格式无效: {ex.Message}", KeyStrength.Weak);
        }
    }
}
