/*
 * Authenticates service-to-service requests by the x-app-token header. Requests whose path starts
 * with a SkipPaths entry, and endpoints marked with AppAllowAnonymousAttribute, pass straight
 * through. Otherwise the token is extracted, validated against AppTokenOptions, parsed into app
 * info and optionally checked against that app's IP whitelist. Each failure ends the request with
 * a JSON error body and never calls the next middleware. On success the app info is published
 * through IAppContextAccessor and HttpContext.Items, and the accessor is cleared once the rest of
 * the pipeline returns.
 */
using SyleZo.Core.Exceptions;
using SyleZo.Core.Logging;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace SyleZo.Core.Auth;

/// <summary>
/// 应用 Token 中间件配置选项
/// </summary>
public class AppTokenMiddlewareOptions : global::SyleZo.Core.Configuration.IConfigurableOptions<AppTokenMiddlewareOptions>
{
    /// <summary>
    /// 配置节名称
    /// </summary>
    public const string SectionName = "AppTokenMiddleware";

    /// <summary>
    /// 允许匿名访问（当 Token 不存在时不返回 401）
    /// </summary>
    public bool AllowAnonymous { get; set; }

    /// <summary>
    /// 是否验证 IP 白名单（如果应用配置了白名单）
    /// </summary>
    public bool ValidateIpWhitelist { get; set; }

    /// <summary>
    /// 跳过验证的路径列表
    /// </summary>
    public List<string> SkipPaths { get; set; } = [];

    /// <inheritdoc />
    Type global::SyleZo.Core.Configuration.IConfigurableOptions<AppTokenMiddlewareOptions>.ValidatorType => typeof(AppTokenMiddlewareOptionsValidator);
}

/// <summary>
/// 应用 Token 配置验证器
/// </summary>
public class AppTokenMiddlewareOptionsValidator : global::SyleZo.Core.Configuration.OptionsValidator<AppTokenMiddlewareOptions>
{
    /// <inheritdoc />
    protected override void ValidateCore(AppTokenMiddlewareOptions options, List<string> errors)
    {
        // 验证 SkipPaths 格式
        if (options.SkipPaths != null)
        {
            // Every entry is checked, so all bad entries are reported in one pass rather than only
            // the first.
            for (var i = 0; i < options.SkipPaths.Count; i++)
            {
                var path = options.SkipPaths[i];

                if (string.IsNullOrWhiteSpace(path))
                {
                    // The index in the message points at the entry. For example, ["/health", " "]
                    // reports SkipPaths[1].
                    errors.Add($"SkipPaths[{i}] 不能为空字符串");
                }
                else if (!path.StartsWith('/'))
                {
                    // Entries must begin with '/' because ShouldSkipValidation compares them as
                    // prefixes of the request path. An entry like "health" could never match.
                    errors.Add($"SkipPaths[{i}] '{path}' 必须以 '/' 开头");
                }
            }
        }
    }
}

