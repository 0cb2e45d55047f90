/*
 * Turns the service types found for an implementation type into ServiceDescriptor entries in an
 * IServiceCollection, following the attribute's Add, TryAdd or Replace action, its replace mode,
 * an optional name used as a service key, and open generic definitions. Decorator registration
 * works on whatever the collection already holds. It removes each matching descriptor and adds a
 * factory descriptor that builds the original implementation and wraps it in the decorator chain.
 * For that reason RegisterDecorators has to run after the services it decorates are registered;
 * otherwise it finds nothing and skips them. The only shared state is the static decorator
 * constructor cache, which is keyed by the concrete decorator type and used by every container
 * built in the process.
 */
using System.Collections.Concurrent;
using System.Linq;
using System.Reflection;

using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;

using SyleZo.Core.DependencyInjection.Attributes;
using SyleZo.Core.DependencyInjection.Enums;
using SyleZo.Core.Logging;

namespace SyleZo.Core.DependencyInjection.Extensions;

/// <summary>
/// 服务注册逻辑处理类（内部使用）。
/// </summary>
internal static class ServiceRegistration
{
    /// <summary>
    /// 构造函数缓存，用于装饰器创建优化。
    /// </summary>
    private static readonly ConcurrentDictionary<Type, ConstructorInfo> _decoratorConstructorCache = new();

    /// <summary>
    /// 注册服务到依赖注入容器。
    /// </summary>
    internal static void RegisterServices(
        IServiceCollection services,
        Type implementationType,
        List<Type> serviceTypes,
        ServiceLifetime lifetime,
        InjectionAttribute attr,
        bool enableNamedServices,
        bool enableLogging = false)
    {
        ArgumentNullException.ThrowIfNull(services);
        ArgumentNullException.ThrowIfNull(implementationType);
        ArgumentNullException.ThrowIfNull(attr);

        // A null or empty list is not an error. Nothing is registered, and a warning is logged
        // only when logging is on.
        if (serviceTypes == null || serviceTypes.Count == 0)
        {
            if (enableLogging)
            {
                Log.Warning("[DependencyInjection] 类型 {Type} 没有可注册的服务类型，跳过注册", implementationType.Name);
            }
            return;
        }

        if (enableLogging)
        {
            // The joined name list is built only inside the logging branch, so it costs nothing
            // when logging is off.
            var serviceTypeNames = string.Join(", ", serviceTypes.Select(t => t.Name));
            Log.Debug("[DependencyInjection] 注册 {Implementation} -> [{Services}] ({Lifetime}, {Action})",
                implementationType.Name, serviceTypeNames, lifetime, attr.Action);
        }

        // One class resolves to one instance (per scope): the implementation itself, or else its
        // first service type, is registered directly and the other service types forward to it.
        var primaryType = serviceTypes.Contains(implementationType) ? implementationType : serviceTypes[0];

        // Each service type is handled on its own. An incompatible one is skipped, and the types
        // after it are still registered.
        foreach (var serviceType in serviceTypes)
        {
            if (!IsValidServiceType(serviceType, implementationType))
            {
                if (enableLogging)
                {
                    Log.Warning("[DependencyInjection] 服务类型 {ServiceType} 与实现类型 {ImplementationType} 不兼容，跳过",
                        serviceType.Name, implementationType.Name);
                }
                continue;
            }

            // The named path adds one keyed descriptor per service type, each built from the
            // implementation type. These descriptors do not forward to the primary type, so
            // different service types under one name resolve separate instances.
            if (enableNamedServices && !string.IsNullOrEmpty(attr.Named))
            {
                RegisterNamedService(services, serviceType, implementationType, lifetime, attr, enableLogging);
                continue;
            }

            // Example: Foo with service types [IFoo, IBar], where Foo is not in the list. The
            // primary is IFoo, which is registered as Foo directly. IBar gets a factory that
            // resolves IFoo. With [IFoo, Foo], Foo is the primary and IFoo forwards to it.
            RegisterServiceDescriptor(services, serviceType, implementationType, lifetime, attr, enableLogging,
                serviceType == primaryType ? null : primaryType);
        }
    }

