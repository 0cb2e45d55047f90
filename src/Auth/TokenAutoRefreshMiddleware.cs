/*
 * Renews a user's access token during a request when it is close to expiry. The request passes
 * through untouched if the feature is off, the path is skipped or there is no token in the
 * Authorization header. Otherwise the remaining lifetime is read through JwtParser. A refresh
 * through ITokenRefreshService is attempted only when that lifetime is under
 * RefreshThresholdSeconds and the client sent X-Refresh-Token. On success the new tokens go out in
 * response headers. A refresh that fails or throws is only logged and does not stop the request.
 */
using SyleZo.Core.Logging;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;
using ILogger = Microsoft.Extensions.Logging.ILogger;

namespace SyleZo.Core.Auth;

/// <summary>
/// Token 自动刷新中间件
/// </summary>
/// <remarks>
/// 在请求处理过程中自动检测并刷新即将过期的 Token：
/// <list type="number">
/// <item><description>检查 Token 是否在刷新阈值内（通过 <see cref="TokenAutoRefreshOptions.RefreshThresholdSeconds"/> 配置）</description></item>
/// <item><description>如果需要刷新，调用 ITokenRefreshService 生成新 Token</description></item>
/// <item><description>将新 Token 设置到响应头 X-New-Access-Token 和 X-New-Refresh-Token</description></item>
/// </list>
/// </remarks>
public class TokenAutoRefreshMiddleware
{
    private static readonly ILogger Logger = Log.ForContext<TokenAutoRefreshMiddleware>();

    /// <summary>
    /// This delegate is the next middleware, and every branch of InvokeAsync ends by calling it.
    /// </summary>
    private readonly RequestDelegate _next;

    /// <summary>
    /// 响应头：新的访问 Token
    /// </summary>
    /// <remarks>客户端检测到此响应头时应更新本地 Token 缓存</remarks>
    public const string NewAccessTokenHeader = "X-New-Access-Token";

    /// <summary>
    /// 响应头：新的刷新 Token
    /// </summary>
    /// <remarks>客户端检测到此响应头时应更新本地刷新 Token 缓存</remarks>
    public const string NewRefreshTokenHeader = "X-New-Refresh-Token";

    /// <summary>
    /// 请求头：刷新 Token
    /// </summary>
    /// <remarks>客户端在 Token 即将过期时应在此请求头中携带 Refresh Token</remarks>
    public const string RefreshTokenHeader = "X-Refresh-Token";

    /// <summary>
    /// 初始化中间件实例
    /// </summary>
    /// <param name="next">下一个中间件委托</param>
    public TokenAutoRefreshMiddleware(RequestDelegate next)
    {
        _next = next;
    }

