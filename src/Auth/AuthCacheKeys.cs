using SyleZo.Core.Security.Encryption;
using System.Security.Cryptography;
using System.Text;

namespace SyleZo.Core.Auth;

/// <summary>
/// 认证模块缓存键定义 | Authentication Cache Keys
/// </summary>
/// <remarks>
/// 大部分键使用 auth:* 前缀避免与其他模块冲突
///
/// 命名规范：
/// - auth:blacklist:{jti}         - Token 黑名单
/// - auth:refresh:{tokenHash}     - 刷新令牌
/// - auth:user_refresh:{userId}   - 用户的刷新令牌索引
/// - auth:session:{sessionId}     - 会话信息
/// - auth:sessions:{userId}       - 用户的会话列表
/// - auth:login_fail:{identifier} - 登录失败次数
/// - auth:lockout:{identifier}    - 账户锁定
/// - auth:code:{type}:{key}       - 验证码
/// - auth:permissions:{userId}    - 用户权限缓存
/// - auth:roles:{userId}          - 用户角色缓存
/// </remarks>
public static class AuthCacheKeys
{
    /// <summary>
    /// 缓存键前缀
    /// </summary>
    private const string ModulePrefix = "auth";

    /// <summary>
    /// Token 黑名单缓存键（使用Token哈希值，避免Redis键过长）
    /// </summary>
    /// <remarks>
    /// JWT Token通常很长（几百字符），直接使用会导致Redis键过长
    /// 使用SHA256哈希值确保键的长度固定且唯一
    /// </remarks>
    /// <param name="token">JWT Token</param>
    /// <returns>缓存键</returns>
    public static string TokenBlacklist(string token)
    {
        // Tokens are hashed so the key length stays fixed at 64 hex characters regardless of token
        // length.
        ArgumentException.ThrowIfNullOrWhiteSpace(token);
        
        // 计算Token的SHA256哈希值
        var hash = ComputeSha256Hash(token);
        return $"auth:blacklist:{hash}";
    }

