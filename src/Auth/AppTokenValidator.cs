/*
 * Checks app tokens. ValidateToken builds TokenValidationParameters from AppTokenOptions, hands
 * them to JwtSecurityTokenHandler, and returns the ClaimsPrincipal on success or null on any
 * failure. The signature key follows the same algorithm switch as AppTokenGenerator, but uses
 * public PEM keys for RS* and ES*. Generator and validator therefore need the same
 * SigningAlgorithm and a matching key pair, or the same SecretKey for HMAC.
 */
using System.IdentityModel.Tokens.Jwt;
using System.Security.Claims;
using System.Security.Cryptography;
using Microsoft.IdentityModel.Tokens;
using SyleZo.Core.Logging;
using Microsoft.Extensions.Logging;

namespace SyleZo.Core.Auth;

/// <summary>
/// App Token 验证器（增强版 | Enhanced）
/// </summary>
internal static class AppTokenValidator
{
    private static readonly ILogger _logger = Log.ForContext("AppTokenValidator");

    public static ClaimsPrincipal? ValidateToken(string token, AppTokenOptions options)
    {
        // A blank token returns null before options is checked, so a blank token with null options
        // does not throw.
        if (string.IsNullOrWhiteSpace(token))
        {
            return null;
        }

        ArgumentNullException.ThrowIfNull(options);

        // Key creation happens inside the try block, so a malformed PEM or an unsupported
        // algorithm also ends as a logged warning and a null result, not an exception.
        try
        {
            var validationParameters = CreateValidationParameters(options);
            var handler = new JwtSecurityTokenHandler();
            return handler.ValidateToken(token, validationParameters, out _);
        }
        catch (SecurityTokenExpiredException ex)
        {
            // Expiry is routine, so it is logged at Debug. A bad signature is logged as a Warning.
            _logger.Debug("Token 已过期: {Message}", ex.Message);
            return null;
        }
        catch (SecurityTokenInvalidSignatureException ex)
        {
            _logger.Warning("Token 签名无效: {Message}", ex.Message);
            return null;
        }
        catch (Exception ex)
        {
            _logger.Warning("Token 验证失败: {Error}", ex.Message);
            return null;
        }
    }

    /// <summary>
    /// 创建验证参数 | Create validation parameters
    /// </summary>
    public static TokenValidationParameters CreateValidationParameters(AppTokenOptions options)
    {
        ArgumentNullException.ThrowIfNull(options);

        // Issuer, audience and lifetime checks follow the options, but ValidateIssuerSigningKey is
        // always true. With ClockSkewSeconds = 30, a token is still accepted up to 30 seconds past
        // its exp.
        return new TokenValidationParameters
        {
            ValidateIssuer = options.ValidateIssuer,
            ValidIssuer = options.Issuer,
            ValidateAudience = options.ValidateAudience,
            ValidAudience = options.Audience,
            ValidateLifetime = options.ValidateLifetime,
            ValidateIssuerSigningKey = true,
            IssuerSigningKey = CreateValidationKey(options),
            ClockSkew = TimeSpan.FromSeconds(options.ClockSkewSeconds)
        };
    }

    /// <summary>
    /// 根据指定算法创建验证密钥
    /// </summary>
    private static SecurityKey CreateValidationKey(AppTokenOptions options)
    {
        // Each RSA variant maps to the same RSA public key, and each ECDSA variant to the same
        // ECDSA public key. Unknown values throw ArgumentException.
        return options.SigningAlgorithm switch
        {
            JwtSigningAlgorithm.HmacSha256 => TokenHelperBase.CreateSecurityKey(options.SecretKey),
            JwtSigningAlgorithm.RS256 or JwtSigningAlgorithm.RS384 or JwtSigningAlgorithm.RS512 =>
                CreateRsaSecurityKey(options.RsaPublicKey!),
            JwtSigningAlgorithm.ES256 or JwtSigningAlgorithm.ES384 or JwtSigningAlgorithm.ES512 =>
                CreateEcdsaSecurityKey(options.EcdsaPublicKey!),
            _ => throw new ArgumentException($"不支持的签名算法: {options.SigningAlgorithm}")
        };
    }

    /// <summary>
    /// 创建 RSA 安全密钥
    /// </summary>
    private static SecurityKey CreateRsaSecurityKey(string publicKeyPem)
    {
        var rsa = RSA.Create();
        // The PEM must contain a public key block that RSA can import; otherwise ImportFromPem
        // throws.
        rsa.ImportFromPem(publicKeyPem);
        return new RsaSecurityKey(rsa);
    }

    /// <summary>
    /// 创建 ECDSA 安全密钥
    /// </summary>
    private static SecurityKey CreateEcdsaSecurityKey(string publicKeyPem)
    {
        var ecdsa = ECDsa.Create();
        ecdsa.ImportFromPem(publicKeyPem);
        return new ECDsaSecurityKey(ecdsa);
    }
}