/// <summary>
/// 应用 Token 中间件
/// </summary>
/// <param name="next">下一个中间件</param>
/// <param name="options">应用 Token 配置选项</param>
/// <param name="middlewareOptions">中间件配置选项</param>
/// <remarks>
/// 从请求头获取 <c>x-app-token</c> 并验证；
/// 验证成功后将应用信息存入 <see cref="HttpContext"/> 和 <see cref="IAppContextAccessor"/>；
/// 验证失败返回 401 Unauthorized
/// </remarks>
public class AppTokenMiddleware(
    RequestDelegate next,
    IOptions<AppTokenOptions> options,
    IOptions<AppTokenMiddlewareOptions> middlewareOptions)
{
    /// <summary>
    /// A single static logger is shared by all instances and requests.
    /// </summary>
    private static readonly ILogger Logger = Log.ForContext<AppTokenMiddleware>();

    private readonly RequestDelegate _next = next;
    /// <summary>
    /// Value is read once at construction, so the same options object serves every request handled
    /// by this instance.
    /// </summary>
    private readonly AppTokenOptions _options = options.Value;
    private readonly AppTokenMiddlewareOptions _middlewareOptions = middlewareOptions.Value;

    /// <summary>
    /// 处理中间件逻辑
    /// </summary>
    public async Task InvokeAsync(HttpContext context, IAppContextAccessor appContextAccessor)
    {
        // A missing path becomes an empty string, so prefix matching and logging never see null.
        var path = context.Request.Path.Value?.ToLower() ?? string.Empty;

        // 跳过指定路径，以及标注了 [AppAllowAnonymous] 的端点
        if (ShouldSkipValidation(path) || context.GetEndpoint()?.Metadata.GetMetadata<AppAllowAnonymousAttribute>() != null)
        {
            // Skipped requests get no app context, so IAppContextAccessor.Current is not set for
            // them here.
            await _next(context);

            return;
        }

        // 从请求头获取应用 Token
        var rawToken = context.Request.Headers["x-app-token"].FirstOrDefault();

        // Both a missing header and a value the helper yields as null or empty fall into the
        // missing-token branch below.
        var token = Auth.TokenHelperBase.ExtractAppTokenFromHeader(rawToken);

        if (string.IsNullOrEmpty(token))
        {
            // Token 不存在
            if (_middlewareOptions.AllowAnonymous)
            {
                // With AllowAnonymous on, a request without a token continues unauthenticated. A
                // token that is present but invalid is still rejected below.
                await _next(context);

                return;
            }

            Logger.Warning("缺少 App Token: Path={Path}", path);

            // Returning after the error body keeps the rest of the pipeline from running on an
            // unauthenticated request.
            await WriteErrorResponse(context, StatusCodes.Status401Unauthorized, AuthErrorCode.Unauthorized,
                "缺少应用 Token");

            return;
        }

        // 验证 Token
        var principal = AppTokenValidator.ValidateToken(token, _options);

        // A null principal covers any validation failure, such as a bad signature, wrong issuer or
        // audience, or expiry outside the clock skew.
        if (principal == null)
        {
            Logger.Warning("Token 验证失败: Path={Path}", path);

            await WriteErrorResponse(context, StatusCodes.Status401Unauthorized, AuthErrorCode.InvalidToken,
                "应用 Token 无效或已过期");

            return;
        }

        // 获取应用信息
        var appInfo = AppTokenParser.GetAppInfo(token);

        // The token can pass signature validation and still lack the claims needed to build app
        // info, so this is a separate 401.
        if (appInfo == null)
        {
            Logger.Warning("无法解析应用信息: Path={Path}", path);

            await WriteErrorResponse(context, StatusCodes.Status401Unauthorized, AuthErrorCode.InvalidToken, "无法解析应用信息");

            return;
        }

        // IP 白名单验证
        if (_middlewareOptions.ValidateIpWhitelist && appInfo.AllowedIps?.Length > 0)
        {
            // The whitelist applies only when the option is on and the app lists at least one
            // allowed IP.
            var clientIp = context.Connection.RemoteIpAddress?.ToString();

            // The whitelist check can reject only when a remote address string is available.
            if (!string.IsNullOrEmpty(clientIp) && !appInfo.IsIpAllowed(clientIp))
            {
                Logger.Warning("IP 不在白名单: AppId={AppId}, ClientIp={ClientIp}", appInfo.AppId, clientIp);

                await WriteErrorResponse(context, StatusCodes.Status403Forbidden, AuthErrorCode.Forbidden,
                    "IP 地址不在白名单中");

                return;
            }
        }

        // 设置应用上下文
        appContextAccessor.Current = appInfo;

        // 同时在 HttpContext 中保存应用信息
        context.Items["AppInfo"] = appInfo;
        // The same values are stored in Items so code that reads HttpContext directly can find
        // them without the accessor.
        context.Items["AppId"] = appInfo.AppId;

        Logger.Debug("验证成功: AppId={AppId}", appInfo.AppId);

        // The finally block resets Current even when downstream code throws, so the next use of
        // the accessor does not see this app.
        try
        {
            await _next(context);
        }
        finally
        {
            // 请求完成后清除上下文（确保异常场景下也能清理）
            appContextAccessor.Current = null;
        }
    }

    /// <summary>
    /// 判断是否应该跳过验证
    /// </summary>
    private bool ShouldSkipValidation(string path)
    {
        // Matching is by prefix and ignores case. With ["/health"], the paths "/health",
        // "/healthz" and "/health/live" are all skipped. An empty list never skips.
        return _middlewareOptions.SkipPaths.Any(p =>
            path.StartsWith(p, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// 写入错误响应
    /// </summary>
    private static async Task WriteErrorResponse(HttpContext context, int statusCode, AuthErrorCode errorCode,
        string message)
    {
        // Status and content type are set before the body is written, because headers cannot
        // change once the response has started.
        context.Response.StatusCode = statusCode;
        context.Response.ContentType = "application/json; charset=utf-8";

        // The body has the shape {error, code, message, timestamp}. code is the AuthErrorCode as
        // an integer, and timestamp is the current Unix time in seconds.
        await context.Response.WriteAsJsonAsync(new
        {
            error = true,
            code = (int)errorCode,
            message,
            timestamp = DateTimeOffset.UtcNow.ToUnixTimeSeconds()
        });
    }
}