    /// <summary>
    /// 注册开放泛型类型。
    /// </summary>
    internal static void RegisterGenericServices(
        IServiceCollection services,
        Type implementationType,
        List<Type> serviceTypes,
        ServiceLifetime lifetime,
        InjectionAttribute attr,
        bool enableLogging = false)
    {
        ArgumentNullException.ThrowIfNull(services);
        ArgumentNullException.ThrowIfNull(implementationType);
        ArgumentNullException.ThrowIfNull(attr);

        // Only generic type definitions such as Repo<> are accepted. Closed or non-generic types
        // throw here, before anything is registered.
        if (!implementationType.IsGenericTypeDefinition)
        {
            throw new ArgumentException($"类型 {implementationType.Name} 不是开放泛型类型", nameof(implementationType));
        }

        if (serviceTypes == null || serviceTypes.Count == 0)
        {
            if (enableLogging)
            {
                Log.Warning("[DependencyInjection] 泛型类型 {Type} 没有可注册的服务类型，跳过注册", implementationType.Name);
            }
            return;
        }

        if (enableLogging)
        {
            var serviceTypeNames = string.Join(", ", serviceTypes.Select(t => t.Name));
            Log.Debug("[DependencyInjection] 注册泛型 {Implementation} -> [{Services}] ({Lifetime})",
                implementationType.Name, serviceTypeNames, lifetime);
        }

        foreach (var serviceType in serviceTypes)
        {
            // The constraint check only writes log messages and never changes what is registered,
            // so it runs only when logging is on and only for open service types.
            if (serviceType.IsGenericTypeDefinition && enableLogging)
            {
                ValidateGenericConstraints(implementationType, serviceType);
            }

            // No forwardTo is passed, so every open service type gets a plain type-based
            // descriptor. Open generic registrations in Microsoft DI need an implementation type,
            // not a factory.
            RegisterServiceDescriptor(services, serviceType, implementationType, lifetime, attr, enableLogging);
        }
    }

    /// <summary>
    /// 注册命名服务。
    /// </summary>
    private static void RegisterNamedService(
        IServiceCollection services,
        Type serviceType,
        Type implementationType,
        ServiceLifetime lifetime,
        InjectionAttribute attr,
        bool enableLogging)
    {
        // The name becomes the descriptor's service key. The container builds the implementation
        // type itself, keyed by that string.
        var descriptor = new ServiceDescriptor(serviceType, attr.Named, implementationType, lifetime);

        switch (attr.Action)
        {
            case InjectionAction.Replace:
                // Keys are compared through ToString against the name. Only the first match is
                // removed, so later descriptors with the same type and key stay.
                var existing = services.FirstOrDefault(d =>
                    d.ServiceType == serviceType && d.ServiceKey?.ToString() == attr.Named);
                if (existing is not null)
                {
                    services.Remove(existing);
                }
                services.Add(descriptor);
                break;
            case InjectionAction.Add:
                services.Add(descriptor);
                break;
            // Unknown actions fall back to TryAdd for named services. In RegisterServiceDescriptor
            // the fallback is Add instead.
            case InjectionAction.TryAdd:
            default:
                services.TryAdd(descriptor);
                break;
        }
    }

    /// <summary>
    /// 注册服务描述符。
    /// </summary>
    private static void RegisterServiceDescriptor(
        IServiceCollection services,
        Type serviceType,
        Type implementationType,
        ServiceLifetime lifetime,
        InjectionAttribute attr,
        bool enableLogging,
        Type? forwardTo = null)
    {
        // The forwarding factory resolves the primary type from the same provider. Every service
        // type of one class therefore gets the instance the primary registration produces for its
        // lifetime.
        var descriptor = forwardTo is null
            ? new ServiceDescriptor(serviceType, implementationType, lifetime)
            : new ServiceDescriptor(serviceType, sp => sp.GetRequiredService(forwardTo), lifetime);

        switch (attr.Action)
        {
            case InjectionAction.TryAdd:
                // TryAdd leaves the collection unchanged when the service type is already
                // registered. Under TryAdd, a forwarding type can therefore keep an earlier,
                // unrelated registration.
                services.TryAdd(descriptor);
                break;

            case InjectionAction.Replace:
                ApplyReplaceBehavior(services, serviceType, descriptor, implementationType, attr, enableLogging);
                break;

            case InjectionAction.Add:
            default:
                services.Add(descriptor);
                break;
        }
    }

