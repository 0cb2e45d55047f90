/*
 * Checks a dependency-injection setup in four independent ways. It checks whether required service
 * types are registered and whether a built provider resolves given types. It checks whether the
 * constructor parameters of registered implementation classes form cycles. It checks whether a
 * Singleton registration takes constructor parameters registered as Scoped or Transient. Each
 * check builds its own lookup from its arguments, so there is no shared state and no required call
 * order. Three checks return a result record, or throw InvalidOperationException with the joined
 * messages when throwOnError is set; cycle detection only returns the cycles it found.
 */
using System.Reflection;
using Microsoft.Extensions.DependencyInjection;

namespace SyleZo.Core.DependencyInjection.Validation;

/// <summary>
/// 依赖注入验证器
/// </summary>
public static class DependencyInjectionValidator
{
    /// <summary>
    /// One pending frame of the cycle search: the type to expand, the ordered path from the start
    /// type down to it, and the same path as a set for fast membership tests. Each frame owns its
    /// own copies, so sibling branches never see each other's path.
    /// </summary>
    private readonly record struct TraversalState(
        Type CurrentType,
        List<Type> Chain,
        HashSet<Type> PathVisited
    );

    /// <summary>
    /// 验证所有必需的服务是否已注册
    /// </summary>
    public static ValidationResult ValidateRequiredServices(
        IServiceCollection services,
        IEnumerable<Type> requiredServices,
        bool throwOnError = true)
    {
        ArgumentNullException.ThrowIfNull(services);
        ArgumentNullException.ThrowIfNull(requiredServices);

        var missingServices = new List<Type>();
        // Matching is by service type only, so keyed registrations and those made by factory or
        // instance count as present too.
        var registeredTypes = services.Select(d => d.ServiceType).ToHashSet();

        foreach (var requiredType in requiredServices)
        {
            if (!registeredTypes.Contains(requiredType))
            {
                // A type listed twice in requiredServices and not registered is added twice.
                missingServices.Add(requiredType);
            }
        }

        // An empty requiredServices yields a valid result with an empty list.
        var result = new ValidationResult(missingServices.Count == 0, missingServices);

        if (!result.IsValid && throwOnError)
        {
            var missingNames = string.Join(", ", missingServices.Select(t => t.Name));
            throw new InvalidOperationException($"必需的服务未注册: {missingNames}");
        }

        return result;
    }

    /// <summary>
    /// 验证服务是否能够被正确解析
    /// </summary>
    public static ServiceResolutionResult ValidateServiceResolution(
        IServiceProvider provider,
        IEnumerable<Type> serviceTypes,
        bool throwOnError = true)
    {
        ArgumentNullException.ThrowIfNull(provider);
        ArgumentNullException.ThrowIfNull(serviceTypes);

        var errors = new List<ServiceResolutionError>();

        foreach (var serviceType in serviceTypes)
        {
            try
            {
                // Resolving constructs the instance, so constructors and their dependencies run
                // here; a type the provider does not know yields null rather than an exception.
                var instance = provider.GetService(serviceType);
                if (instance == null)
                {
                    errors.Add(new ServiceResolutionError(serviceType, "服务返回 null"));
                }
            }
            catch (Exception ex)
            {
                // An exception from construction, such as a missing constructor dependency, is
                // kept by its message only, and the loop goes on with the next type.
                errors.Add(new ServiceResolutionError(serviceType, ex.Message));
            }
        }

        var result = new ServiceResolutionResult(errors.Count == 0, errors);

        if (!result.IsValid && throwOnError)
        {
            // Each entry reads "TypeName: message", and entries are separated by "; ".
            var errorMessages = string.Join("; ", errors.Select(e => $"{e.ServiceType.Name}: {e.ErrorMessage}"));
            throw new InvalidOperationException($"服务解析验证失败: {errorMessages}");
        }

        return result;
    }

