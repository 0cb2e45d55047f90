using SyleZo.Core.DependencyInjection.Enums;

namespace SyleZo.Core.DependencyInjection.Attributes;

/// <summary>
/// 依赖注入特性
/// 用于标记需要 Source Generator 自动注册的类
///
/// 用法:
/// <code>
/// [Injection]                // 自动检测生命周期类型
/// public class MyService { }
///
/// [Injection(Action = InjectionAction.Replace, Pattern = InjectionPattern.Self)]
/// public sealed class DbUserRepository { } // 替换 InMemoryUserRepository
///
/// [Injection(Named = "Primary", Order = 10)]
/// public class MyService : IMyService { }
/// </code>
///
/// 提示: 当 Order 相同时，Source Generator 按类型全限定名排序保证确定性。
/// </summary>
[AttributeUsage(AttributeTargets.Class, AllowMultiple = false, Inherited = false)]
public class InjectionAttribute : Attribute
{
    /// <summary>注入动作</summary>
    public InjectionAction Action { get; set; }

    /// <summary>注册模式</summary>
    public InjectionPattern Pattern { get; set; }

    /// <summary>注册名称（用于命名服务区分，属性值为空时 SG 使用类名）</summary>
    public string Named { get; set; }

    /// <summary>注册顺序（值越小越早注册）</summary>
    public int Order { get; set; }

    /// <summary>
    /// 替换行为（Replace 时使用）
    /// </summary>
    public ReplaceMode ReplaceBehavior { get; set; }

    /// <summary>
    /// 不注册的接口类型（支持开放泛型接口定义）
    /// </summary>
    public Type[] ExceptInterfaces { get; set; } = Array.Empty<Type>();
}
