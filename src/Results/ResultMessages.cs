namespace SyleZo.Core.Results;

/// <summary>
/// 响应消息常量 (与 HTTP 状态码解耦)
/// </summary>
public static class ResultMessages
{
    /// <summary>
    /// 操作成功
    /// </summary>
    public const string Success = "Success";

    /// <summary>
    /// 操作失败
    /// </summary>
    public const string OperationFailed = "操作失败";

    /// <summary>
    /// 未授权
    /// </summary>
    public const string Unauthorized = "未授权访问";

    /// <summary>
    /// 禁止访问
    /// </summary>
    public const string Forbidden = "禁止访问";

    /// <summary>
    /// 资源不存在
    /// </summary>
    public const string NotFound = "资源不存在";

    /// <summary>
    /// 请求参数错误
    /// </summary>
    public const string BadRequest = "参数验证失败";

    /// <summary>
    /// 服务器内部错误
    /// </summary>
    public const string InternalError = "服务器内部错误";
}
