/*
 * Decides, for a type marked for registration, which lifetime it gets and which service types it
 * is registered under. GetServiceLifetime maps the ISingleton, IScoped and ITransient marker
 * interfaces to a lifetime. GetValidInterfaces produces a sorted and filtered interface list.
 * GetServiceTypes, or GetGenericServiceTypes for open generic implementations, turns that list
 * into the final set according to the attribute's InjectionPattern through
 * ResolveServiceTypesCore. IsExcludedNamespace is a separate prefix test on the type's namespace.
 */
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using SyleZo.Core.DependencyInjection.Attributes;
using SyleZo.Core.DependencyInjection.Enums;
using SyleZo.Core.DependencyInjection.Extensions;
using SyleZo.Core.DependencyInjection.Interfaces;
using Microsoft.Extensions.DependencyInjection;

namespace SyleZo.Core.DependencyInjection.Extensions;

/// <summary>
/// 服务类型解析辅助类（DI Source Generator 模式用）
/// 解析顺序：生命周期优先（Singleton > Scoped > Transient）
/// </summary>
internal static class ServiceTypeResolver
{
    private const int HashSetPerformanceThreshold = 3;

    /// <summary>
    /// 根据类型标记接口确定生命周期（生命周期优先）
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    internal static ServiceLifetime? GetServiceLifetime(Type type)
    {
        ArgumentNullException.ThrowIfNull(type);

        // Checks run in this order, so a type implementing both IScoped and ITransient gets
        // Scoped; a type with no marker yields null.
        if (typeof(ISingleton).IsAssignableFrom(type))
            return ServiceLifetime.Singleton;
        if (typeof(IScoped).IsAssignableFrom(type))
            return ServiceLifetime.Scoped;
        if (typeof(ITransient).IsAssignableFrom(type))
            return ServiceLifetime.Transient;

        return null;
    }

    /// <summary>
    /// 根据注入模式确定要注册的服务类型列表
    /// </summary>
    internal static List<Type> GetServiceTypes(
        Type implementationType,
        List<Type> interfaces,
        InjectionAttribute attr)
    {
        ArgumentNullException.ThrowIfNull(implementationType);
        ArgumentNullException.ThrowIfNull(attr);

        // A null interface list is treated as empty, so FirstInterface then yields nothing and
        // Self or Default yields only the implementation type.
        return ResolveServiceTypesCore(
            implementationType,
            interfaces ?? new List<Type>(),
            attr.Pattern,
            includeSelf: true);
    }

    /// <summary>
    /// 泛型版本（接受已转换的 List）
    /// </summary>
    internal static List<Type> GetGenericServiceTypes(
        Type implementationType,
        List<Type> interfaces,
        InjectionAttribute attr)
    {
        ArgumentNullException.ThrowIfNull(implementationType);
        ArgumentNullException.ThrowIfNull(attr);

        // Only generic interfaces over the type's own parameters are kept, as their open definitions:
        // Repo<T> : IRepo<T> registers IRepo<>. GetInterfaces() on a definition yields IRepo<T>,
        // which the container cannot take as an open service type.
        var genericInterfaces = (interfaces ?? new List<Type>())
            .Where(i => i.IsGenericType && i.GetGenericArguments().SequenceEqual(implementationType.GetGenericArguments()))
            .Select(i => i.GetGenericTypeDefinition())
            .ToList();

        // With includeSelf true, the Default pattern for Repo<> implementing IRepo<T> yields
        // Repo<> and IRepo<>, both open definitions.
        return ResolveServiceTypesCore(implementationType, genericInterfaces, attr.Pattern, includeSelf: true);
    }