    /// <summary>
    /// 应用 Replace 行为逻辑。
    /// </summary>
    private static void ApplyReplaceBehavior(
        IServiceCollection services,
        Type serviceType,
        ServiceDescriptor descriptor,
        Type implementationType,
        InjectionAttribute attr,
        bool enableLogging)
    {
        switch (attr.ReplaceBehavior)
        {
            case ReplaceMode.ReplaceLast:
                // Only the last non-keyed registration is removed. Earlier ones stay, so an
                // IEnumerable of the service still yields them. The log shows "Unknown" for
                // factory or instance descriptors, which have no ImplementationType.
                var lastDescriptor = services.LastOrDefault(d => d.ServiceType == serviceType && !d.IsKeyedService);
                if (lastDescriptor is not null)
                {
                    if (enableLogging)
                    {
                        Log.Debug("[DependencyInjection] 服务 {Service} 的最后一个注册 ({LastImpl}) 将被 {Implementation} 替换",
                            serviceType.Name, lastDescriptor.ImplementationType?.Name ?? "Unknown", implementationType.Name);
                    }
                    services.Remove(lastDescriptor);
                }
                services.Add(descriptor);
                break;

            // AddAsNew appends exactly as Add does. Existing registrations stay, and the new one
            // becomes the last, so it is the one resolved for a single service.
            case ReplaceMode.AddAsNew:
                services.Add(descriptor);
                break;

            case ReplaceMode.ReplaceAll:
            default:
                // The count is taken before removal and used only in the log message. Keyed
                // registrations are not counted, and they are not removed either.
                var existingCount = services.Count(d => d.ServiceType == serviceType && !d.IsKeyedService);
                if (existingCount > 0 && enableLogging)
                {
                    Log.Debug("[DependencyInjection] 服务 {Service} 已有 {Count} 个注册将被全部替换为 {Implementation}",
                        serviceType.Name, existingCount, implementationType.Name);
                }
                RemoveServiceDescriptors(services, serviceType);
                services.Add(descriptor);
                break;
        }
    }

    /// <summary>
    /// 注册装饰器。
    /// </summary>
    internal static void RegisterDecorators(
        IServiceCollection services,
        IReadOnlyList<Type> decoratorTypes,
        bool enableLogging = false)
    {
        ArgumentNullException.ThrowIfNull(services);

        // A null or empty decorator list returns silently, without logging.
        if (decoratorTypes == null || decoratorTypes.Count == 0)
        {
            return;
        }

        // A type can carry several DecoratorAttribute instances, and each becomes its own entry,
        // grouped by target service type. Example: Logging with Order 1 and Caching with Order 2,
        // both for IRepo. The chain is built as [Caching, Logging], so resolving IRepo gives
        // Logging wrapping Caching wrapping the original.
        var decoratorRegistrations = decoratorTypes
            .SelectMany(t => t.GetCustomAttributes<DecoratorAttribute>()
                .Select(attr => new { Type = t, Attr = attr }))
            .OrderBy(x => x.Attr.Order)
            .GroupBy(x => x.Attr.ServiceType)
            .ToList();

        foreach (var group in decoratorRegistrations)
        {
            var serviceType = group.Key;
            // A lower Order runs first, so it must be the outermost wrapper: the chain is built
            // from the highest Order, which wraps the original service, down to the lowest.
            var decorators = group
                .OrderByDescending(d => d.Attr.Order)
                .Select(x => new DecoratorInfo(x.Type, x.Attr))
                .ToList();

            if (enableLogging)
            {
                // The names appear in build order, from the innermost decorator to the outermost.
                var decoratorNames = string.Join(" -> ", decorators.Select(d => d.Type.Name));
                Log.Debug("[DependencyInjection] 注册装饰器链 {Service}: {Decorators}",
                    serviceType.Name, decoratorNames);
            }

            // An open target such as IRepo<> matches every closed registration like IRepo<User> as
            // well as IRepo<> itself. ServiceType is compared without regard to the key, so keyed
            // registrations are decorated too.
            var existingDescriptors = services
                .Where(d => IsServiceTypeMatch(d.ServiceType, serviceType))
                .ToList();

            // No registration to wrap means the decorators for this service type are ignored.
            // Registration then continues with the next group.
            if (existingDescriptors.Count == 0)
            {
                if (enableLogging)
                {
                    Log.Warning("[DependencyInjection] 服务类型 {Service} 未注册，无法添加装饰器", serviceType.Name);
                }
                continue;
            }

            // 移除旧的注册
            foreach (var descriptor in existingDescriptors)
            {
                // Without this removal, resolving an IEnumerable of the service would yield both
                // the undecorated and the decorated instances.
                services.Remove(descriptor);
            }

            // 为每个描述符重新添加装饰器包装
            foreach (var originalDescriptor in existingDescriptors)
            {
                // 捕获当前描述符的 ServiceKey，用于 Keyed 服务注册
                object? serviceKey = originalDescriptor.ServiceKey;
                // Every original descriptor gets its own chain and keeps its own key and lifetime.
                // The re-added descriptors keep their relative order but now follow all other
                // registrations.
                RegisterDecoratorChain(services, originalDescriptor.ServiceType, originalDescriptor, decorators, enableLogging, serviceKey);
            }
        }
    }

