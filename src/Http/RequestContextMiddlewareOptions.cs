using System;
using System.Collections.Generic;
using SyleZo.Core.Configuration;
using Microsoft.AspNetCore.Http;

namespace SyleZo.Core.Http;

/// <summary>
/// RequestContext 中间件配置选项
/// </summary>
public class RequestContextMiddlewareOptions : IConfigurableOptions
{
    /// <summary>
    /// 配置节名称
    /// </summary>
    public const string SectionName = "RequestContextMiddleware";

    /// <summary>
    /// 排除的路径列表（不设置上下文）
    /// </summary>
    public HashSet<string> ExcludePaths { get; } = new(StringComparer.OrdinalIgnoreCase)
    {
        "/health",
        "/metrics"
    };
    /// <summary>
    /// 是否使用前缀匹配（默认 true："api/" 匹配 "api/user"）
    /// </summary>
    public bool UsePrefixMatching { get; set; } = true;

    /// <summary>
    /// 是否启用日志记录
    /// </summary>
    public bool EnableLogging { get; set; } = true;

    /// <summary>
    /// 是否解析客户端信息（IP、User-Agent 等）
    /// </summary>
    public bool ParseClientInfo { get; set; } = true;
 }
