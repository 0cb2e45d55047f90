namespace SyleZo.Core.Exceptions;

/// <summary>
/// 错误码类型标记特性 - 标记枚举为错误码类型
/// </summary>
/// <remarks>
/// <para>
/// 使用此特性标记的枚举可以被 <see cref="ErrorCodeRegistry.RegisterFromAssembly"/>
/// 自动扫描和注册。
/// </para>
/// <para>
/// 使用示例：
/// <code>
/// [ErrorCodeType]
/// public enum OrderErrorCode
/// {
///     [ErrorCodeItemMetadata("订单未找到")]
///     NotFound = 90004201,
///     [ErrorCodeItemMetadata("订单创建失败")]
///     CreateFailed = 90004202
/// }
/// </code>
/// </para>
/// </remarks>
[AttributeUsage(AttributeTargets.Class | AttributeTargets.Struct | AttributeTargets.Enum, AllowMultiple = false, Inherited = true)]
public class ErrorCodeTypeAttribute : Attribute
{
    /// <summary>
    /// 错误码类型名称
    /// </summary>
    public string? Name { get; set; }

    /// <summary>
    /// 错误码类型说明
    /// </summary>
    public string? Description { get; set; }
}

/// <summary>
/// 错误码条目元数据特性 - 提供错误消息和 HTTP 状态码
/// </summary>
/// <remarks>
/// <para>
/// 使用此特性标记错误码枚举的每个字段，为错误码提供权威的错误消息和状态码。
/// </para>
/// <example>
/// 使用示例：
/// <code>
/// [ErrorCodeType]
/// public enum OrderErrorCode
/// {
///     [ErrorCodeItemMetadata("订单未找到", StatusCode = 404)]
///     NotFound = 90004201,
///     [ErrorCodeItemMetadata("订单已取消", StatusCode = 400, Description = "客户取消订单")]
///     Cancelled = 90004206
/// }
/// </code>
/// </example>
/// </remarks>
[AttributeUsage(AttributeTargets.Field, AllowMultiple = false, Inherited = true)]
public class ErrorCodeItemMetadataAttribute(string errorMessage) : Attribute
{
    /// <summary>
    /// 错误消息 - 权威数据源，用于 API 响应和日志
    /// </summary>
    public string ErrorMessage { get; } = Ensure.NotNull(errorMessage);

    /// <summary>
    /// 错误码代码 - 用于定义实际的错误码值
    /// </summary>
    public object? ErrorCode { get; set; }

    /// <summary>
    /// 格式化字符串的参数
    /// </summary>
    public object?[]? Args { get; set; }

    /// <summary>
    /// 详细说明 - 用于开发文档和调试
    /// </summary>
    public string? Description { get; set; }

    /// <summary>
    /// 建议的 HTTP 状态码 - 供 ToException 扩展方法使用
    /// </summary>
    public int StatusCode { get; set; } = 400;
}