    /// <summary>
    /// 单个装饰器链的注册逻辑。
    /// </summary>
    private static void RegisterDecoratorChain(
        IServiceCollection services,
        Type serviceType,
        ServiceDescriptor originalDescriptor,
        List<DecoratorInfo> decorators,
        bool enableLogging,
        object? serviceKey = null)
    {
        // Keyed descriptors (.NET 8+) hold their implementation in the Keyed* members
        var keyed = originalDescriptor.IsKeyedService;
        var implementationInstance = keyed ? originalDescriptor.KeyedImplementationInstance : originalDescriptor.ImplementationInstance;
        var implementationType = keyed ? originalDescriptor.KeyedImplementationType : originalDescriptor.ImplementationType;
        // The keyed factory takes the key as a second argument, so the two factory shapes are kept
        // apart. At most one of them is non-null.
        var keyedFactory = keyed ? originalDescriptor.KeyedImplementationFactory : null;
        var implementationFactory = keyed ? null : originalDescriptor.ImplementationFactory;

        // This factory builds the undecorated service straight from the original descriptor rather
        // than through the container, because that descriptor has been removed. The container
        // does not track an instance built from the implementation type, so a disposable one goes
        // to a holder that the container does track, and is disposed with the scope (the root for
        // a singleton). What a factory returns stays the factory's, as the container may own it.
        services.TryAddTransient<InnerInstanceDisposer>();
        // The order of checks is: instance, then implementation type, then keyed factory, then
        // plain factory. The key argument is not used. The keyed factory always receives the key
        // captured from the original descriptor.
        Func<IServiceProvider, object?, object> currentFactory = (provider, key) =>
        {
            if (implementationInstance is not null)
            {
                // A registered instance is returned as the same object every time, whatever
                // lifetime the new descriptor has.
                return implementationInstance;
            }
            else if (implementationType is not null)
            {
                try
                {
                    // ActivatorUtilities picks a constructor and resolves its parameters from the
                    // provider passed to the factory. For a scoped chain that is the current
                    // scope.
                    var instance = ActivatorUtilities.CreateInstance(provider, implementationType);
                    if (instance is IDisposable disposable)
                    {
                        // The holder is transient, so each inner instance gets its own holder. It
                        // is tracked by the provider that resolved it, so disposing that scope
                        // disposes the inner instance.
                        provider.GetRequiredService<InnerInstanceDisposer>().Instance = disposable;
                    }
                    return instance;
                }
                catch (Exception ex)
                {
                    throw new InvalidOperationException(
                        $"创建服务 {originalDescriptor.ServiceType.Name} 的实例失败，" +
                        $"实现类型: {implementationType.Name}。请检查依赖是否已注册。", ex);
                }
            }
            else if (keyedFactory is not null)
            {
                return keyedFactory(provider, serviceKey);
            }
            else if (implementationFactory is not null)
            {
                return implementationFactory(provider);
            }
            else
            {
                throw new InvalidOperationException(
                    $"服务 {originalDescriptor.ServiceType.Name} 的描述符无效：未指定实现类型、实例或工厂。");
            }
        };

