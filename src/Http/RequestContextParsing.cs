/*
 * Builds a RequestContext from an HTTP request. Tracing ids come from headers, falling back to the
 * current Activity. Tenant and user ids come from claims, then from headers. Optionally, client
 * IPs and the language and device headers are read too. Both public entry points go through
 * FromHttpContextCore; the basic one skips client info and the debug log. The access token is
 * derived from Authorization after all the other fields are set.
 */
using System;
using System.Linq;
using System.Net;
using System.Security.Claims;
using SyleZo.Core.Exceptions;
using SyleZo.Core.IdGenerator;
using SyleZo.Core.Logging;
using Microsoft.AspNetCore.Http;

namespace SyleZo.Core.Http;

public static class RequestContextParsing
{
    /// <summary>
    /// 从 HttpContext 中解析 RequestContext
    /// </summary>
    public static RequestContext FromHttpContext(HttpContext httpContext)
    {
        return FromHttpContextCore(httpContext, parseClientInfo: true);
    }

    /// <summary>
    /// 从 HttpContext 中解析 RequestContext（基础版，不解析客户端信息）
    /// </summary>
    public static RequestContext FromHttpContextBasic(HttpContext httpContext)
    {
        return FromHttpContextCore(httpContext, parseClientInfo: false);
    }

    private static RequestContext FromHttpContextCore(HttpContext httpContext, bool parseClientInfo)
    {
        Throw.IfNull(httpContext);

        var headers = httpContext.Request.Headers;
        var user = httpContext.User;

        // Each header contributes only its first value. RequestId falls back to Activity.Id and
        // then to a new 32-digit GUID in "N" format, so it is never null. TraceId and SpanId stay
        // null when there is neither a header nor an Activity. For tenant and user, claims are
        // tried in the order listed, with the header last, and a value that is not a GUID is
        // skipped; for example, a sub of "alice" falls through to NameIdentifier.
        var context = new RequestContext
        {
            Authorization = GetHeaderValue(headers, "authorization"),
            TraceId = GetHeaderValue(headers, "x-trace-id")
                      ?? System.Diagnostics.Activity.Current?.TraceId.ToString(),
            RequestId = GetHeaderValue(headers, "x-request-id")
                        ?? System.Diagnostics.Activity.Current?.Id ?? IdHelper.NewGuid().ToString("N"),
            CorrelationId = GetHeaderValue(headers, "x-correlation-id"),
            SpanId = GetHeaderValue(headers, "x-span-id")
                     ?? System.Diagnostics.Activity.Current?.SpanId.ToString(),
            // The library's own user JWTs carry etur:tenant_id and ClaimTypes.NameIdentifier
            TenantId = TryParseGuid(user?.FindFirst("tenantId")?.Value)
                       ?? TryParseGuid(user?.FindFirst(Auth.SyleZoClaimTypes.TenantId)?.Value)
                       ?? TryParseGuid(GetHeaderValue(headers, "x-tenant-id")),
            UserId = TryParseGuid(user?.FindFirst("sub")?.Value)
                     ?? TryParseGuid(user?.FindFirst(ClaimTypes.NameIdentifier)?.Value)
                     ?? TryParseGuid(user?.FindFirst("userId")?.Value)
                     ?? TryParseGuid(GetHeaderValue(headers, "x-user-id")),
            CallerService = GetHeaderValue(headers, "x-caller-service"),
            AppToken = GetHeaderValue(headers, "x-app-token"),
        };

        if (parseClientInfo)
        {
            var (clientIp, realIp) = GetClientIps(httpContext);
            context.ClientIp = clientIp;
            context.RealIp = realIp;
            context.AcceptLanguage = GetHeaderValue(headers, "accept-language");
            context.UserAgent = GetHeaderValue(headers, "user-agent");
            context.DeviceId = GetHeaderValue(headers, "x-device-id");
            context.Platform = GetHeaderValue(headers, "x-platform");
            context.ClientVersion = GetHeaderValue(headers, "x-client-version");
        }

        // 解析 AccessToken
        ExtractAccessToken(context);

        // Only the full parse logs, so the basic variant adds no debug output.
        if (parseClientInfo)
        {
            Log.Debug("[RequestContext] 解析完成 | TraceId: {TraceId} | RequestId: {RequestId} | TenantId: {TenantId} | UserId: {UserId}",
                context.TraceId, context.RequestId, context.TenantId, context.UserId);
        }

        return context;
    }

