/*
 * Scans assemblies for concrete classes that implement IPrivateDependency and orders them by
 * InjectionAttribute.Order. It drops types in excluded namespaces and types whose
 * [ConditionalRegister] conditions fail, then splits the rest into decorator, open generic and
 * normal lists inside a ScanResult. Each assembly's type array is cached in a process-wide
 * concurrent dictionary. Once the cache holds 100 entries, entries older than 30 minutes are
 * purged, at most once every 5 minutes. CreateRegistrationInfo and CreateGenericRegistrationInfo
 * then turn a single scanned type into a TypeRegistrationInfo, or null when no lifetime is found.
 */
using System.Collections.Concurrent;
using System.Reflection;
using SyleZo.Core.DependencyInjection.Attributes;
using SyleZo.Core.DependencyInjection.Diagnostics;
using SyleZo.Core.DependencyInjection.Interfaces;
using SyleZo.Core.Logging;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;

namespace SyleZo.Core.DependencyInjection.Extensions;

internal static class DependencyInjectionScanner
{
    /// <summary>
    /// Reaching this count only triggers removal of expired entries, so the cache can hold more
    /// than this when nothing has expired.
    /// </summary>
    private const int MaxCacheSize = 100;
    private const int CacheExpirationMinutes = 30;

    private static readonly ConcurrentDictionary<Assembly, CacheEntry> _assemblyTypeCache = new();
    /// <summary>
    /// Starts at MinValue so the first cleanup call is never throttled.
    /// </summary>
    private static DateTime _lastCleanupTime = DateTime.MinValue;
    private static readonly object _cleanupLock = new();

    private sealed class CacheEntry
    {
        public Type[] Types { get; }
        public DateTime CachedTime { get; }

        public CacheEntry(Type[] types)
        {
            Types = types;
            CachedTime = DateTime.UtcNow;
        }
    }

    internal static void ClearCache()
    {
        _assemblyTypeCache.Clear();
    }

    internal static void ClearCache(Assembly assembly)
    {
        ArgumentNullException.ThrowIfNull(assembly);
        _assemblyTypeCache.TryRemove(assembly, out _);
    }

    internal static int GetCacheCount()
    {
        return _assemblyTypeCache.Count;
    }

    /// <summary>
    /// The lock guards only the throttle timestamp. Enumerating and removing run outside it, which
    /// ConcurrentDictionary allows. For example, an entry cached at 10:00 is removed by a cleanup
    /// that runs at 10:31 or later.
    /// </summary>
    private static void CleanupExpiredCache()
    {
        var now = DateTime.UtcNow;

        lock (_cleanupLock)
        {
            if ((now - _lastCleanupTime).TotalMinutes < 5)
            {
                return;
            }

            _lastCleanupTime = now;
        }

        var expiredEntries = _assemblyTypeCache
            .Where(kvp => (now - kvp.Value.CachedTime).TotalMinutes > CacheExpirationMinutes)
            .Select(kvp => kvp.Key)
            .ToList();

        foreach (var assembly in expiredEntries)
        {
            _assemblyTypeCache.TryRemove(assembly, out _);
        }
    }