        // The list runs from the innermost decorator to the outermost. Each step wraps the factory
        // built so far.
        foreach (var decoratorInfo in decorators)
        {
            // Example: CacheDecorator<> over IRepo<User>. Both have one type argument, so
            // CacheDecorator<User> is used. MakeGenericType throws ArgumentException if User
            // breaks the decorator's constraints.
            var decoratorType = decoratorInfo.Type.IsGenericTypeDefinition && serviceType.IsConstructedGenericType
                && decoratorInfo.Type.GetGenericArguments().Length == serviceType.GenericTypeArguments.Length
                ? decoratorInfo.Type.MakeGenericType(serviceType.GenericTypeArguments)
                : decoratorInfo.Type;
            // The lambda must capture this level's inner factory. Capturing currentFactory itself
            // would capture the variable that is reassigned below, so the factory would call
            // itself without end.
            var currentLevelFactory = currentFactory;

            // A skipped decorator leaves the chain as it was, and the next decorator wraps the
            // previous level.
            if (!serviceType.IsAssignableFrom(decoratorType))
            {
                if (enableLogging)
                {
                    Log.Warning("[DependencyInjection] 装饰器 {Decorator} 未实现服务类型 {Service}，跳过",
                        decoratorType.Name, serviceType.Name);
                }
                continue;
            }

            // Each level's factory ignores the key and passes null inward. Only the innermost
            // factory uses the captured key.
            currentFactory = (provider, key) =>
                CreateDecoratorInstance(provider, serviceType, decoratorType, currentLevelFactory);
        }

        // The whole chain, including the inner instance, is built inside one factory. It is
        // created once per the original lifetime, so for a singleton the decorators' dependencies
        // come from the root provider.
        var lifetime = originalDescriptor.Lifetime;

        // 根据原始描述符的 ServiceKey 决定注册方式
        if (serviceKey is not null)
        {
            // Keyed 服务注册
            services.Add(new ServiceDescriptor(serviceType, serviceKey, currentFactory, lifetime));

            if (enableLogging)
            {
                Log.Debug("[DependencyInjection] Keyed 装饰器链注册完成: {Service} (Key: {Key}, 生命周期: {Lifetime})",
                    serviceType.Name, serviceKey, lifetime);
            }
        }
        else
        {
            // 普通服务注册
            services.Add(new ServiceDescriptor(serviceType, provider => currentFactory(provider, null), lifetime));

            if (enableLogging)
            {
                Log.Debug("[DependencyInjection] 装饰器链注册完成: {Service} (生命周期: {Lifetime})",
                    serviceType.Name, lifetime);
            }
        }
    }

    /// <summary>
    /// 创建装饰器实例（优化版本）。
    /// </summary>
    /// <remarks>
    /// <para>
    /// 装饰器构造函数参数解析规则：
    /// <list type="number">
    ///   <item>如果参数类型是被装饰的服务类型 → 注入 inner 服务</item>
    ///   <item>否则从 DI 容器中解析依赖</item>
    ///   <item>如果无法解析且有默认值，使用默认值</item>
    /// </list>
    /// </para>
    /// <para>优化：缓存装饰器构造函数信息，避免重复反射。</para>
    /// </remarks>
    private static object CreateDecoratorInstance(
        IServiceProvider provider,
        Type serviceType,
        Type decoratorType,
        Func<IServiceProvider, object?, object> innerServiceFactory)
    {
        // The constructor with the most parameters wins, and ties go to the first one
        // GetConstructors returns. If no public constructor exists, GetOrAdd throws and nothing is
        // cached, so the next call tries again.
        var constructor = _decoratorConstructorCache.GetOrAdd(decoratorType, t =>
        {
            var constructors = t.GetConstructors();
            if (constructors.Length == 0)
            {
                throw new InvalidOperationException($"装饰器 {t.Name} 没有公共构造函数");
            }
            return constructors.OrderByDescending(c => c.GetParameters().Length).First();
        });

        var parameters = constructor.GetParameters();
        var args = new object?[parameters.Length];

        for (var i = 0; i < parameters.Length; i++)
        {
            var paramType = parameters[i].ParameterType;
            var param = parameters[i];

            // Only exact type equality counts. A parameter typed as a base interface or as the
            // implementation goes to container lookup instead. Each matching parameter calls the
            // inner factory again.
            if (paramType == serviceType)
            {
                args[i] = innerServiceFactory(provider, null);
            }
            else
            {
                // GetService returns null for unregistered types. An optional parameter then gets
                // its default, which may itself be null.
                var resolved = provider.GetService(paramType);
                if (resolved is not null)
                {
                    args[i] = resolved;
                }
                else if (param.HasDefaultValue)
                {
                    args[i] = param.DefaultValue;
                }
                else
                {
                    throw new InvalidOperationException(
                        $"装饰器 {decoratorType.Name} 的构造函数参数 '{param.Name}' " +
                        $"(类型: {paramType.Name}) 未在 DI 容器中注册，且无默认值。" +
                        $"请确保该依赖服务已正确注册。");
                }
            }
        }

        return constructor.Invoke(args);
    }

