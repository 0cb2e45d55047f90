using Microsoft.Extensions.DependencyInjection;

namespace SyleZo.Core.DependencyInjection.Extensions;

/// <summary>
/// <see cref="IServiceProvider"/> 的扩展方法。
/// </summary>
/// <remarks>
/// <para><strong>命名服务解析</strong></para>
/// <para>
/// 当服务通过 <c>[Injection("name")]</c> 或 Options 的 <c>WithKeyedSingleton</c> 等方式注册为命名服务时，
/// 可使用本类提供的方法进行类型安全的解析。
/// </para>
///
/// <para><strong>服务解析方法对比</strong></para>
/// <list type="table">
///   <listheader>
///     <term>方法</term>
///     <description>说明</description>
///   </listheader>
///   <item>
///     <term><see cref="GetRequiredNamedService{T}"/></term>
///     <description>类型安全解析（推荐）</description>
///   </item>
///   <item>
///     <term><see cref="GetRequiredNamedService(System.Type,string)"/></term>
///     <description>运行时类型解析</description>
///   </item>
///   <item>
///     <term><see cref="GetNamedService{T}"/></term>
///     <description>类型安全解析（可选返回 null）</description>
///   </item>
///   <item>
///     <term><see cref="GetNamedServices{T}"/></term>
///     <description>获取所有同名同类型的服务</description>
///   </item>
///   <item>
///     <term><see cref="TryGetService{T}(System.IServiceProvider, out T)"/></term>
///     <description>类型安全尝试解析服务</description>
///   </item>
///   <item>
///     <term><see cref="TryGetService(System.IServiceProvider, System.Type, out object?)"/></term>
///     <description>运行时类型尝试解析服务</description>
///   </item>
///   <item>
///     <term><see cref="CreateInstance{T}()"/></term>
///     <description>无参工厂方法</description>
///   </item>
///   <item>
///     <term><see cref="CreateInstance{T}(object[])"/></term>
///     <description>带参工厂方法</description>
///   </item>
/// </list>
/// </remarks>
public static class ServiceProviderExtensions
{
    /// <summary>
    /// 根据类型和名称解析命名服务（可选返回 null）。
    /// </summary>
    public static T? GetNamedService<T>(this IServiceProvider serviceProvider, string key)
        where T : class
    {
        ArgumentNullException.ThrowIfNull(serviceProvider);
        ArgumentException.ThrowIfNullOrEmpty(key);

        // A registration under this key whose instance is not a T yields null here instead of an
        // exception, because of the "as" cast.
        return serviceProvider.GetKeyedService(typeof(T), key) as T;
    }

    /// <summary>
    /// 根据类型和名称解析命名服务（强制返回非 null）。
    /// 未注册时抛出 <see cref="InvalidOperationException"/>。
    /// </summary>
    public static T GetRequiredNamedService<T>(this IServiceProvider serviceProvider, string key)
        where T : class
    {
        ArgumentNullException.ThrowIfNull(serviceProvider);
        ArgumentException.ThrowIfNullOrEmpty(key);

        // The same message covers both a missing key and an instance that is not a T, since the
        // "as" cast turns either into null.
        return serviceProvider.GetKeyedService(typeof(T), key) as T
            ?? throw new InvalidOperationException($"命名服务 {typeof(T).Name} (key: {key}) 未注册");
    }

    /// <summary>
    /// 根据类型和名称解析命名服务（强制返回非 null，运行时类型版本）。
    /// 未注册时抛出 <see cref="InvalidOperationException"/>。
    /// </summary>
    public static object GetRequiredNamedService(this IServiceProvider serviceProvider, Type serviceType, string key)
    {
        ArgumentNullException.ThrowIfNull(serviceProvider);
        ArgumentNullException.ThrowIfNull(serviceType);
        ArgumentException.ThrowIfNullOrEmpty(key);

        // No cast happens here, so whatever object is registered under the key is returned as is.
        return serviceProvider.GetKeyedService(serviceType, key)
            ?? throw new InvalidOperationException($"命名服务 {serviceType.Name} (key: {key}) 未注册");
    }

    /// <summary>
    /// 获取所有同名同类型的命名服务。
    /// </summary>
    public static IEnumerable<T> GetNamedServices<T>(this IServiceProvider serviceProvider, string key)
        where T : class
    {
        ArgumentNullException.ThrowIfNull(serviceProvider);
        ArgumentException.ThrowIfNullOrEmpty(key);

        // The "?? []" guarantees callers never enumerate null; with no matching registrations the
        // result is empty.
        return serviceProvider.GetKeyedServices<T>(key) ?? [];
    }

    /// <summary>
    /// 尝试解析服务，安全处理未注册场景（类型安全版）。
    /// </summary>
    public static bool TryGetService<T>(this IServiceProvider serviceProvider, out T? service)
        where T : class
    {
        ArgumentNullException.ThrowIfNull(serviceProvider);

        // Returning false only means the provider gave null; exceptions from building the
        // service's own dependencies still propagate.
        service = serviceProvider.GetService<T>();
        return service is not null;
    }

    /// <summary>
    /// 尝试解析服务，安全处理未注册场景（运行时类型版）。
    /// </summary>
    public static bool TryGetService(this IServiceProvider serviceProvider, Type serviceType, out object? service)
    {
        ArgumentNullException.ThrowIfNull(serviceProvider);
        ArgumentNullException.ThrowIfNull(serviceType);

        service = serviceProvider.GetService(serviceType);
        return service is not null;
    }

    /// <summary>
    /// 根据类型创建实例（无参数）。
    /// </summary>
    public static T CreateInstance<T>(this IServiceProvider serviceProvider) where T : class
    {
        ArgumentNullException.ThrowIfNull(serviceProvider);

        // T itself need not be registered; only its constructor parameters are resolved from the
        // provider.
        return ActivatorUtilities.CreateInstance<T>(serviceProvider);
    }

    /// <summary>
    /// 根据类型创建实例（带参数）。
    /// </summary>
    public static T CreateInstance<T>(this IServiceProvider serviceProvider, params object?[] parameters) where T : class
    {
        ArgumentNullException.ThrowIfNull(serviceProvider);

        // Arguments in parameters are matched to constructor parameters by type before the
        // provider is asked, so an explicit argument takes precedence over a registered service of
        // the same type.
        return ActivatorUtilities.CreateInstance<T>(serviceProvider, parameters);
    }
}