    internal static ScanResult ScanTypes(
        Assembly[] assemblies,
        string[]? excludedNamespaces,
        bool enableLogging,
        bool enableDecorators = true,
        string? environment = null,
        IConfiguration? configuration = null)
    {
        // A null or empty array returns the shared empty result without touching the cache.
        if (assemblies == null || assemblies.Length == 0)
        {
            if (enableLogging)
            {
                Log.Warning("[DependencyInjection] ScanTypes: 未指定要扫描的程序集，返回空结果");
            }
            return ScanResult.Empty;
        }

        // OrderBy is stable, and a missing attribute counts as Order 0. So Order -1 comes before
        // unmarked types, which come before Order 5, and ties keep assembly order.
        var allTypes = assemblies
            .SelectMany(a => SafeGetTypes(a, enableLogging))
            .Where(t => typeof(IPrivateDependency).IsAssignableFrom(t) && t.IsClass && !t.IsAbstract)
            .OrderBy(t => t.GetCustomAttribute<InjectionAttribute>()?.Order ?? 0)
            .ToList();

        var normalTypes = new List<Type>();
        var genericTypes = new List<Type>();
        var decoratorTypes = new List<Type>();

        foreach (var type in allTypes)
        {
            // Exclusion is checked before conditions, so excluded types are never recorded as
            // conditional skips.
            if (ServiceTypeResolver.IsExcludedNamespace(type, excludedNamespaces))
            {
                continue;
            }

            if (!MeetsConditions(type, environment, configuration, out var skipReason))
            {
                DependencyInjectionDiagnostics.RecordConditionalSkip(type.FullName ?? type.Name, skipReason);
                if (enableLogging)
                {
                    Log.Debug("[DependencyInjection] 条件不满足，跳过注册: {Type} ({Reason})", type.FullName ?? type.Name, skipReason);
                }
                continue;
            }

            // The decorator check runs first, so a generic decorator lands in the decorator list.
            // With decorators disabled, decorator-marked types fall through to the generic or
            // normal lists.
            if (enableDecorators && type.GetCustomAttributes<DecoratorAttribute>().Any())
            {
                decoratorTypes.Add(type);
            }
            else if (type.IsGenericTypeDefinition)
            {
                genericTypes.Add(type);
            }
            else
            {
                normalTypes.Add(type);
            }
        }

        return new ScanResult(normalTypes, genericTypes, decoratorTypes);
    }

    /// <summary>
    /// 检查 [ConditionalRegister]：配置开关为 true、当前环境在列表中；两者都指定时按 RequireAllConditions 组合
    /// </summary>
    private static bool MeetsConditions(Type type, string? environment, IConfiguration? configuration, out string reason)
    {
        // Returns true, with an empty reason, when the attribute is absent or sets neither a
        // switch nor any environment.
        reason = string.Empty;
        var condition = type.GetCustomAttribute<ConditionalRegisterAttribute>();
        var hasSwitch = !string.IsNullOrEmpty(condition?.ConfigSwitch);
        var hasEnvironments = condition?.Environments is { Length: > 0 };
        if (!hasSwitch && !hasEnvironments)
        {
            return true;
        }

        // Without a configuration the switch cannot be on
        var switchOn = hasSwitch && bool.TryParse(configuration?[condition!.ConfigSwitch!], out var on) && on;
        // A null environment never matches. Names are compared case-insensitively, so "production"
        // matches "Production". The switch counts only when the configured text parses as a bool,
        // so "1" counts as off.
        var environmentMatches = hasEnvironments && environment is not null
            && condition!.Environments.Contains(environment, StringComparer.OrdinalIgnoreCase);

        // Example: the switch reads "true", Environments is ["Production"] and the current
        // environment is "Development". RequireAllConditions false gives true || false = true,
        // while true gives false.
        var met = hasSwitch && hasEnvironments
            ? condition!.RequireAllConditions ? switchOn && environmentMatches : switchOn || environmentMatches
            : hasSwitch ? switchOn : environmentMatches;
        if (!met)
        {
            // Produces text like "ConfigSwitch=Feature:X:False, Environment=Unknown:False" for
            // diagnostics.
            reason = $"ConfigSwitch={condition!.ConfigSwitch}:{switchOn}, Environment={environment ?? "Unknown"}:{environmentMatches}";
        }

        return met;
    }

