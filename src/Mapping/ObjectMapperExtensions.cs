using System.Linq.Expressions;
using SyleZo.Core.Exceptions;

namespace SyleZo.Core.Mapping;

/// <summary>
/// 对象映射器扩展方法
/// </summary>
/// <remarks>
/// <para>提供便捷的映射 API，使用方式类似 Mapster 的扩展方法风格。</para>
/// <para>性能说明：</para>
/// <para>- 每次调用都会检查 _mapper 是否存在（轻微开销）</para>
/// <para>- 建议：在高度频繁的场景下，启动时一次性调用 SetMapper</para>
/// </remarks>
public static class ObjectMapperExtensions
{
    /// <summary>
    /// Volatile lets the lock-free read in GetMapper see a mapper published by another thread.
    /// </summary>
    private static volatile IObjectMapper? _mapper;
    private static readonly object _lock = new();

    /// <summary>
    /// 设置全局映射器实例
    /// </summary>
    /// <remarks>
    /// <para>在应用启动时调用此方法设置全局映射器。</para>
    /// <para>如果未设置，将自动创建默认的 MapsterObjectMapper。</para>
    /// </remarks>
    /// <param name="mapper">映射器实例</param>
    public static void SetMapper(IObjectMapper mapper)
    {
        SyleZo.Core.Exceptions.Throw.IfNull(mapper, nameof(mapper));
        lock (_lock)
        {
            // Replacing the mapper does not dispose the previous one.
            _mapper = mapper;
        }
    }

    /// <summary>
    /// 重置映射器（仅用于测试）
    /// </summary>
    public static void ResetMapper()
    {
        lock (_lock)
        {
            _mapper = null;
        }
    }

    /// <summary>
    /// 获取当前映射器
    /// </summary>
    public static IObjectMapper GetMapper()
    {
        // Fast path: once a mapper is set, reads take no lock.
        var mapper = _mapper;
        if (mapper != null)
        {
            return mapper;
        }

        lock (_lock)
        {
            // 双重检查
            mapper = _mapper;
            // Checked again under the lock so two first callers never both create a default
            // mapper.
            if (mapper != null)
            {
                return mapper;
            }

            // 自动初始化默认映射器
            mapper = new MapsterObjectMapper();
            _mapper = mapper;
            return mapper;
        }
    }

    /// <summary>
    /// 将源对象映射为目标类型
    /// </summary>
    /// <typeparam name="TDestination">目标类型</typeparam>
    /// <param name="source">源对象（可为 null）</param>
    /// <returns>映射后的目标对象</returns>
    public static TDestination MapTo<TDestination>(this object? source)
    {
        // A null source throws ArgumentNullException from the mapper even though the parameter
        // allows null.
        return GetMapper().Map<TDestination>(source);
    }

    /// <summary>
    /// 将源对象映射为目标类型
    /// </summary>
    /// <typeparam name="TSource">源类型</typeparam>
    /// <typeparam name="TDestination">目标类型</typeparam>
    /// <param name="source">源对象（可为 null）</param>
    /// <returns>映射后的目标对象</returns>
    public static TDestination MapTo<TSource, TDestination>(this TSource? source)
    {
        // Passes null on to Map, which throws for a null source.
        return GetMapper().Map<TSource, TDestination>(source);
    }

    /// <summary>
    /// 将源对象映射到现有目标对象
    /// </summary>
    /// <typeparam name="TSource">源类型</typeparam>
    /// <typeparam name="TDestination">目标类型</typeparam>
    /// <param name="source">源对象（可为 null）</param>
    /// <param name="destination">目标对象</param>
    /// <returns>映射后的目标对象</returns>
    public static TDestination MapTo<TSource, TDestination>(this TSource? source, TDestination destination)
    {
        return GetMapper().Map<TSource, TDestination>(source, destination);
    }

    /// <summary>
    /// 将源集合映射为目标集合
    /// </summary>
    /// <typeparam name="TSource">源类型</typeparam>
    /// <typeparam name="TDestination">目标类型</typeparam>
    /// <param name="source">源集合</param>
    /// <returns>映射后的目标集合</returns>
    public static IEnumerable<TDestination> MapToList<TSource, TDestination>(this IEnumerable<TSource> source)
    {
        return GetMapper().MapEnumerable<TSource, TDestination>(source);
    }

