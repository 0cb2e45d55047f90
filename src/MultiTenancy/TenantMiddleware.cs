using Microsoft.AspNetCore.Http;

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
    public async Task InvokeAsync(Microsoft.AspNetCore.Http.HttpContext context,
        ITenantContext tenantContext,
        ITenantResolver tenantResolver,
        ITenantStore tenantStore)
    {
        // 1. 解析租户ID
        var tenantId = await tenantResolver.ResolveTenantIdAsync(context);

        // 2. 查询租户信息
        if (!string.IsNullOrWhiteSpace(tenantId))
        {
            var tenantInfo = await tenantStore.GetByIdAsync(tenantId);

            if (tenantInfo != null)
            {
                // 3. 检查租户是否已过期或被禁用
                if (!tenantInfo.IsActive || tenantInfo.IsExpired)
                {
                    // 取消请求并返回403
                    context.Response.StatusCode = StatusCodes.Status403Forbidden;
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
