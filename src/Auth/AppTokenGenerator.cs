/*
 * Issues signed JWTs for applications. Both public GenerateToken overloads build a claim list that
 * starts with app_id, a fresh jti and an iat in Unix seconds, and pass it to
 * GenerateTokenInternal. GenerateTokenInternal stamps issuer and audience, sets not-before to now
 * and expiry to now plus TokenLifetimeSeconds, and signs with credentials chosen from
 * options.SigningAlgorithm: SecretKey for HMAC, an RSA private PEM for RS*, or an ECDSA private
 * PEM for ES*. The only field is the static logger, so one instance can serve every call, which
 * suits its singleton registration.
 */
using System.IdentityModel.Tokens.Jwt;
using System.Security.Claims;
using System.Security.Cryptography;
using Microsoft.IdentityModel.Tokens;
using SyleZo.Core.IdGenerator;
using SyleZo.Core.Logging;
using Microsoft.Extensions.Logging;

namespace SyleZo.Core.Auth;

/// <summary>
/// 应用令牌生成器 | App Token Generator
/// </summary>
internal sealed class AppTokenGenerator : IAppTokenGenerator
{
    /// <summary>
    /// Shared by every instance; it logs only the algorithm name, never token contents.
    /// </summary>
    private static readonly ILogger _logger = Log.ForContext("AppTokenGenerator");

    /// <inheritdoc />
    public string GenerateToken(string appId, AppTokenOptions options, IDictionary<string, string>? additionalClaims = null)
    {
        // Guards run before any claim is built: a blank appId throws ArgumentException and a null
        // options throws ArgumentNullException.
        ArgumentException.ThrowIfNullOrWhiteSpace(appId);
        ArgumentNullException.ThrowIfNull(options);

        // iat is written as a decimal string tagged Integer64, so readers that check the value
        // type see a number rather than plain text.
        var claims = new List<Claim>
        {
            new("app_id", appId),
            new("jti", IdHelper.NewGuid().ToString()),
            new("iat", DateTimeOffset.UtcNow.ToUnixTimeSeconds().ToString(), ClaimValueTypes.Integer64)
        };

        // A null dictionary just means no extra claims.
        if (additionalClaims != null)
        {
            foreach (var (type, value) in additionalClaims)
            {
                // Null or empty values are dropped. Keys are not checked against app_id, jti or
                // iat, so a matching key adds a second claim of that type next to the base one.
                if (!string.IsNullOrEmpty(value))
                {
                    claims.Add(new Claim(type, value));
                }
            }
        }

        return GenerateTokenInternal(claims, options);
    }

    /// <inheritdoc />
    public string GenerateToken(AppInfo appInfo, AppTokenOptions options)
    {
        ArgumentNullException.ThrowIfNull(appInfo);
        ArgumentNullException.ThrowIfNull(options);
        // Passing nameof(appInfo.AppId) makes the exception name the "AppId" property instead of
        // the appInfo argument.
        ArgumentException.ThrowIfNullOrWhiteSpace(appInfo.AppId, nameof(appInfo.AppId));

        var claims = new List<Claim>
        {
            new("app_id", appInfo.AppId),
            new("jti", IdHelper.NewGuid().ToString()),
            new("iat", DateTimeOffset.UtcNow.ToUnixTimeSeconds().ToString(), ClaimValueTypes.Integer64)
        };

        // 添加可选信息到 Token
        if (!string.IsNullOrEmpty(appInfo.AppName))
        {
            claims.Add(new Claim("app_name", appInfo.AppName));
        }

        if (!string.IsNullOrEmpty(appInfo.AppType))
        {
            claims.Add(new Claim("app_type", appInfo.AppType));
        }

        if (!string.IsNullOrEmpty(appInfo.TenantId))
        {
            claims.Add(new Claim("tenant_id", appInfo.TenantId));
        }

        // Arrays are packed as one comma-joined claim, so ["read","write"] becomes "read,write".
        // AppTokenParser splits it back on commas, so an entry that itself contains a comma
        // returns as two entries.
        if (appInfo.Scopes?.Length > 0)
        {
            claims.Add(new Claim("scopes", string.Join(",", appInfo.Scopes)));
        }

        if (appInfo.AllowedIps?.Length > 0)
        {
            claims.Add(new Claim("allowed_ips", string.Join(",", appInfo.AllowedIps)));
        }

        // Zero or negative limits are left out. The parser reads a missing rate_limit as 0, so
        // both cases round-trip to 0.
        if (appInfo.RateLimit > 0)
        {
            claims.Add(new Claim("rate_limit", appInfo.RateLimit.ToString()));
        }

        return GenerateTokenInternal(claims, options);
    }

