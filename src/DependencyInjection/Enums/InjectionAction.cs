namespace SyleZo.Core.DependencyInjection.Enums;

/// <summary>
/// 服务注册操作类型
/// </summary>
public enum InjectionAction
{
    /// <summary>
    /// 添加服务（默认）
    /// </summary>
    Add = 0,

    /// <summary>
    /// 尝试添加服务（如果已存在则跳过）
    /// </summary>
    TryAdd = 1,

    /// <summary>
    /// 替换已存在的服务
    /// </summary>
    Replace = 2
}
