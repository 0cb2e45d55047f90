using SyleZo.Core.Constants;
namespace SyleZo.Core.Http;

/// <summary>
/// HTTP 请求上下文
/// <para>
/// 封装可传递的 HTTP 请求头信息(认证、链路追踪、网关信息等)。
/// 使用 record + with 替代手动 Clone,保持简洁。
/// </para>
/// </summary>
public partial record RequestContext : IRequestContextInfo
{
    #region 认证与授权

    /// <summary>
    /// 访问令牌（原始 Token，仅内部使用）
    /// </summary>
    /// <remarks>
    /// Token 为敏感信息，不会通过 <see cref="ToHeaders"/> 传播到下游服务。
    /// </remarks>
    public string? AccessToken { get; set; }

    /// <summary>
    /// 脱敏后的 Authorization 头
    /// </summary>
    public string? Authorization { get; set; }

    #endregion

    #region 链路追踪

    /// <summary>
    /// 追踪 ID（用于关联整个请求链路）
    /// </summary>
    public string? TraceId { get; set; }

    /// <summary>
    /// 请求 ID（用于识别单次请求）
    /// </summary>
    public string? RequestId { get; set; }

    /// <summary>
    /// 关联 ID（用于关联相关请求）
    /// </summary>
    public string? CorrelationId { get; set; }

    /// <summary>
    /// 跨度 ID（用于识别服务调用中的子操作）
    /// <para>
    /// 当 HTTP 客户端发起跨服务调用时，用于标识当前调用在分布式链路中的位置。
    /// </para>
    /// </summary>
    public string? SpanId { get; set; }

    #endregion

    #region 用户与租户

    /// <summary>
    /// 租户 ID
    /// </summary>
    /// <remarks>支持从应用层传入或从请求头获取</remarks>
    public Guid? TenantId { get; set; }

    /// <summary>
    /// 用户 ID
    /// </summary>
    /// <remarks>支持从应用层传入或从请求头获取</remarks>
    public Guid? UserId { get; set; }

    #endregion

    #region 应用与服务

    /// <summary>
    /// 调用服务名称
    /// </summary>
    public string? CallerService { get; set; }

    /// <summary>
    /// 应用令牌
    /// </summary>
    public string? AppToken { get; set; }

    #endregion

    #region 网络信息

    /// <summary>
    /// 客户端 IP 地址
    /// </summary>
    public string? ClientIp { get; set; }

    /// <summary>
    /// 真实 IP 地址（代理场景下使用）
    /// </summary>
    public string? RealIp { get; set; }

    /// <summary>
    /// 语言区域设置
    /// </summary>
    public string? AcceptLanguage { get; set; }

    /// <summary>
    /// 浏览器 User-Agent
    /// </summary>
    public string? UserAgent { get; set; }

    #endregion

    #region 设备与客户端

    /// <summary>
    /// 设备标识
    /// </summary>
    public string? DeviceId { get; set; }

    /// <summary>
    /// 客户端平台
    /// </summary>
    public string? Platform { get; set; }

    /// <summary>
    /// 客户端版本
    /// </summary>
    public string? ClientVersion { get; set; }

    #endregion

    #region 计算属性

    /// <summary>
    /// The explicit interface form exposes the Guids as text; null stays null instead of becoming
    /// an empty string.
    /// </summary>
    string? IRequestContextInfo.UserId => UserId?.ToString();

    string? IRequestContextInfo.TenantId => TenantId?.ToString();

    /// <summary>
    /// 是否为认证请求(包含 Authorization 或 AppToken)
    /// </summary>
    public bool IsAuthenticated => !string.IsNullOrEmpty(Authorization) || !string.IsNullOrEmpty(AppToken);

    /// <summary>
    /// 自定义请求头列表（用于存储业务方自定义的请求头）
    /// </summary>
    /// <remarks>
    /// <para>业务方可以通过此属性添加自定义请求头，这些请求头会通过 <see cref="ToHeaders"/></para>
    /// <para>合并到请求头中，并在跨服务调用时保持传递。</para>
    /// </remarks>
    /// <example>
    /// <code>
    /// // 添加自定义请求头
    /// context.CustomHeaders["X-Custom-Header"] = "custom-value";
    /// context.CustomHeaders["X-Business-Tag"] = "premium-customer";
    /// </code>
    /// </example>
    public Dictionary<string, string> CustomHeaders { get; private set; } = new();

    #endregion

    #region 方法

    /// <summary>
    /// 深拷贝当前上下文,创建一个新的 RequestContext 实例
    /// <para>
    /// 使用 record 的 with 关键字实现,
    /// CustomHeaders 字典手动深拷贝以避免共享引用。
    /// </para>
    /// </summary>
    /// <returns>新的 RequestContext 实例,包含相同的数据但不共享引用</returns>
    public RequestContext DeepCopy()
    {
        // with 表达式浅拷贝所有标量属性
        var copy = this with { };
        // 手动深拷贝 CustomHeaders 字典
        copy.CustomHeaders = new Dictionary<string, string>();
        foreach (var kvp in CustomHeaders)
            copy.CustomHeaders[kvp.Key] = kvp.Value;
        return copy;
    }

    /// <summary>
    /// 转换为 HTTP 请求头字典（用于传递到下游服务）
    /// </summary>
    /// <remarks>
    /// <para><b>传播内置字段 + CustomHeaders</b>，使得上下文变更在跨服务链路透传</para>
    /// <para>业务自定义 CustomHeaders 通过 TryAdd 合并，避免内置项被覆盖</para>
    /// </remarks>
    /// <returns>请求头字典（包含内置字段与自定义字段）</returns>
    public Dictionary<string, string> ToHeaders()
    {
        // 16 leaves room for the 13 built-in headers, avoiding a resize in the common case.
        var headers = new Dictionary<string, string>(16 + CustomHeaders.Count);

        // AccessToken is never emitted; only the Authorization value is passed on.
        AddIfNotEmpty(headers, "authorization", Authorization);
        AddIfNotEmpty(headers, "x-trace-id", TraceId);
        AddIfNotEmpty(headers, "x-request-id", RequestId);
        AddIfNotEmpty(headers, "x-correlation-id", CorrelationId);
        AddIfNotEmpty(headers, "x-tenant-id", TenantId?.ToString());
        AddIfNotEmpty(headers, "x-user-id", UserId?.ToString());
        AddIfNotEmpty(headers, "x-caller-service", CallerService);
        AddIfNotEmpty(headers, "x-app-token", AppToken);
        // ClientIp wins when set; RealIp is used only when ClientIp is null, and an empty ClientIp
        // suppresses the header entirely.
        AddIfNotEmpty(headers, "x-client-ip", ClientIp ?? RealIp);
        AddIfNotEmpty(headers, "accept-language", AcceptLanguage);
        AddIfNotEmpty(headers, "x-device-id", DeviceId);
        AddIfNotEmpty(headers, "x-platform", Platform);
        AddIfNotEmpty(headers, "x-client-version", ClientVersion);

        // 保留自定义 CustomHeaders
        foreach (var kvp in CustomHeaders)
            headers.TryAdd(kvp.Key, kvp.Value);

        return headers;
    }

    private static void AddIfNotEmpty(Dictionary<string, string> dict, string key, string? value)
    {
        // Empty and null values both skip the header; whitespace-only values are still sent.
        if (!string.IsNullOrEmpty(value))
            dict[key] = value;
    }

    #endregion
}
