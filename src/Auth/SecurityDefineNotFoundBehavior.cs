namespace SyleZo.Core.Auth;

/// <summary>
/// 安全定义未找到时的处理行为
/// </summary>
public enum SecurityDefineNotFoundBehavior
{
    /// <summary>
    /// 放行请求 - 继续执行后续处理逻辑
    /// </summary>
    Succeed,

    /// <summary>
    /// 拒绝请求 - 返回 403 禁止访问响应
    /// </summary>
    Fail
}
