using System;

namespace SyleZo.Core.DependencyInjection.Attributes;

/// <summary>
/// 装饰器模式特性
/// 用于标记装饰器类，支持多层装饰
/// 
/// 用法 (Source Generator 模式):
/// <code>
/// [Injection]
/// [Decorator(typeof(IMyService), Order = 1)]
/// public class MyServiceDecorator(IMyService inner) : IMyService
/// {
/// }
/// </code>
/// </summary>
[AttributeUsage(AttributeTargets.Class, AllowMultiple = true, Inherited = false)]
public class DecoratorAttribute : Attribute
{

    /// <summary>
    /// 要装饰的服务接口类型
    /// </summary>
    public Type ServiceType { get; }

    /// <summary>
    /// 装饰顺序（值越小越先执行，默认100）
    /// 
    /// 推荐范围:
    /// - 0-99: 日志、监控、指标
    /// - 100-199: 缓存、事务
    /// - 200-299: 业务增强
    /// - 300+: 其他
    /// 
    /// 例: [Decorator(IUserService, Order=10)]
    ///     [Decorator(IUserService, Order=20)]
    /// </summary>
    public int Order { get; set; } = 100;

    /// <summary>
    /// 构造函数
    /// </summary>
    /// <param name="serviceType">要装饰的服务接口类型</param>
    public DecoratorAttribute(Type serviceType)
    {
        ArgumentNullException.ThrowIfNull(serviceType);

        // Only interfaces are accepted. The error message names the rejected kind as class, value
        // type or other.
        if (!serviceType.IsInterface)
            throw new ArgumentException(
                $"ServiceType 必须是接口类型，当前类型: {serviceType.Name}（{(serviceType.IsClass ? "类" : serviceType.IsValueType ? "值类型" : "其他类型")}）",
                nameof(serviceType));

        // Set only after validation, so a constructed attribute always holds an interface type.
        ServiceType = serviceType;
    }
}
