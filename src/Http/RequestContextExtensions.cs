using System.Diagnostics.CodeAnalysis;
using SyleZo.Core.Exceptions;
using Microsoft.AspNetCore.Http;

namespace SyleZo.Core.Http;

/// <summary>
/// HttpContext 的 RequestContext 扩展方法
/// </summary>
public static class RequestContextExtensions
{
    private const string RequestContextKey = "SyleZo.RequestContext";

    /// <summary>
    /// 设置 RequestContext 到 HttpContext.Items 中
    /// </summary>
    /// <param name="httpContext">HTTP 上下文</param>
    /// <param name="context">RequestContext 实例</param>
    public static void SetRequestContext(this HttpContext httpContext, RequestContext context)
    {
        Throw.IfNull(httpContext);

        // This overwrites any earlier context. A null context is stored, and later reads then
        // return null.
        httpContext.Items[RequestContextKey] = context;
    }

    /// <summary>
    /// 从 HttpContext.Items 中获取 RequestContext
    /// </summary>
    /// <param name="httpContext">HTTP 上下文</param>
    /// <returns>RequestContext 实例，如果不存在则返回 null</returns>
    public static RequestContext? GetRequestContext(this HttpContext httpContext)
    {
        Throw.IfNull(httpContext);

        if (httpContext.Items.TryGetValue(RequestContextKey, out var value))
        {
            // Items lives per request. A value of another type under this key reads as null.
            return value as RequestContext;
        }

        return null;
    }

    /// <summary>
    /// 尝试从 HttpContext.Items 中获取 RequestContext
    /// </summary>
    /// <param name="httpContext">HTTP 上下文</param>
    /// <param name="context">输出的 RequestContext 实例</param>
    /// <returns>是否成功获取</returns>
    public static bool TryGetRequestContext(this HttpContext httpContext, [NotNullWhen(true)] out RequestContext? context)
    {
        Throw.IfNull(httpContext);

        // This returns false both when the key is missing and when the stored value isn't a
        // RequestContext, including a stored null.
        if (httpContext.Items.TryGetValue(RequestContextKey, out var value))
        {
            if (value is RequestContext ctx)
            {
                context = ctx;
                return true;
            }
        }

        context = null;
        return false;
    }
}