    private string GenerateTokenInternal(IEnumerable<Claim> claims, AppTokenOptions options)
    {
        var credentials = CreateSigningCredentials(options);
        // The two UtcNow reads are separate calls. With TokenLifetimeSeconds = 3600, exp lands
        // about one hour after nbf.
        var token = new JwtSecurityToken(
            options.Issuer,
            options.Audience,
            claims,
            DateTime.UtcNow,
            DateTime.UtcNow.AddSeconds(options.TokenLifetimeSeconds),
            credentials);

        // Writes the compact header.payload.signature form.
        var tokenString = new JwtSecurityTokenHandler().WriteToken(token);

        _logger.Debug("Token 生成成功 | Algorithm: {Algorithm}", options.SigningAlgorithm);

        return tokenString;
    }

    /// <summary>
    /// 根据指定算法创建签名凭证
    /// </summary>
    private SigningCredentials CreateSigningCredentials(AppTokenOptions options)
    {
        // Any enum value without a case throws ArgumentException. The RSA and ECDSA cases require
        // the matching private-key PEM to be set for the chosen algorithm.
        return options.SigningAlgorithm switch
        {
            JwtSigningAlgorithm.HmacSha256 => CreateHmacSigningCredentials(options.SecretKey),
            JwtSigningAlgorithm.RS256 => CreateRsaSigningCredentials(options.RsaPrivateKey!, SecurityAlgorithms.RsaSha256),
            JwtSigningAlgorithm.RS384 => CreateRsaSigningCredentials(options.RsaPrivateKey!, SecurityAlgorithms.RsaSha384),
            JwtSigningAlgorithm.RS512 => CreateRsaSigningCredentials(options.RsaPrivateKey!, SecurityAlgorithms.RsaSha512),
            JwtSigningAlgorithm.ES256 => CreateEcdsaSigningCredentials(options.EcdsaPrivateKey!, SecurityAlgorithms.EcdsaSha256),
            JwtSigningAlgorithm.ES384 => CreateEcdsaSigningCredentials(options.EcdsaPrivateKey!, SecurityAlgorithms.EcdsaSha384),
            JwtSigningAlgorithm.ES512 => CreateEcdsaSigningCredentials(options.EcdsaPrivateKey!, SecurityAlgorithms.EcdsaSha512),
            _ => throw new ArgumentException($"不支持的签名算法: {options.SigningAlgorithm}")
        };
    }

    /// <summary>
    /// 创建 HMAC SHA256 签名凭证
    /// </summary>
    private SigningCredentials CreateHmacSigningCredentials(string secretKey)
    {
        // The validator builds its HMAC key through the same TokenHelperBase.CreateSecurityKey, so
        // signing and checking derive their key from SecretKey in the same way.
        var key = TokenHelperBase.CreateSecurityKey(secretKey);
        return new SigningCredentials(key, SecurityAlgorithms.HmacSha256);
    }

    /// <summary>
    /// 创建 RSA 签名凭证
    /// </summary>
    private SigningCredentials CreateRsaSigningCredentials(string privateKeyPem, string algorithm)
    {
        var rsa = RSA.Create();
        // ImportFromPem reads the first supported PEM block in the text. It throws
        // ArgumentException when it finds none.
        rsa.ImportFromPem(privateKeyPem);
        var key = new RsaSecurityKey(rsa);
        return new SigningCredentials(key, algorithm);
    }

    /// <summary>
    /// 创建 ECDSA 签名凭证
    /// </summary>
    private SigningCredentials CreateEcdsaSigningCredentials(string privateKeyPem, string algorithm)
    {
        var ecdsa = ECDsa.Create();
        ecdsa.ImportFromPem(privateKeyPem);
        var key = new ECDsaSecurityKey(ecdsa);
        return new SigningCredentials(key, algorithm);
    }
}