    /// <summary>
    /// 检测循环依赖
    /// 使用迭代DFS（显式栈）替代递归，避免深度依赖关系导致StackOverflowException。
    /// 从入口节点DFS遍历，路径上的节点视为"在递归栈中"。
    /// </summary>
    public static IReadOnlyList<CircularDependency> DetectCircularDependencies(IServiceCollection services)
    {
        ArgumentNullException.ThrowIfNull(services);

        var cycles = new List<CircularDependency>();
        // Keys are the cycle's type full names joined by "->", shared across all start types.
        var reportedCycles = new HashSet<string>(); // 去重已报告的环
        // Groups registrations by implementation class; factory and instance registrations have no
        // implementation type and are left out of the map.
        var descriptorMap = services
            .GroupBy(d => d.ImplementationType)
            .Where(g => g.Key != null)
            .ToDictionary(g => g.Key!, g => g.ToList());

        // Every registration with an implementation class starts its own search, so a class
        // registered under several service types is searched once per registration.
        foreach (var descriptor in services)
        {
            if (descriptor.ImplementationType == null) continue;

            DetectCircularDependencyIterative(descriptor.ImplementationType, descriptorMap, cycles, reportedCycles);
        }

        return cycles;
    }

    /// <summary>
    /// 迭代式DFS检测循环依赖
    /// 使用显式栈管理遍历状态，不依赖递归调用栈深度。
    /// </summary>
    private static void DetectCircularDependencyIterative(
        Type startType,
        Dictionary<Type, List<ServiceDescriptor>> descriptorMap,
        List<CircularDependency> results,
        HashSet<string> reportedCycles)
    {
        // 显式栈，每个帧包含：当前类型、到当前类型的路径、已在路径中的类型集合
        var stack = new Stack<TraversalState>();
        // Created anew for every start type, so nothing learned from one start carries over to the
        // next.
        var completed = new HashSet<Type>(); // 已展开过依赖的类型

        // 初始帧：从起始类型开始，路径仅包含起始类型
        stack.Push(new TraversalState(startType, [startType], [startType]));

        // Each push extends a path with a type not already on it, and paths are bounded by the
        // number of registered classes, so the loop ends.
        while (stack.Count > 0)
        {
            // Frames are taken last in, first out, so the search goes depth first along the most
            // recently pushed dependency.
            var (currentType, chain, pathVisited) = stack.Pop();
            // All public constructors are scanned, not only the one the container would pick.
            var ctors = currentType.GetConstructors();
            var hasDependency = false;

            foreach (var ctor in ctors)
            {
                foreach (var param in ctor.GetParameters())
                {
                    // Maps the parameter type to a registered implementation class; parameters
                    // with no registered match are skipped and do not count as a dependency.
                    var depType = FindImplementationType(param.ParameterType, descriptorMap);
                    if (depType == null || !descriptorMap.ContainsKey(depType))
                        continue;

                    hasDependency = true;

                    // Example with A(B) and B(A), each registered as itself: frame A pushes B with
                    // path [A, B]; frame B finds A on its path at index 0 and records A->B->A.
                    if (pathVisited.Contains(depType))
                    {
                        // 发现循环：记录循环链路
                        var foundIdx = chain.IndexOf(depType);
                        if (foundIdx >= 0)
                        {
                            // The cycle is the part of the path from the repeated type onward,
                            // closed by repeating that type at the end.
                            var cycleList = chain.Skip(foundIdx).ToList();
                            cycleList.Add(depType);
                            var cycleKey = string.Join("->", cycleList.Select(t => t.FullName));
                            // Add returns false for a key already recorded, so the same ordered
                            // path is reported once across all start types.
                            if (reportedCycles.Add(cycleKey))
                            {
                                results.Add(new CircularDependency(cycleList));
                            }
                        }
                    }
                    else if (!completed.Contains(depType))
                    {
                        // 深度未限制的迭代入栈：创建新的路径副本
                        var newChain = new List<Type>(chain) { depType };
                        // Copies rather than shared lists, because the parent's path must stay
                        // unchanged for its other parameters pushed from the same loop.
                        var newPathVisited = new HashSet<Type>(pathVisited) { depType };
                        stack.Push(new TraversalState(depType, newChain, newPathVisited));
                    }
                }
            }

            // 已展开过已注册依赖的类型，标记完成
            if (hasDependency)
            {
                // Marked once its constructors were scanned and a registered dependency was found.
                // Later frames reaching it by another path do not push it again, though it still
                // closes a cycle when it is on the current path.
                completed.Add(currentType);
            }
        }
    }

