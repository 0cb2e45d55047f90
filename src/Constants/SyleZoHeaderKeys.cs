namespace SyleZo.Core.Constants;

/// <summary>
/// SyleZo 平台自定义请求头常量
/// </summary>
public static class SyleZoHeaderKeys
{
    // ---- 认证 ----
    /// <summary>应用 Token</summary>
    public const string AppToken = "x-app-token";

    /// <summary>应用 ID</summary>
    public const string AppId = "x-app-id";

    /// <summary>应用名称</summary>
    public const string AppName = "x-app-name";

    /// <summary>授权头</summary>
    public const string Authorization = "authorization";

    // ---- 用户 ----
    /// <summary>用户 ID</summary>
    public const string UserId = "x-user-id";

    /// <summary>用户名</summary>
    public const string UserName = "x-user-name";

    // ---- 调用溯源 ----
    /// <summary>调用来源（页面 / API / 定时任务）</summary>
    public const string CallSource = "x-call-source";

    /// <summary>操作动作</summary>
    public const string Action = "x-action";

    /// <summary>原始用户 ID（代操作场景）</summary>
    public const string OriginalUserId = "x-original-user-id";

    /// <summary>调用方服务名</summary>
    public const string CallerService = "x-caller-service";

    // ---- 链路追踪 ----
    /// <summary>链路追踪 ID</summary>
    public const string TraceId = "x-trace-id";

    /// <summary>Span ID</summary>
    public const string SpanId = "x-span-id";

    /// <summary>请求 ID</summary>
    public const string RequestId = "x-request-id";

    /// <summary>关联 ID</summary>
    public const string CorrelationId = "x-correlation-id";

    // ---- 租户 ----
    /// <summary>租户 ID</summary>
    public const string TenantId = "x-tenant-id";

    // ---- 客户端信息 ----
    /// <summary>客户端 IP</summary>
    public const string ClientIp = "x-client-ip";

    /// <summary>X-Forwarded-For</summary>
    public const string ForwardedFor = "X-Forwarded-For";

    /// <summary>X-Real-IP</summary>
    public const string RealIp = "X-Real-IP";

    /// <summary>用户代理</summary>
    public const string UserAgent = "user-agent";

    /// <summary>接受语言</summary>
    public const string AcceptLanguage = "accept-language";

    // ---- 超时控制 ----
    /// <summary>截止时间</summary>
    public const string Deadline = "x-deadline";

    /// <summary>超时毫秒数</summary>
    public const string TimeoutMs = "x-timeout-ms";

    // ---- 移动端 ----
    /// <summary>设备 ID</summary>
    public const string DeviceId = "x-device-id";

    /// <summary>平台（Android / iOS / Web）</summary>
    public const string Platform = "x-platform";

    /// <summary>客户端版本</summary>
    public const string ClientVersion = "x-client-version";
}
