/*
 * Wires the options into ASP.NET Core's rate limiter as one global partitioned limiter rather than
 * named policies. Per request, Partition reads the endpoint's RateLimitAttribute, picks the
 * matching configured policy and builds a sliding-window partition key. Unknown or missing
 * policies, disabled endpoints and whitelisted callers land in a shared no-limit partition. When a
 * lease is refused, OnRejected writes a RateLimitRejectionResponse as JSON.
 */
using System.Security.Claims;
using System.Threading.RateLimiting;
using SyleZo.Core.Configuration.Extensions;
using SyleZo.Core.Logging;
using SyleZo.Core.RateLimiting.Configuration;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Options;
using AspNetRateLimiterOptions = Microsoft.AspNetCore.RateLimiting.RateLimiterOptions;

namespace SyleZo.Core.RateLimiting;

/// <summary>
/// 限流服务扩展方法（轻量版）。
/// </summary>
public static class RateLimitingExtensions
{
    /// <summary>
    /// 添加 SyleZo 限流服务。
    /// </summary>
    /// <remarks>
    /// 接入 ASP.NET Core 限流中间件（应用需调用 <c>app.UseRateLimiter()</c>）：标记 [RateLimit]/[IpRateLimit]
    /// 的端点按其策略限流，[DisableRateLimiting] 与白名单不限流，拒绝时返回 StatusCode 与
    /// <see cref="RateLimitRejectionResponse"/>。
    /// </remarks>
    public static IServiceCollection AddSyleZoRateLimiting(
        this IServiceCollection services,
        Action<RateLimitingOptions>? configure = null)
    {
        services.AddConfigurableOptions<RateLimitingOptions>();

        if (configure != null)
        {
            services.Configure(configure);
        }

        services.AddRateLimiter(_ => { });
        services.AddOptions<AspNetRateLimiterOptions>().Configure<IOptions<RateLimitingOptions>>((limiter, accessor) =>
        {
            // Value is read once here and captured by both closures, so the partition selector and
            // the rejection handler keep using this snapshot of RateLimitingOptions.
            var options = accessor.Value;
            limiter.RejectionStatusCode = options.StatusCode;
            limiter.GlobalLimiter = PartitionedRateLimiter.Create<HttpContext, string>(context => Partition(context, options));
            limiter.OnRejected = async (rejected, cancellationToken) =>
            {
                // IpRateLimitAttribute derives from RateLimitAttribute, so this lookup finds it
                // too.
                var policy = rejected.HttpContext.GetEndpoint()?.Metadata.GetMetadata<RateLimitAttribute>()?.Policy ?? string.Empty;
                // RetryAfterSeconds is filled only when the refused lease exposes RetryAfter
                // metadata; otherwise it stays null.
                var response = rejected.Lease.TryGetMetadata(MetadataName.RetryAfter, out var retryAfter)
                    ? RateLimitRejectionResponse.Create(options.StatusCode, options.Message, policy, retryAfter)
                    : RateLimitRejectionResponse.Create(options.StatusCode, options.Message, policy);
                response.TraceId = rejected.HttpContext.TraceIdentifier;

                if (options.LogRejections)
                {
                    Log.Warning("[RateLimiting] 请求被限流: {Path}, 策略 {Policy}", rejected.HttpContext.Request.Path.Value ?? string.Empty, policy);
                }

                rejected.HttpContext.Response.StatusCode = options.StatusCode;
                await rejected.HttpContext.Response.WriteAsJsonAsync(response, cancellationToken);
            };
        });

        Log.Debug("[RateLimiting] 限流模块已注册");
        return services;
    }

    /// <summary>
    /// 判断 IP 是否落在 CIDR 白名单条目（如 127.0.0.0/8）的范围内
    /// </summary>
    private static bool IsInNetwork(string entry, System.Net.IPAddress? address) =>
        address != null && entry.Contains('/') && System.Net.IPNetwork.TryParse(entry, out var network) && network.Contains(address);

    /// <summary>
    /// 按端点上的限流特性选择分区：策略名决定分区键（全局、按 IP、按用户）
    /// </summary>
    private static RateLimitPartition<string> Partition(HttpContext context, RateLimitingOptions options)
    {
        var metadata = context.GetEndpoint()?.Metadata;
        var attribute = metadata?.GetMetadata<RateLimitAttribute>();
        // Callers with no remote address all share the "unknown" key, so they draw from one bucket
        // per policy.
        var ip = context.Connection.RemoteIpAddress?.ToString() ?? "unknown";
        var user = context.User.FindFirst(ClaimTypes.NameIdentifier)?.Value ?? context.User.Identity?.Name;
        var path = context.Request.Path.Value ?? string.Empty;

        // A missing attribute or a name outside the five constants yields null, which the next
        // check treats as unlimited.
        var policy = attribute?.Policy switch
        {
            RateLimitPolicies.Global => options.GlobalPolicy,
            RateLimitPolicies.ByIp => options.IpPolicy,
            RateLimitPolicies.ByUser => options.UserPolicy,
            RateLimitPolicies.Strict => options.StrictPolicy,
            RateLimitPolicies.Relaxed => options.RelaxedPolicy,
            _ => null
        };

        // IP whitelist entries match the address text exactly or as CIDR ranges. Endpoint entries
        // are case-insensitive prefixes, so "/health" also exempts "/health/ready" and "/healthz".
        if (!options.Enabled
            || policy is null
            || metadata?.GetMetadata<DisableRateLimitingAttribute>() != null
            || options.IpWhitelist.Any(entry => entry == ip || IsInNetwork(entry, context.Connection.RemoteIpAddress))
            || (user != null && options.UserWhitelist.Contains(user))
            || options.EndpointWhitelist.Any(p => path.StartsWith(p, StringComparison.OrdinalIgnoreCase)))
        {
            return RateLimitPartition.GetNoLimiter(string.Empty);
        }

        // policy is non-null here, which implies attribute is too. Global uses one empty key, so
        // all callers share a bucket. by-ip keys by address, and the other three key by user, or
        // by address when the caller is anonymous.
        var key = attribute!.Policy switch
        {
            RateLimitPolicies.Global => string.Empty,
            RateLimitPolicies.ByIp => ip,
            _ => user ?? ip // per user, anonymous callers per IP
        };

        // The policy-name prefix keeps windows separate per policy; for example, user 42 gets both
        // "strict:42" and "by-user:42". With the default 60 s window and 4 segments, each segment
        // spans 15 s.
        return RateLimitPartition.GetSlidingWindowLimiter($"{attribute.Policy}:{key}", _ => policy.ToSlidingWindowOptions());
    }
}