    /// <summary>
    /// 检查已注册服务类型是否匹配目标类型。
    /// </summary>
    /// <remarks>
    /// 支持精确匹配和开放泛型匹配：
    /// - <c>IRepository&lt;User&gt;</c> 精确匹配 → true
    /// - <c>IRepository&lt;&gt;</c> 开放泛型匹配 <c>IRepository&lt;User&gt;</c> → true
    /// </remarks>
    private static bool IsServiceTypeMatch(Type registeredType, Type targetType)
    {
        // An open registered type such as IRepo<> equals an open target and matches here.
        if (registeredType == targetType)
        {
            return true;
        }

        // A closed target never matches an open registration: with IRepo<User> as the target and
        // IRepo<> registered, the result is false.
        if (targetType.IsGenericTypeDefinition && registeredType.IsGenericType)
        {
            var registeredGenericDef = registeredType.GetGenericTypeDefinition();
            return registeredGenericDef == targetType;
        }

        return false;
    }

    /// <summary>
    /// 移除指定服务类型的所有描述符。
    /// </summary>
    private static void RemoveServiceDescriptors(IServiceCollection services, Type serviceType)
    {
        // The ToList snapshot is needed because removing items while enumerating the collection
        // would invalidate the enumeration. Keyed descriptors for the type are kept.
        foreach (var descriptor in services.Where(d => d.ServiceType == serviceType && !d.IsKeyedService).ToList())
        {
            services.Remove(descriptor);
        }
    }

    /// <summary>
    /// 验证服务类型关系。
    /// </summary>
    private static bool IsValidServiceType(Type serviceType, Type implementationType)
    {
        if (serviceType == implementationType)
        {
            return true;
        }

        // IsAssignableFrom accepts implemented interfaces and base classes, such as IFoo for Foo.
        return serviceType.IsAssignableFrom(implementationType);
    }

    /// <summary>
    /// 验证泛型约束兼容性。
    /// </summary>
    private static void ValidateGenericConstraints(Type implementationType, Type serviceType)
    {
        // For open definitions these calls return generic parameters, which are matched by
        // position. When the counts differ, the method logs and returns.
        var implArgs = implementationType.GetGenericArguments();
        var serviceArgs = serviceType.GetGenericArguments();

        if (implArgs.Length != serviceArgs.Length)
        {
            Log.Warning("[DependencyInjection] 泛型参数数量不匹配: {Implementation} 有 {ImplCount} 个参数, {Service} 有 {ServiceCount} 个参数",
                implementationType.Name, implArgs.Length, serviceType.Name, serviceArgs.Length);
            return;
        }

        for (var i = 0; i < implArgs.Length; i++)
        {
            // Only constraint counts are compared, not the actual types. Example: Repo<T> where T
            // : IEntity has one constraint, and IRepo<T> has none, so 1 > 0 produces a debug
            // message. Class and new() constraints are not included in these arrays.
            var implConstraints = implArgs[i].GetGenericParameterConstraints();
            var serviceConstraints = serviceArgs[i].GetGenericParameterConstraints();

            if (implConstraints.Length > serviceConstraints.Length)
            {
                Log.Debug("[DependencyInjection] 泛型参数 {Index} 约束可能不兼容: {Implementation} 约束更严格",
                    i + 1, implementationType.Name);
            }
        }
    }

    /// <summary>
    /// 被装饰的内部实例的释放者：由容器按瞬时服务创建并跟踪，随作用域释放时一并释放内部实例
    /// </summary>
    private sealed class InnerInstanceDisposer : IDisposable
    {
        /// <summary>
        /// Set by the chain factory right after it creates a disposable inner instance.
        /// </summary>
        public IDisposable? Instance { get; set; }

        /// <summary>
        /// Disposes the inner instance when the container disposes this holder at the end of its
        /// scope, or the root for a singleton.
        /// </summary>
        public void Dispose() => Instance?.Dispose();
    }
}
