namespace SyleZo.Core.DependencyInjection.Enums;

/// <summary>
/// 服务类型注入模式
/// </summary>
public enum InjectionPattern
{
    /// <summary>
    /// 注册所有支持的服务类型
    /// </summary>
    All = 0,

    /// <summary>
    /// 仅注册实现类本身
    /// </summary>
    Self = 1,

    /// <summary>
    /// 仅注册第一个接口类型
    /// </summary>
    FirstInterface = 2,

    /// <summary>
    /// 注册实现类本身和第一个接口类型
    /// </summary>
    SelfWithFirstInterface = 3,

    /// <summary>
    /// 仅注册实现的接口类型
    /// </summary>
    ImplementedInterfaces = 4
}