    /// <summary>
    /// Token 黑名单缓存键（使用已计算的哈希值）
    /// </summary>
    /// <param name="tokenHash">Token的SHA256哈希值</param>
    /// <returns>缓存键</returns>
    public static string TokenBlacklistByHash(string tokenHash)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(tokenHash);
        // The caller's hash must be the same hex form ComputeTokenHash produces, or lookups will
        // miss entries written by TokenBlacklist.
        return $"auth:blacklist:{tokenHash}";
    }

    /// <summary>
    /// 计算 Token 的 SHA256 哈希值
    /// </summary>
    /// <param name="token">JWT Token</param>
    /// <returns>SHA256 哈希值（16进制）</returns>
    public static string ComputeTokenHash(string token)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(token);
        return ComputeSha256Hash(token);
    }

    /// <summary>
    /// 计算字符串的 SHA256 哈希值
    /// </summary>
    private static string ComputeSha256Hash(string input)
    {
        // UTF-8 bytes are hashed, so the same text always gives the same key across processes.
        var bytes = System.Text.Encoding.UTF8.GetBytes(input);
        var hashBytes = System.Security.Cryptography.SHA256.HashData(bytes);
        return HashHelper.ConvertToHexString(hashBytes);
    }

    /// <summary>
    /// 用户 Token 版本缓存键（用于强制下线）
    /// </summary>
    /// <param name="userId">用户 ID</param>
    public static string UserTokenVersion(string userId)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(userId);
        return $"auth:token_version:{userId}";
    }

    /// <summary>
    /// 用户 Token 版本缓存键（用于强制下线）
    /// </summary>
    public static string UserTokenVersion(Guid userId) =>
        $"{ModulePrefix}:token_version:{userId:N}";

    /// <summary>
    /// 刷新令牌缓存键
    /// </summary>
    /// <param name="refreshToken">刷新令牌</param>
    public static string RefreshToken(string refreshToken)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(refreshToken);
        // Only the hash is stored in the key, so the raw refresh token never appears in cache key
        // names.
        var hash = ComputeSha256Hash(refreshToken);
        return $"auth:refresh:{hash}";
    }

    /// <summary>
    /// 刷新令牌缓存键（使用哈希值）
    /// </summary>
    public static string RefreshTokenByHash(string tokenHash)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(tokenHash);
        return $"auth:refresh:{tokenHash}";
    }

    /// <summary>
    /// 用户刷新令牌索引缓存键
    /// </summary>
    /// <param name="userId">用户 ID</param>
    public static string UserRefreshTokens(string userId)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(userId);
        return $"auth:user_refresh:{userId}";
    }

    /// <summary>
    /// 会话缓存键
    /// </summary>
    /// <param name="sessionId">会话 ID</param>
    public static string UserSession(string sessionId)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(sessionId);
        return $"auth:session:{sessionId}";
    }

    /// <summary>
    /// 用户会话列表缓存键
    /// </summary>
    /// <param name="userId">用户 ID</param>
    public static string UserSessions(string userId)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(userId);
        return $"auth:sessions:{userId}";
    }

    /// <summary>
    /// 登录失败次数缓存键
    /// </summary>
    /// <param name="identifier">标识（如 IP 或 用户名）</param>
    public static string LoginFailCount(string identifier)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(identifier);
        // The plain identifier and the hashed variant build different keys for the same input;
        // writers and readers must use the same variant.
        return $"auth:login_fail:{identifier}";
    }

    /// <summary>
    /// 登录失败次数缓存键（使用哈希值）
    /// </summary>
    public static string LoginFailCountHashed(string identifier)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(identifier);
        var hash = ComputeSha256Hash(identifier);
        return $"auth:login_fail:{hash}";
    }

    /// <summary>
    /// 账户锁定缓存键
    /// </summary>
    /// <param name="identifier">标识（如 IP 或 用户名）</param>
    public static string LoginLockout(string identifier)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(identifier);
        return $"auth:lockout:{identifier}";
    }

    /// <summary>
    /// 账户锁定缓存键（使用哈希值）
    /// </summary>
    public static string LoginLockoutHashed(string identifier)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(identifier);
        var hash = ComputeSha256Hash(identifier);
        return $"auth:lockout:{hash}";
    }

    /// <summary>
    /// 验证码缓存键
    /// </summary>
    /// <param name="type">验证码类型（如 sms, email, captcha）</param>
    /// <param name="key">标识（如 手机号 或 邮箱）</param>
    public static string VerificationCode(string type, string key)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(type);
        ArgumentException.ThrowIfNullOrWhiteSpace(key);
        return $"{ModulePrefix}:code:{type}:{key}";
    }

    /// <summary>
    /// 验证码缓存键（使用哈希值）
    /// </summary>
    public static string VerificationCodeHashed(string type, string key)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(type);
        ArgumentException.ThrowIfNullOrWhiteSpace(key);
        // Only the key part is hashed; type stays readable so codes of different types never share
        // a key.
        var hash = ComputeSha256Hash(key);
        return $"{ModulePrefix}:code:{type}:{hash}";
    }

    /// <summary>
    /// 用户权限缓存键
    /// </summary>
    /// <param name="userId">用户 ID</param>
    public static string UserPermissions(string userId)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(userId);
        return $"auth:permissions:{userId}";
    }

    /// <summary>
    /// 用户角色缓存键
    /// </summary>
    /// <param name="userId">用户 ID</param>
    public static string UserRoles(string userId)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(userId);
        return $"auth:roles:{userId}";
    }

    /// <summary>
    /// 限流缓存键
    /// </summary>
    /// <param name="type">类型（如 email, sms）</param>
    /// <param name="target">目标（邮箱地址或手机号）</param>
    public static string RateLimit(string type, string target)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(type);
        ArgumentException.ThrowIfNullOrWhiteSpace(target);
        // Target is used verbatim; a target containing ':' can make keys from different
        // type/target pairs look alike.
        return $"{ModulePrefix}:rate:{type}:{target}";
    }

    /// <summary>
    /// 第三方登录状态缓存键
    /// </summary>
    /// <param name="state">State 标识</param>
    public static string ExternalAuthState(string state)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(state);
        // These two keys have no auth prefix, unlike most keys here, so clearing by auth:* does
        // not remove them.
        return $"external_auth_state:{state}";
    }

    /// <summary>
    /// 第三方登录 PKCE Verifier 缓存键
    /// </summary>
    /// <param name="state">State 标识</param>
    public static string ExternalAuthPkce(string state)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(state);
        return $"external_auth_pkce:{state}";
    }

    /// <summary>
    /// 验证码尝试次数缓存键
    /// </summary>
    /// <param name="scene">场景（如 login, reset_password）</param>
    /// <param name="target">目标（邮箱地址或手机号）</param>
    public static string VerificationAttempts(string scene, string target)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(scene);
        ArgumentException.ThrowIfNullOrWhiteSpace(target);
        // Attempts live under auth:code:attempts:, which equals VerificationCode with type
        // "attempts" and a key of "{scene}:{target}", so those inputs must not collide.
        return $"{ModulePrefix}:code:attempts:{scene}:{target}";
    }

    /// <summary>
    /// 密码重置令牌缓存键
    /// </summary>
    /// <param name="token">重置令牌</param>
    public static string PasswordReset(string token)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(token);
        // The reset token is placed in the key unhashed and outside the auth prefix.
        return $"password:reset:{token}";
    }
}
