namespace SyleZo.Core.Auth;

/// <summary>
/// 应用上下文访问器接口
/// </summary>
public interface IAppContextAccessor
{
    /// <summary>
    /// 获取或设置当前应用信息
    /// </summary>
    AppInfo? Current { get; set; }
}
