/*
 * Builds and caches compiled delegates that copy properties from one class into a new instance of
 * another, keyed by source type, destination type and an optional parameter type. Each mapper is
 * an expression tree that creates the destination and assigns each readable source property whose
 * name matches a writable destination property and whose type passes IsAssignable. When the two
 * types differ, ConvertValue inserts a conversion. A key is compiled once, and later calls reuse
 * the stored delegate. A separate cache holds plain name-matched property lists; Clear empties
 * both caches so the next call rebuilds.
 */
using System.Collections.Concurrent;
using System.Linq.Expressions;
using System.Reflection;

namespace SyleZo.Core.Mapping;

/// <summary>
/// 映射表达式缓存（对象映射缓存优化）
/// </summary>
internal static class MappingExpressionCache
{
    /// <summary>
    /// Values are stored as Delegate so that mappers of different generic shapes can share one
    /// dictionary; callers cast back using the same type arguments that formed the key.
    /// </summary>
    private static readonly ConcurrentDictionary<MappingCacheKey, Delegate> _mapperCache = [];
    /// <summary>
    /// Keyed by a value tuple, kept apart from the mapper keys; entries here are not filtered by
    /// IsAssignable.
    /// </summary>
    private static readonly ConcurrentDictionary<(Type, Type), List<PropertyMapping>> _propertyMappingCache = [];

    public static Func<TSource, TDestination> GetOrCompile<TSource, TDestination>()
        where TSource : class
        where TDestination : class, new()
    {
        var key = new MappingCacheKey(typeof(TSource), typeof(TDestination));
        // Under concurrent first use, GetOrAdd may run the factory more than once, so extra
        // mappers can be compiled, but only one is stored and returned to all callers.
        return (Func<TSource, TDestination>)_mapperCache.GetOrAdd(key, _ => CreateMapper<TSource, TDestination>());
    }

    public static Func<TSource, TParam, TDestination> GetOrCompile<TSource, TDestination, TParam>()
        where TSource : class
        where TDestination : class, new()
    {
        // The parameter type is part of the key, so a source and destination pair caches
        // separately with no parameter and with each distinct TParam.
        var key = new MappingCacheKey(typeof(TSource), typeof(TDestination), typeof(TParam));
        return (Func<TSource, TParam, TDestination>)_mapperCache.GetOrAdd(key, _ => CreateMapperWithParam<TSource, TDestination, TParam>());
    }

    public static bool TryGetMapper<TSource, TDestination>(out Func<TSource, TDestination> mapper)
        where TSource : class
        where TDestination : class, new()
    {
        var key = new MappingCacheKey(typeof(TSource), typeof(TDestination));
        if (_mapperCache.TryGetValue(key, out var cached))
        {
            // The as-cast fails only if the stored delegate has another shape; a key without a
            // parameter type is filled only with two-type Funcs.
            mapper = cached as Func<TSource, TDestination>;
            return mapper != null;
        }
        mapper = null;
        return false;
    }

    public static void Precompile<TSource, TDestination>()
        where TSource : class
        where TDestination : class, new()
    {
        var key = new MappingCacheKey(typeof(TSource), typeof(TDestination));
        // The mapper is compiled before the cache is checked; if an entry already exists, TryAdd
        // keeps it and the new delegate is discarded.
        _mapperCache.TryAdd(key, CreateMapper<TSource, TDestination>());
    }

    public static void PrecompileRange(IEnumerable<(Type SourceType, Type DestinationType)> mappingTypes)
    {
        foreach (var (sourceType, destType) in mappingTypes)
        {
            var key = new MappingCacheKey(sourceType, destType);
            if (!_mapperCache.ContainsKey(key))
            {
                // MakeGenericMethod enforces Precompile's constraints, so a pair that is not a
                // class mapped to a class with a parameterless constructor throws
                // ArgumentException here. The ContainsKey check only skips reflection for pairs
                // that are already cached.
                typeof(MappingExpressionCache)
                    .GetMethod(nameof(Precompile))!
                    .MakeGenericMethod(sourceType, destType)
                    .Invoke(null, null);
            }
        }
    }

    public static void Clear()
    {
        _mapperCache.Clear();
        _propertyMappingCache.Clear();
    }

    /// <summary>
    /// Counts are snapshots taken at the moment of the call; parameterized mappers are included in
    /// CachedMapperCount.
    /// </summary>
    public static MappingCacheStats GetStats()
    {
        return new MappingCacheStats
        {
            CachedMapperCount = _mapperCache.Count,
            PropertyMappingCount = _propertyMappingCache.Count
        };
    }

