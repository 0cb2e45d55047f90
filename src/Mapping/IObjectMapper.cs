/*
 * Maps objects to a destination type in several forms: a new instance, in place onto an existing
 * instance, across an enumerable, or across an IQueryable. Project returns an expression tree,
 * which is why System.Linq.Expressions is imported. The configuration region lets callers add,
 * remove, query, list and clear configurations keyed by a source and destination type pair. Each
 * of these operations except listing and clearing comes as a generic overload and as a Type-based
 * overload. Per its own comment, TryMap returns false when the source is null.
 */
using System.Linq.Expressions;

namespace SyleZo.Core.Mapping;

/// <summary>
/// 对象映射器接口
/// 用于 Entity/DTO/ViewModel 之间的类型安全对象转换
/// </summary>
public interface IObjectMapper
{
    /// <summary>将源对象映射为目标类型（推断源类型）</summary>
    TDestination Map<TDestination>(object source);

    /// <summary>将源对象映射为目标类型（显式指定源与目标类型）</summary>
    TDestination Map<TSource, TDestination>(TSource source);

    /// <summary>将源对象映射到已有实例（原地更新）</summary>
    TDestination Map<TSource, TDestination>(TSource source, TDestination destination);

    /// <summary>将源集合映射为目标集合</summary>
    IEnumerable<TDestination> MapEnumerable<TSource, TDestination>(
        IEnumerable<TSource> source);

    /// <summary>将源 IQueryable 映射为目标 IQueryable（支持 EF Core 延迟查询）</summary>
    IQueryable<TDestination> MapQueryable<TSource, TDestination>(
        IQueryable<TSource> source);

    /// <summary>安全映射：源为 null 时返回 false</summary>
    bool TryMap<TSource, TDestination>(TSource source, out TDestination? destination);

    /// <summary>安全映射：目标已有实例时不覆盖 null 值属性</summary>
    bool TryMap<TSource, TDestination>(TSource source, TDestination destination);

    /// <summary>构建类型安全的映射表达式树（供 EF Core 使用）</summary>
    Expression<Func<TSource, TDestination>> Project<TSource, TDestination>();

    #region 配置管理

    void AddConfiguration<TSource, TDestination>(MappingConfiguration<TSource, TDestination> configuration)
        where TSource : class
        where TDestination : class;

    /// <summary>
    /// The configuration is passed as object, so its shape is checked only at run time by the
    /// implementation, not by the compiler.
    /// </summary>
    void AddConfiguration(Type sourceType, Type destinationType, object configuration);

    bool RemoveConfiguration<TSource, TDestination>()
        where TSource : class
        where TDestination : class;

    bool RemoveConfiguration(Type sourceType, Type destinationType);

    bool HasConfiguration<TSource, TDestination>()
        where TSource : class
        where TDestination : class;

    bool HasConfiguration(Type sourceType, Type destinationType);

    /// <summary>
    /// Each entry is a (SourceType, DestinationType) tuple, the same pair the Type-based Has and
    /// Remove overloads take.
    /// </summary>
    IReadOnlyList<(Type SourceType, Type DestinationType)> GetRegisteredConfigurations();

    void ClearConfigurations();

    #endregion
}
