namespace SyleZo.Core.Http;

/// <summary>
/// 请求上下文访问器接口
/// </summary>
public interface IRequestContextAccessor
{
    /// <summary>
    /// 当前请求上下文
    /// </summary>
    RequestContext? Current { get; set; }
}
