using Microsoft.AspNetCore.Http;

namespace SyleZo.Core.MultiTenancy;

/// <summary>
/// 租户解析器接口
/// </summary>
/// <remarks>
/// 从 HTTP 请求中解析租户信息。支持多种解析策略：
/// Header、Subdomain、Route、JWT Claim、QueryString。
/// </remarks>
public interface ITenantResolver
{
    /// <summary>
    /// 从 HTTP 上下文解析租户 ID
    /// </summary>
    /// <param name="context">HTTP 上下文</param>
    /// <returns>租户 ID（null 表示宿主模式）</returns>
    Task<String?> ResolveTenantIdAsync(HttpContext context);
}