    public static List<PropertyMapping> GetPropertyMappings<TSource, TDestination>()
    {
        var key = (typeof(TSource), typeof(TDestination));
        return _propertyMappingCache.GetOrAdd(key, _ => BuildPropertyMappings<TSource, TDestination>());
    }

    private static Func<TSource, TDestination> CreateMapper<TSource, TDestination>()
        where TSource : class
        where TDestination : class, new()
    {
        var sourceParam = Expression.Parameter(typeof(TSource), "source");

        var bindings = new List<MemberBinding>();
        var sourceProps = typeof(TSource).GetProperties(BindingFlags.Public | BindingFlags.Instance);
        var destProps = typeof(TDestination).GetProperties(BindingFlags.Public | BindingFlags.Instance)
            .Where(p => p.CanWrite)
            .ToDictionary(p => p.Name, p => p);

        // Names match case-sensitively through the default dictionary comparer. Source properties
        // with no counterpart, unreadable sources and pairs failing IsAssignable are skipped, so
        // those destination members keep their constructor values.
        foreach (var sourceProp in sourceProps.Where(p => p.CanRead))
        {
            if (destProps.TryGetValue(sourceProp.Name, out var destProp) && IsAssignable(sourceProp.PropertyType, destProp.PropertyType))
            {
                var sourcePropExpr = Expression.Property(sourceParam, sourceProp);
                Expression valueExpr = sourcePropExpr;

                // Example: int Age into long Age passes IsAssignable and is wrapped in a
                // conversion, while identical types are bound directly.
                if (sourceProp.PropertyType != destProp.PropertyType)
                {
                    valueExpr = ConvertValue(sourcePropExpr, destProp.PropertyType);
                }

                bindings.Add(Expression.Bind(destProp, valueExpr));
            }
        }

        // Amounts to new TDestination { A = source.A, ... }; reading a bound property from a null
        // source throws NullReferenceException when the delegate runs.
        var memberInit = Expression.MemberInit(
            Expression.New(typeof(TDestination)),
            bindings);

        var lambda = Expression.Lambda<Func<TSource, TDestination>>(memberInit, sourceParam);

        return lambda.Compile();
    }

    /// <summary>
    /// Uses the same binding rules as CreateMapper but produces a two-argument delegate whose
    /// signature includes TParam.
    /// </summary>
    private static Func<TSource, TParam, TDestination> CreateMapperWithParam<TSource, TDestination, TParam>()
        where TSource : class
        where TDestination : class, new()
    {
        var sourceParam = Expression.Parameter(typeof(TSource), "source");
        var paramParam = Expression.Parameter(typeof(TParam), "param");

        var bindings = new List<MemberBinding>();
        var sourceProps = typeof(TSource).GetProperties(BindingFlags.Public | BindingFlags.Instance);
        var destProps = typeof(TDestination).GetProperties(BindingFlags.Public | BindingFlags.Instance)
            .Where(p => p.CanWrite)
            .ToDictionary(p => p.Name, p => p);

        foreach (var sourceProp in sourceProps.Where(p => p.CanRead))
        {
            if (destProps.TryGetValue(sourceProp.Name, out var destProp) && IsAssignable(sourceProp.PropertyType, destProp.PropertyType))
            {
                var sourcePropExpr = Expression.Property(sourceParam, sourceProp);
                Expression valueExpr = sourcePropExpr;

                if (sourceProp.PropertyType != destProp.PropertyType)
                {
                    valueExpr = ConvertValue(sourcePropExpr, destProp.PropertyType);
                }

                bindings.Add(Expression.Bind(destProp, valueExpr));
            }
        }

        var memberInit = Expression.MemberInit(
            Expression.New(typeof(TDestination)),
            bindings);

        var lambda = Expression.Lambda<Func<TSource, TParam, TDestination>>(memberInit, sourceParam, paramParam);

        return lambda.Compile();
    }

    /// <summary>
    /// Records every name match regardless of type compatibility and sets NeedsConversion when the
    /// types differ. The cached list instance itself is returned, so any change a caller makes is
    /// seen by later callers.
    /// </summary>
    private static List<PropertyMapping> BuildPropertyMappings<TSource, TDestination>()
    {
        var mappings = new List<PropertyMapping>();
        var sourceProps = typeof(TSource).GetProperties(BindingFlags.Public | BindingFlags.Instance);
        var destProps = typeof(TDestination).GetProperties(BindingFlags.Public | BindingFlags.Instance)
            .Where(p => p.CanWrite)
            .ToDictionary(p => p.Name, p => p);

        foreach (var sourceProp in sourceProps.Where(p => p.CanRead))
        {
            if (destProps.TryGetValue(sourceProp.Name, out var destProp))
            {
                mappings.Add(new PropertyMapping
                {
                    SourceProperty = sourceProp,
                    DestinationProperty = destProp,
                    NeedsConversion = sourceProp.PropertyType != destProp.PropertyType
                });
            }
        }

        return mappings;
    }