    /// <summary>
    /// 尝试映射（不抛异常）
    /// </summary>
    /// <typeparam name="TSource">源类型</typeparam>
    /// <typeparam name="TDestination">目标类型</typeparam>
    /// <param name="source">源对象（可为 null）</param>
    /// <param name="defaultValue">默认值</param>
    /// <returns>映射后的目标对象，失败时返回默认值</returns>
    public static TDestination? MapToOrDefault<TSource, TDestination>(this TSource? source, TDestination? defaultValue = default)
    {
        // A null source returns defaultValue without touching the mapper.
        if (source is null)
        {
            return defaultValue;
        }

        // Any mapping failure is swallowed and defaultValue is returned, so callers cannot tell a
        // failure from a real result equal to the default.
        if (GetMapper().TryMap<TSource, TDestination>(source, out var result))
        {
            return result;
        }

        return defaultValue;
    }

    /// <summary>
    /// 尝试映射（不抛异常）
    /// </summary>
    /// <typeparam name="TSource">源类型</typeparam>
    /// <typeparam name="TDestination">目标类型</typeparam>
    /// <param name="source">源对象（可为 null）</param>
    /// <param name="destination">映射后的目标对象（成功时包含映射结果）</param>
    /// <returns>true=映射成功，false=映射失败（配置不存在或映射异常）</returns>
    public static bool TryMapTo<TSource, TDestination>(this TSource? source, out TDestination? destination)
    {
        // A null source returns false with a default destination.
        return GetMapper().TryMap<TSource, TDestination>(source, out destination);
    }

    /// <summary>
    /// 投影为查询目标类型
    /// </summary>
    /// <typeparam name="TSource">源类型</typeparam>
    /// <typeparam name="TDestination">目标类型</typeparam>
    /// <param name="source">源查询</param>
    /// <param name="mapper">映射器（必需参数）</param>
    /// <returns>投影后的查询</returns>
    /// <exception cref="ArgumentNullException">当 source 或 mapper 为 null 时抛出</exception>
    /// <remarks>
    /// <para>显式传入映射器，避免与 Mapster.Extensions.ProjectToType 的二义性匹配错误</para>
    /// <para>使用方式：await query.AsNoTracking().ProjectTo&lt;Book, BookDto&gt;(mapper)</para>
    /// </remarks>
    public static IQueryable<TDestination> ProjectTo<TSource, TDestination>(this IQueryable<TSource> source, IObjectMapper mapper)
    {
        SyleZo.Core.Exceptions.Throw.IfNull(source, nameof(source));
        SyleZo.Core.Exceptions.Throw.IfNull(mapper, nameof(mapper));

        // 需要传递给 ProjectTo 的表达式
        var projectionExpression = mapper.Project<TSource, TDestination>();

        // The expression comes from Mapster's projection map, so the query provider translates it
        // instead of running a compiled delegate.
        return source.Select(projectionExpression);
    }

    /// <summary>
    /// 投影为查询目标类型（便捷版本，使用全局映射器）
    /// </summary>
    /// <typeparam name="TSource">源类型</typeparam>
    /// <typeparam name="TDestination">目标类型</typeparam>
    /// <param name="source">源查询</param>
    /// <returns>投影后的查询</returns>
    /// <exception cref="ArgumentNullException">当 source 为 null 时抛出</exception>
    public static IQueryable<TDestination> ProjectTo<TSource, TDestination>(this IQueryable<TSource> source)
    {
        SyleZo.Core.Exceptions.Throw.IfNull(source, nameof(source));

        // 使用全局映射器
        var projectionExpression = GetMapper().Project<TSource, TDestination>();

        return source.Select(projectionExpression);
    }

    /// <summary>
    /// 获取投影表达式（用于查询层）
    /// </summary>
    /// <typeparam name="TSource">源类型</typeparam>
    /// <typeparam name="TDestination">目标类型</typeparam>
    /// <param name="mapper">映射器</param>
    /// <returns>投影表达式</returns>
    /// <exception cref="ArgumentNullException">当 mapper 为 null 时抛出</exception>
    public static Expression<Func<TSource, TDestination>> GetProjection<TSource, TDestination>(
        this IObjectMapper mapper)
    {
        SyleZo.Core.Exceptions.Throw.IfNull(mapper, nameof(mapper));

        return mapper.Project<TSource, TDestination>();
    }
}