    /// <summary>
    /// Returns null when no registration's service type matches the parameter type or its open
    /// generic definition, and no registered implementation type implements it.
    /// </summary>
    private static Type? FindImplementationType(
        Type serviceType,
        Dictionary<Type, List<ServiceDescriptor>> descriptorMap)
    {
        // 在已注册服务中查找对应的实现类型
        foreach (var kvp in descriptorMap)
        {
            // Keys are checked in dictionary order and the first class with a matching
            // registration wins, so a service type registered with several classes maps to just
            // one of them.
            if (kvp.Value.Any(d => d.ServiceType == serviceType))
            {
                return kvp.Key;
            }

            // 检查泛型类型
            if (serviceType.IsGenericType)
            {
                // For a closed generic parameter such as IList<int>, the open definition IList<>
                // is also tried, matching open generic registrations.
                var genericDef = serviceType.IsGenericTypeDefinition
                    ? serviceType
                    : serviceType.GetGenericTypeDefinition();

                if (kvp.Value.Any(d => d.ServiceType == genericDef))
                {
                    return kvp.Key;
                }
            }
        }

        // A service type that forwards to its class (one instance per class) is registered by a
        // factory, so it is followed to a registered class that implements it.
        return descriptorMap.Keys.FirstOrDefault(serviceType.IsAssignableFrom);
    }

    /// <summary>
    /// 验证服务生命周期兼容性
    /// </summary>
    public static LifetimeCompatibilityResult ValidateLifetimeCompatibility(
        IServiceCollection services,
        bool throwOnError = false)
    {
        ArgumentNullException.ThrowIfNull(services);

        var errors = new HashSet<LifetimeCompatibilityError>();

        // 构建服务描述符映射
        var descriptorMap = new Dictionary<Type, List<ServiceDescriptor>>();
        foreach (var descriptor in services)
        {
            // Keyed by service type here, unlike the cycle search, because a constructor parameter
            // names the service type it asks for.
            if (!descriptorMap.TryGetValue(descriptor.ServiceType, out var list))
            {
                list = [];
                descriptorMap[descriptor.ServiceType] = list;
            }
            list.Add(descriptor);
        }

        // 检查每个服务的生命周期兼容性
        foreach (var descriptor in services)
        {
            // Keyed registrations and those made by factory or instance are passed over, as the
            // latter have no implementation class to inspect.
            if (descriptor.IsKeyedService || descriptor.ImplementationType == null) continue;

            // The framework's own registrations (e.g. IOptions<> over the transient
            // IOptionsFactory<>) follow its lifetime design and are not the app's to fix.
            if (descriptor.ImplementationType.Namespace is { } ns && (ns.StartsWith("Microsoft.") || ns.StartsWith("System."))) continue;

            var serviceLifetime = descriptor.Lifetime;
            // Every public constructor is checked, so a constructor the container never uses can
            // still produce errors.
            var ctors = descriptor.ImplementationType.GetConstructors();

            if (ctors.Length == 0) continue;

            foreach (var ctor in ctors)
            {
                foreach (var param in ctor.GetParameters())
                {
                    // The parameter type is looked up as written, without mapping it to an
                    // implementation class.
                    var depType = param.ParameterType;

                    // 跳过基元类型和框架类型
                    if (depType.IsPrimitive || depType == typeof(string))
                        continue;

                    // 查找依赖的服务注册
                    if (descriptorMap.TryGetValue(depType, out var depDescriptors))
                    {
                        // Every registration of the dependency is checked. If it is registered
                        // once as Singleton and once as Scoped, only the Scoped entry gives an
                        // error for a Singleton dependent.
                        foreach (var depDescriptor in depDescriptors)
                        {
                            // The error names the dependent's service type, not its implementation
                            // class.
                            var compatibilityError = CheckLifetimeCompatibility(
                                descriptor.ServiceType,
                                serviceLifetime,
                                depType,
                                depDescriptor.Lifetime);

                            if (compatibilityError != null)
                            {
                                errors.Add(compatibilityError);
                            }
                        }
                    }
                    // 检查是否是泛型类型定义的实现
                    else if (depType.IsGenericType)
                    {
                        // The open definition is used only when the closed type has no
                        // registration of its own.
                        var genericDef = depType.IsGenericTypeDefinition
                            ? depType
                            : depType.GetGenericTypeDefinition();

                        if (descriptorMap.TryGetValue(genericDef, out var genericDescriptors))
                        {
                            foreach (var genericDescriptor in genericDescriptors)
                            {
                                var compatibilityError = CheckLifetimeCompatibility(
                                    descriptor.ServiceType,
                                    serviceLifetime,
                                    depType,
                                    genericDescriptor.Lifetime);

                                if (compatibilityError != null)
                                {
                                    errors.Add(compatibilityError);
                                }
                            }
                        }
                    }
                }
            }
        }

        // Valid only when no pair produced an entry; the Transient case counts too, so a Singleton
        // taking a Transient service also makes IsValid false.
        var result = new LifetimeCompatibilityResult(errors.Count == 0, [.. errors]);

        // Unlike the other checks, throwOnError defaults to false here.
        if (!result.IsValid && throwOnError)
        {
            var errorMessages = string.Join("; ", errors.Select(e => e.Message));
            throw new InvalidOperationException($"服务生命周期兼容性验证失败: {errorMessages}");
        }

        return result;
    }