    /// <summary>
    /// 从 Authorization 头部解析 AccessToken
    /// </summary>
    private static void ExtractAccessToken(RequestContext context)
    {
        if (!string.IsNullOrEmpty(context.Authorization))
        {
            // The "Bearer " prefix is matched case-insensitively, so "bearer abc" yields "abc".
            // Any other scheme, such as "Basic xyz", is kept whole, and a bare "Bearer " yields an
            // empty string.
            context.AccessToken = context.Authorization.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase)
                ? context.Authorization[7..]
                : context.Authorization;
        }
    }

    /// <summary>
    /// 从 HttpContext 中提取客户端 IP 地址
    /// </summary>
    internal static (string? ClientIp, string? RealIp) GetClientIps(HttpContext httpContext)
    {
        // X-Forwarded-For: client, proxy1, proxy2
        var forwarded = httpContext.Request.Headers["X-Forwarded-For"].FirstOrDefault();
        // For a header of "a, b, c", RealIp is the first entry a and ClientIp is the last entry c.
        // If the last entry is blank, ClientIp falls back to RealIp.
        if (!string.IsNullOrEmpty(forwarded))
        {
            var ips = forwarded.Split(',');
            var realIp = NormalizeIpAddress(ips.FirstOrDefault()?.Trim());
            var clientIp = NormalizeIpAddress(ips.LastOrDefault()?.Trim()) ?? realIp;
            return (clientIp, realIp);
        }

        // Without X-Forwarded-For, an x-client-ip header supplies both values.
        var realIpHeader = httpContext.Request.Headers["x-client-ip"].FirstOrDefault();
        if (!string.IsNullOrEmpty(realIpHeader))
        {
            var ip = NormalizeIpAddress(realIpHeader);
            return (ip, ip);
        }

        // The socket address is used only when neither header is present, and both results are
        // null when it is missing too.
        var remoteIp = httpContext.Connection.RemoteIpAddress;
        if (remoteIp != null)
        {
            var ip = NormalizeIpAddress(remoteIp);
            return (ip, ip);
        }

        return (null, null);
    }

    /// <summary>
    /// 标准化 IP 地址字符串
    /// </summary>
    internal static string? NormalizeIpAddress(string? ipString)
    {
        if (string.IsNullOrWhiteSpace(ipString))
            return null;

        // A parseable address is re-rendered in canonical form, while an unparseable string is
        // returned as given rather than dropped.
        if (IPAddress.TryParse(ipString, out var ipAddress))
            return NormalizeIpAddress(ipAddress);

        return ipString;
    }

    /// <summary>
    /// 标准化 IPAddress 对象
    /// </summary>
    internal static string NormalizeIpAddress(IPAddress ipAddress)
    {
        // An IPv4 address carried in IPv6 form (::ffff: prefix) is turned back into dotted IPv4,
        // so one client yields one string whichever socket family it used.
        if (ipAddress.IsIPv4MappedToIPv6)
        {
            return ipAddress.MapToIPv4().ToString();
        }
        return ipAddress.ToString();
    }

    /// <summary>
    /// 尝试解析 Guid 字符串
    /// </summary>
    internal static Guid? TryParseGuid(string? value)
    {
        // Null, empty or non-GUID input all give null, which lets the callers chain alternatives
        // with ??.
        if (string.IsNullOrEmpty(value))
            return null;

        if (Guid.TryParse(value, out var guid))
            return guid;

        return null;
    }

    /// <summary>
    /// 从 HeaderDictionary 中获取头部值
    /// </summary>
    internal static string? GetHeaderValue(IHeaderDictionary headers, string key)
    {
        // ASP.NET Core header lookups ignore case. A missing header gives null, and a header with
        // several values gives only the first.
        if (!headers.TryGetValue(key, out var values))
            return null;
        return values.FirstOrDefault();
    }
}