    /// <summary>
    /// On a cache hit, returns the cached array as is. On a partial load, caches only the types
    /// that loaded. On other exceptions, returns an empty array and caches nothing, so the next
    /// call tries again.
    /// </summary>
    internal static IEnumerable<Type> SafeGetTypes(Assembly assembly, bool enableLogging)
    {
        if (_assemblyTypeCache.TryGetValue(assembly, out var cacheEntry))
        {
            return cacheEntry.Types;
        }

        // Cleanup runs before the new entry is added and only when the cache is already at the
        // size limit.
        if (_assemblyTypeCache.Count >= MaxCacheSize)
        {
            CleanupExpiredCache();
        }

        Type[] types;
        try
        {
            types = assembly.GetTypes();
        }
        catch (ReflectionTypeLoadException ex)
        {
            if (enableLogging)
            {
                var skipped = ex.Types.Count(t => t == null);
                Log.Warning("[DependencyInjection] 程序集 {Assembly} 加载类型时发生错误 | 加载失败: {FailedCount}",
                    assembly.GetName().Name ?? "Unknown", skipped);
            }
            // ReflectionTypeLoadException.Types holds nulls for types that failed to load. Only
            // the loaded ones are kept.
            types = ex.Types.Where(t => t != null).Cast<Type>().ToArray()!;
        }
        catch (BadImageFormatException)
        {
            if (enableLogging)
            {
                Log.Error("[DependencyInjection] 程序集 {Assembly} 已损坏（BadImageFormat），无法加载类型",
                    assembly.GetName().Name ?? "Unknown");
            }
            // A corrupt image stops the whole scan instead of being skipped.
            throw;
        }
        catch (Exception ex) when (ex is not OutOfMemoryException and not StackOverflowException)
        {
            if (enableLogging)
            {
                Log.Error("[DependencyInjection] 加载程序集 {Assembly} 类型时发生异常: {Message}",
                    assembly.GetName().Name ?? "Unknown", ex.Message);
            }
            return Array.Empty<Type>();
        }

        var newEntry = new CacheEntry(types);
        // Concurrent callers may both load the same assembly. The first add wins, and each caller
        // returns its own array.
        _assemblyTypeCache.TryAdd(assembly, newEntry);

        return types;
    }

    internal static TypeRegistrationInfo? CreateRegistrationInfo(Type type, bool enableLogging)
    {
        // Normal and generic types share one code path and differ only in how service types are
        // resolved.
        return CreateRegistrationInfoCore(
            type, enableLogging, isGeneric: false,
            static (t, interfaces, attr) => ServiceTypeResolver.GetServiceTypes(t, interfaces, attr));
    }

    internal static TypeRegistrationInfo? CreateGenericRegistrationInfo(Type type, bool enableLogging)
    {
        return CreateRegistrationInfoCore(
            type, enableLogging, isGeneric: true,
            static (t, interfaces, attr) => ServiceTypeResolver.GetGenericServiceTypes(t, interfaces, attr));
    }

    private static TypeRegistrationInfo? CreateRegistrationInfoCore(
        Type type,
        bool enableLogging,
        bool isGeneric,
        Func<Type, List<Type>, InjectionAttribute, List<Type>> getServiceTypes)
    {
        // A type without the attribute gets default attribute settings.
        var attribute = type.GetCustomAttribute<InjectionAttribute>() ?? new InjectionAttribute();
        var validInterfaces = ServiceTypeResolver.GetValidInterfaces(type, attribute);
        var lifetime = ServiceTypeResolver.GetServiceLifetime(type);

        // A type with no resolvable lifetime yields null, so callers must skip null results.
        if (!lifetime.HasValue)
        {
            if (enableLogging)
            {
                var typeKind = isGeneric ? "泛型类型" : "类型";
                Log.Warning("[DependencyInjection] {TypeKind} {Type} 未实现生命周期接口，跳过注册",
                    typeKind, type.FullName ?? "Unknown");
            }
            return null;
        }

        var serviceTypes = getServiceTypes(type, validInterfaces, attribute);
        return new TypeRegistrationInfo(type, serviceTypes, lifetime.Value, attribute);
    }
}

internal sealed record ScanResult(
    IReadOnlyList<Type> NormalTypes,
    IReadOnlyList<Type> GenericTypes,
    IReadOnlyList<Type> DecoratorTypes)
{
    /// <summary>
    /// A single shared instance is returned for every empty scan.
    /// </summary>
    public static readonly ScanResult Empty = new([], [], []);
}

internal sealed record TypeRegistrationInfo(
    Type ImplementationType,
    IReadOnlyList<Type> ServiceTypes,
    ServiceLifetime Lifetime,
    InjectionAttribute Attribute);