    /// <summary>
    /// Converts a value to the destination type. A null nullable source mapped onto a
    /// non-nullable value type yields that type's default value.
    /// </summary>
    private static Expression ConvertValue(Expression value, Type destType)
    {
        // Example: a null int? Count into int Count becomes GetValueOrDefault(), giving 0, and
        // then a conversion from int to int; an int? holding 5 into long gives 5L. Nullable into
        // nullable, or non-nullable into nullable, skips this step and converts directly.
        if (Nullable.GetUnderlyingType(value.Type) != null && destType.IsValueType && Nullable.GetUnderlyingType(destType) == null)
            value = Expression.Call(value, "GetValueOrDefault", null);
        return Expression.Convert(value, destType);
    }

    private static bool IsAssignable(Type sourceType, Type destType)
    {
        // Identity, reference conversions and wrapping into a nullable pass here, for example
        // string into object or int into int?.
        if (destType.IsAssignableFrom(sourceType))
            return true;

        // Only these six widening numeric pairs are accepted; narrowing such as long to int, and
        // other pairs such as int to float, are rejected.
        if (sourceType == typeof(int) && destType == typeof(long)) return true;
        if (sourceType == typeof(int) && destType == typeof(double)) return true;
        if (sourceType == typeof(int) && destType == typeof(decimal)) return true;
        if (sourceType == typeof(long) && destType == typeof(double)) return true;
        if (sourceType == typeof(long) && destType == typeof(decimal)) return true;
        if (sourceType == typeof(float) && destType == typeof(double)) return true;

        var sourceUnderlying = Nullable.GetUnderlyingType(sourceType);
        var destUnderlying = Nullable.GetUnderlyingType(destType);

        // Nullable sides are unwrapped and checked recursively: int? to long? reduces to int to
        // long, and int to double? reduces to int to double.
        if (sourceUnderlying != null && destUnderlying != null)
            return IsAssignable(sourceUnderlying, destUnderlying);

        if (sourceUnderlying != null)
            return IsAssignable(sourceUnderlying, destType);

        if (destUnderlying != null)
            return IsAssignable(sourceType, destUnderlying);

        // Any other pair, such as string into int, is left unmapped.
        return false;
    }
}

/// <summary>
/// 映射缓存键（内部类型）
/// </summary>
internal sealed class MappingCacheKey : IEquatable<MappingCacheKey>
{
    public Type SourceType { get; }
    public Type DestinationType { get; }
    public Type? ParameterType { get; }
    private readonly int _hashCode;

    public MappingCacheKey(Type sourceType, Type destinationType, Type? parameterType = null)
    {
        SourceType = sourceType;
        DestinationType = destinationType;
        ParameterType = parameterType;
        // The hash is computed once because all three types are fixed at construction; a null
        // ParameterType takes part in both hashing and equality, which keeps two-type keys apart
        // from parameterized ones.
        _hashCode = HashCode.Combine(sourceType, destinationType, parameterType);
    }

    public bool Equals(MappingCacheKey? other)
    {
        if (other is null) return false;
        if (ReferenceEquals(this, other)) return true;
        return SourceType == other.SourceType &&
               DestinationType == other.DestinationType &&
               ParameterType == other.ParameterType;
    }

    public override bool Equals(object? obj) => Equals(obj as MappingCacheKey);

    public override int GetHashCode() => _hashCode;
}

/// <summary>
/// 属性映射信息
/// </summary>
public class PropertyMapping
{
    /// <summary>
    /// BuildPropertyMappings always sets both properties, so the null-forgiving defaults are never
    /// observed on the instances it creates.
    /// </summary>
    public PropertyInfo SourceProperty { get; init; } = null!;
    public PropertyInfo DestinationProperty { get; init; } = null!;
    public bool NeedsConversion { get; init; }
}

/// <summary>
/// 映射缓存统计信息
/// </summary>
public class MappingCacheStats
{
    public int CachedMapperCount { get; init; }
    public int PropertyMappingCount { get; init; }
}
