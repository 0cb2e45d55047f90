using Microsoft.AspNetCore.Http;

namespace SyleZo.Core.MultiTenancy;

/// <summary>
/// 默认租户解析器实现
/// </summary>
sealed class DefaultTenantResolver : ITenantResolver
{
    /// <summary>
    /// 租户 ID HTTP 请求头名称
    /// </summary>
    public const string TenantHeader = "X-Tenant-Id";

    /// <summary>
    /// 租户声明名称
    /// </summary>
    public const string TenantClaim = "tenant_id";

    /// <summary>
    /// Sources are tried in a fixed order: header, then claim, then subdomain. The first non-blank
    /// value wins, and a blank header falls through to the next source.
    /// </summary>
    public Task<string?> ResolveTenantIdAsync(Microsoft.AspNetCore.Http.HttpContext context)
    {
        // 1. 优先从请求头解析
        if (context.Request.Headers.TryGetValue(TenantHeader, out var tenantId))
        {
            var value = tenantId.FirstOrDefault();
            if (!string.IsNullOrWhiteSpace(value))
            {
                return Task.FromResult<string?>(value);
            }
        }

        // 2. 从已认证用户的声明中解析
        if (context.User.Identity?.IsAuthenticated == true)
        {
            // The library's user JWTs carry the tenant as "etur:tenant_id"; app tokens as "tenant_id"
            var claimTenantId = context.User.FindFirst(TenantClaim)?.Value
                ?? context.User.FindFirst(Auth.SyleZoClaimTypes.TenantId)?.Value;
            if (!string.IsNullOrWhiteSpace(claimTenantId))
            {
                return Task.FromResult<string?>(claimTenantId);
            }
        }

        // 3. 从域名子域名解析（如 tenant1.example.com）
        var host = context.Request.Host.Host;
        // For "tenant1.example.com", dotIndex is 7 and the subdomain is "tenant1". A "www" prefix
        // and hosts without a dot, such as "localhost", yield nothing.
        var dotIndex = host.IndexOf('.');
        // An IP address such as 127.0.0.1 has dots but no subdomain
        if (dotIndex > 0 && !System.Net.IPAddress.TryParse(host, out _))
        {
            var subdomain = host[..dotIndex];
            if (!string.IsNullOrWhiteSpace(subdomain) && !subdomain.Equals("www", StringComparison.OrdinalIgnoreCase))
            {
                return Task.FromResult<string?>(subdomain);
            }
        }

        // 4. 都无法解析，返回 null（将视为 Host 模式）
        return Task.FromResult<string?>(null);
    }
}