    /// <summary>
    /// 模式解析核心实现（含 includeSelf，生成代码始终自注册）
    /// </summary>
    private static List<Type> ResolveServiceTypesCore(
        Type implementationType,
        List<Type> interfaces,
        InjectionPattern pattern,
        bool includeSelf)
    {
        // Any pattern value not matched above falls through to the default arm. interfaces[0] is
        // whatever the caller put first, which for lists from GetValidInterfaces means first by
        // ordinal FullName, not first as declared on the class.
        return pattern switch
        {
            // Self: 仅注册自身类型
            // 用途：独立服务、不需要接口契约的类（如 Repository）
            // 效果：GetService<ConcreteType>() 可用，AddTransient<ConcreteType>()
            InjectionPattern.Self => new List<Type> { implementationType },

            // FirstInterface: 仅注册第一个实现的接口
            // 用途：特殊场景——只需要接口契约，不需要具体类型访问
            InjectionPattern.FirstInterface => interfaces.Count > 0
                ? new List<Type> { interfaces[0] }
                : new List<Type>(),

            // SelfWithFirstInterface: 注册 "Self + 第一个接口"
            // 用途：公共/业务类（有对应契约接口，如 FileService : IFileService）
            // 效果：
            //   - GetService<FileService>()    ✓ Self 直接访问
            //   - GetService<IFileService>()   ✓ Interface 回退
            // 两者解析到同一实例，可自由互换构造函数类型标注
            InjectionPattern.SelfWithFirstInterface =>
                BuildSelfWithFirstInterface(implementationType, interfaces),

            // ImplementedInterfaces: 仅注册所有已实现接口
            // 内部私有依赖请使用 IPrivateDependency 标记
            InjectionPattern.ImplementedInterfaces => interfaces.ToList(),

            // Default / "Default": 自注册 + 所有接口
            _ => includeSelf
                ? new[] { implementationType }.Concat(interfaces).ToList()
                : interfaces.ToList()
        };
    }

    /// <summary>
    /// 构建 Self + 第一个接口列表
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private static List<Type> BuildSelfWithFirstInterface(Type implementationType, List<Type> interfaces)
    {
        // 单次遍历：检测第一个接口是否与实现类型相同
        if (interfaces.Count == 0)
            return new List<Type> { implementationType };

        var firstInterface = interfaces[0];
        // The two can only be equal when the implementation type is itself an interface; returning
        // early keeps it from being listed twice.
        if (firstInterface == implementationType)
            return new List<Type> { implementationType };

        // 预分配精确容量，避免集合扩容
        var result = new List<Type>(2) { implementationType, firstInterface };
        return result;
    }

    /// <summary>
    /// 获取有效的接口列表（已排序、已过滤）
    /// </summary>
    internal static List<Type> GetValidInterfaces(Type type, InjectionAttribute attr)
    {
        ArgumentNullException.ThrowIfNull(type);
        ArgumentNullException.ThrowIfNull(attr);

        // 阶段1: 获取所有公共类型，排除内部私有依赖（框架基础设施）
        var validInterfaces = type.GetInterfaces()
            .Where(i => i != typeof(IPrivateDependency)
                    && !typeof(IPrivateDependency).IsAssignableFrom(i))
            .OrderBy(i => i.FullName, StringComparer.Ordinal)  // 使用 FullName 保证稳定排序
            .ToList();

        // 阶段2: 应用接口排除 + 泛型约束过滤
        var exceptInterfaces = attr.ExceptInterfaces;
        if (exceptInterfaces is { Length: > 0 })
        {
            // Entries that are not interfaces are ignored rather than rejected, and a null or
            // empty array skips filtering entirely.
            var validExceptInterfaces = attr.ExceptInterfaces
                .Where(t => t.IsInterface)
                .ToList();

            if (validExceptInterfaces.Count > 0)
            {
                bool IsInterfaceExcluded(Type interfaceType)
                {
                    foreach (var exceptType in validExceptInterfaces)
                    {
                        // An exact match removes one closed interface; an open definition such as
                        // IHandler<> removes every closed form, for example IHandler<Order> and
                        // IHandler<User>.
                        if (interfaceType == exceptType)
                            return true;
                        if (exceptType.IsGenericTypeDefinition && interfaceType.IsGenericType &&
                            interfaceType.GetGenericTypeDefinition() == exceptType)
                            return true;
                    }
                    return false;
                }

                validInterfaces = validInterfaces
                    .Where(i => !IsInterfaceExcluded(i))
                    .ToList();
            }
        }

        return validInterfaces;
    }

    /// <summary>
    /// 检查类型是否属于被排除的命名空间前缀
    /// </summary>
    internal static bool IsExcludedNamespace(Type type, string[] excludedNamespaces)
    {
        ArgumentNullException.ThrowIfNull(type);
        // A null or empty prefix list excludes nothing.
        if (excludedNamespaces is not { Length: > 0 })
            return false;

        var ns = type.Namespace ?? string.Empty;
        // Matching is a case-insensitive prefix test, so "App.Test" also matches
        // "App.Testing.Tools". Empty prefixes are skipped, and a type in the global namespace
        // never matches.
        return excludedNamespaces.Any(prefix =>
            !string.IsNullOrEmpty(prefix) && ns.StartsWith(prefix, StringComparison.OrdinalIgnoreCase));
    }
}