    /// <summary>
    /// 处理中间件请求
    /// </summary>
    /// <param name="context">HTTP 上下文</param>
    /// <param name="tokenRefreshService">Token 刷新服务</param>
    /// <param name="refreshOptions">Token 自动刷新配置选项</param>
    public async Task InvokeAsync(
        HttpContext context,
        ITokenRefreshService tokenRefreshService,
        Microsoft.Extensions.Options.IOptions<TokenAutoRefreshOptions> refreshOptions)
    {
        // The options arrive as a per-call parameter, so the enabled flag, skip list and threshold
        // are read on every request.
        var options = refreshOptions.Value;

        if (!options.Enabled)
        {
            await _next(context);

            return;
        }

        var currentPath = context.Request.Path.Value ?? string.Empty;

        // Skip entries match as case-insensitive prefixes. For example, "/api/auth" skips
        // "/api/auth/refresh".
        if (ShouldSkip(currentPath, options))
        {
            await _next(context);

            return;
        }

        var authHeader = context.Request.Headers["Authorization"].FirstOrDefault();

        // Without a token there is no expiry to measure, so the request continues unchanged.
        var accessToken = TokenHelperBase.ExtractTokenFromHeader(authHeader);

        if (string.IsNullOrEmpty(accessToken))
        {
            await _next(context);

            return;
        }

        // 检查刷新 Token
        var refreshToken = context.Request.Headers[RefreshTokenHeader].FirstOrDefault();

        // 计算 Token 剩余有效期
        var remainingSeconds = JwtParser.GetRemainingSeconds(accessToken);

        // Token 在刷新阈值内且携带了刷新 Token 时才尝试刷新
        if (remainingSeconds < options.RefreshThresholdSeconds && !string.IsNullOrEmpty(refreshToken))
        {
            // Reached only inside the threshold with a refresh token present. With a threshold of
            // 300, a token with 120 s left is refreshed, one with 600 s is not, and an already
            // expired token (zero or less) is refreshed too. userId is used only for logging.
            var userId = JwtParser.GetUserId(accessToken);

            Logger.Debug("Token 即将过期，尝试自动刷新: UserId={UserId}, Remaining={Remaining}s",
                userId ?? "unknown", remainingSeconds);

            try
            {
                // 使用 Refresh Token 刷新
                var refreshResult = await tokenRefreshService.RefreshAsync(refreshToken);

                // Headers are written in an OnStarting callback because they cannot be changed
                // after the response begins. The callback runs just before the first bytes are
                // sent, after downstream code has had its turn.
                if (refreshResult.Success)
                {
                    // 设置新的 Access Token 到响应头
                    context.Response.OnStarting(() =>
                    {
                        context.Response.Headers[NewAccessTokenHeader] = refreshResult.AccessToken;
                        // The refresh header is added only when the service issued a new refresh
                        // token. Otherwise the client keeps its current one.
                        if (!string.IsNullOrEmpty(refreshResult.RefreshToken))
                        {
                            context.Response.Headers[NewRefreshTokenHeader] = refreshResult.RefreshToken;
                        }

                        // 确保 CORS 预检请求允许读取这些响应头
                        var existingExposeHeaders = context.Response.Headers["Access-Control-Expose-Headers"]
                            .FirstOrDefault();
                        // Existing exposed headers are kept and extended. For example,
                        // "X-Total-Count" becomes "X-Total-Count, X-New-Access-Token,
                        // X-New-Refresh-Token". Both new header names are listed even when only
                        // the access token was set.
                        var exposeHeaders = string.IsNullOrEmpty(existingExposeHeaders)
                            ? $"{NewAccessTokenHeader}, {NewRefreshTokenHeader}"
                            : $"{existingExposeHeaders}, {NewAccessTokenHeader}, {NewRefreshTokenHeader}";

                        // Browsers let client script read only the headers named here on
                        // cross-origin responses.
                        context.Response.Headers["Access-Control-Expose-Headers"] = exposeHeaders;

                        return Task.CompletedTask;
                    });

                    // 如果原 Token 已过期，替换请求头中的 Token 让后续中间件/端点能正常处理
                    if (remainingSeconds <= 0)
                    {
                        // The header is rewritten only when the old token had already expired,
                        // based on the lifetime measured before the refresh. A still-valid token
                        // keeps authenticating this request, and the client switches tokens on the
                        // next one.
                        context.Request.Headers["Authorization"] = "Bearer " + refreshResult.AccessToken;

                        Logger.Information("原 Token 已过期，已替换为新 Token: UserId={UserId}", refreshResult.UserId);
                    }
                    else
                    {
                        Logger.Information("Token 自动刷新成功: UserId={UserId}", refreshResult.UserId);
                    }
                }
                else
                {
                    // 刷新失败，记录但不阻止请求
                    Logger.Debug("Token 自动刷新失败: UserId={UserId}, Error={Error}",
                        userId ?? "unknown", refreshResult.ErrorMessage);
                }
            }
            catch (Exception ex)
            {
                // 刷新失败不影响正常请求处理
                Logger.Warning("Token 自动刷新异常: UserId={UserId}, Error={Error}",
                    userId, ex.Message);
            }
        }

        // This call is reached whether the refresh was skipped, succeeded, failed or threw.
        await _next(context);
    }

    /// <summary>
    /// 判断是否跳过 Token 自动刷新
    /// </summary>
    /// <param name="path">请求路径</param>
    /// <param name="options">Token 自动刷新配置选项</param>
    /// <returns>如果应该跳过返回 true，否则返回 false</returns>
    private static bool ShouldSkip(string path, TokenAutoRefreshOptions options)
    {
        // 检查是否在跳过路径列表中
        return options.SkipPaths.Any(p => path.StartsWith(p, StringComparison.OrdinalIgnoreCase));
    }
}
