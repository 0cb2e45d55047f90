using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Options;

namespace SyleZo.Core.MultiTenancy;

/// <summary>
/// 多租户识别中间件
/// </summary>
/// <remarks>
/// 职责：
/// 1. 从请求中解析租户ID
/// 2. 从租户存储获取完整租户信息
/// 3. 设置租户上下文
/// </remarks>
sealed class TenantMiddleware(
    RequestDelegate next)
{
    /// <summary>
    /// Scoped services are taken as InvokeAsync parameters so they are resolved per request.
    /// </summary>
    public async Task InvokeAsync(Microsoft.AspNetCore.Http.HttpContext context,
        ITenantContext tenantContext,
        ITenantResolver tenantResolver,
        ITenantStore tenantStore,
        IOptions<MultiTenancyOptions> options)
    {
        // With tenancy turned off the request passes on untouched
        if (!options.Value.Enabled)
        {
            await next(context);
            return;
        }

        // 1. 解析租户ID
        var tenantId = await tenantResolver.ResolveTenantIdAsync(context);

        // 2. 查询租户信息
        if (!string.IsNullOrWhiteSpace(tenantId))
        {
            // Tenant ids are Guids; any other value (a subdomain, say) is a tenant code
            var tenantInfo = Guid.TryParse(tenantId, out _)
                ? await tenantStore.GetByIdAsync(tenantId)
                : await tenantStore.GetByCodeAsync(tenantId);

            // An id or code the store does not know leaves the request in Host mode rather than
            // rejecting it.
            if (tenantInfo != null)
            {
                // 3. 检查租户是否已过期或被禁用
                if (!tenantInfo.IsActive || tenantInfo.IsExpired)
                {
                    // 取消请求并返回403
                    context.Response.StatusCode = StatusCodes.Status403Forbidden;
                    // When a tenant is both inactive and expired, the expired message is the one
                    // written. The pipeline stops here without calling next.
                    await context.Response.WriteAsync(
                        tenantInfo.IsExpired ? "租户已过期" : "租户已被禁用");
                    return;
                }

                // 4. 设置租户上下文
                tenantContext.SetTenant(tenantInfo);
            }
        }

        // 5. 继续执行后续中间件
        await next(context);
    }
}
