using SyleZo.Core.Constants;
using Microsoft.AspNetCore.Http;

namespace SyleZo.Core.Http;

/// <summary>
/// RequestContext 的工厂方法部分
/// </summary>
public partial record RequestContext
{
    /// <summary>
    /// 从 HttpContext 创建 RequestContext
    /// <para>
    /// 委托给 <see cref="RequestContextParsing.FromHttpContext"/>。
    /// </para>
    /// </summary>
    public static RequestContext FromHttpContext(HttpContext httpContext) =>
        RequestContextParsing.FromHttpContext(httpContext);

    /// <summary>
    /// 从 HttpContext 创建 RequestContext（基础版本）
    /// <para>
    /// 委托给 <see cref="RequestContextParsing.FromHttpContextBasic"/>。
    /// </para>
    /// </summary>
    public static RequestContext FromHttpContextBasic(HttpContext httpContext) =>
        RequestContextParsing.FromHttpContextBasic(httpContext);
}
