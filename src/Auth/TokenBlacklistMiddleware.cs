using SyleZo.Core.Exceptions;
using SyleZo.Core.Logging;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using ILogger = Microsoft.Extensions.Logging.ILogger;

namespace SyleZo.Core.Auth;

/// <summary>
/// Token 黑名单校验中间件
/// </summary>
/// <remarks>
/// 在请求管道中检查 Token 是否已被撤销，拒绝被撤销 Token 的请求：
/// <list type="number">
/// <item><description>从请求头提取 Access Token</description></item>
/// <item><description>调用 ITokenBlacklistService.IsRevokedAsync 校验 Token 状态</description></item>
/// <item><description>如果 Token 已被撤销，返回 401 Unauthorized 响应</description></item>
/// <item><description>如果 Token 未被撤销，继续处理请求</description></item>
/// </list>
/// </remarks>
public class TokenBlacklistMiddleware
{
    private static readonly ILogger Logger = Log.ForContext<TokenBlacklistMiddleware>();

    private readonly RequestDelegate _next;

    /// <summary>
    /// 初始化中间件实例
    /// </summary>
    /// <param name="next">下一个中间件委托</param>
    public TokenBlacklistMiddleware(RequestDelegate next)
    {
        _next = next;
    }

    /// <summary>
    /// 处理中间件请求
    /// </summary>
    /// <param name="context">HTTP 上下文</param>
    /// <param name="blacklistService">Token 黑名单服务</param>
    /// <param name="options">中间件选项</param>
    public async Task InvokeAsync(HttpContext context, ITokenBlacklistService blacklistService,
        IOptions<TokenBlacklistOptions> options)
    {
        var opt = options.Value;

        // 如果黑名单校验未启用，直接跳过
        if (!opt.Enabled)
        {
            await _next(context);

            return;
        }

        // 跳过指定路径
        if (ShouldSkip(context.Request.Path.Value ?? string.Empty, opt))
        {
            await _next(context);

            return;
        }

        // 提取 Token
        var authHeader = context.Request.Headers["Authorization"].FirstOrDefault();

        var token = TokenHelperBase.ExtractTokenFromHeader(authHeader);

        // 如果没有 Token，让后续中间件处理（可能允许匿名访问）
        if (string.IsNullOrEmpty(token))
        {
            await _next(context);

            return;
        }

        try
        {
            // 检查 Token 是否被撤销
            var isRevoked = await blacklistService.IsRevokedAsync(token);

            if (isRevoked)
            {
                Logger.Warning("Token 已被撤销: {Token}", TruncateToken(token));

                await WriteErrorResponse(context, StatusCodes.Status401Unauthorized,
                    AuthErrorCode.InvalidToken, "Token 已被撤销，请重新登录");

                return;
            }

            // 检查用户级 Token 版本（批量撤销支持）
            if (opt.EnableUserTokenVersion)
            {
                var jwtToken = JwtParser.ReadToken(token);

                if (jwtToken != null)
                {
                    var userId = JwtParser.GetUserId(jwtToken);

                    // IssuedAt is DateTime.MinValue when the token has no issued-at claim, so such
                    // tokens skip the version check.
                    var tokenIssuedAt = jwtToken.IssuedAt;

                    // userId 不为空且 token 有 IssuedAt 时才检查
                    if (!string.IsNullOrEmpty(userId) && tokenIssuedAt != DateTime.MinValue)
                    {
                        // Tokens issued up to the user's current version are rejected, which
                        // revokes all of that user's earlier tokens at once.
                        var isExpiredByVersion =
                            await blacklistService.IsTokenVersionExpiredAsync(userId, tokenIssuedAt);

                        if (isExpiredByVersion)
                        {
                            Logger.Warning("Token 已过期（用户级版本更新）: UserId={UserId}", userId);

                            await WriteErrorResponse(context, StatusCodes.Status401Unauthorized,
                                AuthErrorCode.TokenExpired, "账号安全信息已更新，请重新登录");

                            return;
                        }
                    }
                }
            }
        }
        catch (Exception ex)
        {
            // Redis 连接异常等，根据配置处理
            Logger.Warning("检查黑名单异常: {Error}, FailOnCacheException={Fail}", ex.Message,
                opt.FailOnCacheException);

            // When set, cache errors reject with 503; otherwise the request continues unchecked,
            // so revoked tokens may pass during an outage.
            if (opt.FailOnCacheException)
            {
                await WriteErrorResponse(context, StatusCodes.Status503ServiceUnavailable,
                    AuthErrorCode.ServiceUnavailable, "认证服务暂时不可用，请稍后重试");

                return;
            }

            // FailOpen 策略：异常时放行请求
        }

        await _next(context);
    }

    /// <summary>
    /// 判断是否跳过黑名单校验
    /// </summary>
    /// <param name="path">请求路径</param>
    /// <param name="options">中间件选项</param>
    /// <returns>如果应该跳过返回 true，否则返回 false</returns>
    private static bool ShouldSkip(string path, TokenBlacklistOptions options)
    {
        // 检查是否在跳过路径列表中
        return options.SkipPaths.Any(p => path.StartsWith(p, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// 截断 Token 用于日志输出
    /// </summary>
    /// <param name="token">Token</param>
    /// <returns>截断后的 Token</returns>
    private static string TruncateToken(string token)
    {
        // Logs at most the first 20 characters so the full token is not written to logs.
        if (token.Length <= 20) return token;

        return token[..20] + "...";
    }

    /// <summary>
    /// 写入错误响应
    /// </summary>
    /// <param name="context">HTTP 上下文</param>
    /// <param name="statusCode">HTTP 状态码</param>
    /// <param name="errorCode">错误码</param>
    /// <param name="message">错误消息</param>
    private static async Task WriteErrorResponse(HttpContext context, int statusCode, AuthErrorCode errorCode,
        string message)
    {
        context.Response.StatusCode = statusCode;
        context.Response.ContentType = "application/json; charset=utf-8";

        await context.Response.WriteAsJsonAsync(new
        {
            error = true,
            code = (int)errorCode,
            message,
            timestamp = DateTimeOffset.UtcNow.ToUnixTimeSeconds()
        });
    }
}