    /// <summary>
    /// 检查生命周期兼容性
    /// 规则：
    /// - Singleton 不能依赖 Scoped（否则 Scoped 会被提升为 Singleton）
    /// - Singleton 不应依赖 Transient（警告级别，可选）
    /// - Scoped 可以依赖 Singleton 和 Scoped
    /// - Transient 同时兼容所有生命周期（无论被谁依赖都有独立实例）
    /// </summary>
    private static LifetimeCompatibilityError? CheckLifetimeCompatibility(
        Type serviceType,
        ServiceLifetime serviceLifetime,
        Type dependencyType,
        ServiceLifetime dependencyLifetime)
    {
        // Singleton 依赖 Scoped = 错误
        if (serviceLifetime == ServiceLifetime.Singleton)
        {
            // Example: a Singleton taking a Scoped parameter returns an error here, while a Scoped
            // service taking a Transient one falls through to null.
            if (dependencyLifetime == ServiceLifetime.Scoped)
            {
                return new LifetimeCompatibilityError(
                    serviceType,
                    dependencyType,
                    $"Singleton 服务 {serviceType.Name} 不能依赖 Scoped 服务 {dependencyType.Name}，" +
                    $"这会导致 Scoped 服务被提升为 Singleton");
            }

            // Singleton 依赖 Transient = 警告（Transient 被 Singleton 持有，没有独立生命周期）
            if (dependencyLifetime == ServiceLifetime.Transient)
            {
                // Returns the same error type as the Scoped case; only the message text marks it
                // as a warning.
                return new LifetimeCompatibilityError(
                    serviceType,
                    dependencyType,
                    $"Singleton 服务 {serviceType.Name} 不应依赖 Transient 服务 {dependencyType.Name}，" +
                    $"这会导致 Transient 服务被提升为 Singleton（警告级别）");
            }
        }

        // Scoped and Transient dependents always pass, whatever their dependencies are.
        return null;
    }
}

/// <summary>
/// 验证结果
/// </summary>
public sealed record ValidationResult(bool IsValid, IReadOnlyList<Type> MissingServices)
{
    /// <summary>
    /// 表示验证成功
    /// </summary>
    public static readonly ValidationResult Success = new(true, Array.Empty<Type>());
}

/// <summary>
/// 服务解析验证结果
/// </summary>
public sealed record ServiceResolutionResult(bool IsValid, IReadOnlyList<ServiceResolutionError> Errors)
{
    /// <summary>
    /// 表示验证成功
    /// </summary>
    public static readonly ServiceResolutionResult Success = new(true, Array.Empty<ServiceResolutionError>());
}

/// <summary>
/// 服务解析错误
/// </summary>
public sealed record ServiceResolutionError(Type ServiceType, string ErrorMessage);
