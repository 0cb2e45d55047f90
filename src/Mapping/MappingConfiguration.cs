/*
 * Collects the rules for one mapping direction from TSource to TDestination in a fluent style.
 * Renamed members go into a case-insensitive map from source name to destination name, and skipped
 * destination members go into a case-insensitive set. A reverse-mapping flag is kept alongside
 * them. Each configuration method checks its input, writes to that shared state and returns the
 * same instance, so calls can be chained. The lambda overloads first reduce their expressions to
 * bare member names through GetPropertyName. MappingConfigChange is a plain data record describing
 * one configuration change by version, time, kind, types and description.
 */
using System.Linq.Expressions;
using System.Reflection;

using SyleZo.Core.Exceptions;

namespace SyleZo.Core.Mapping;

/// <summary>
/// 映射配置类，用于定义单个映射方向的配置
/// </summary>
/// <typeparam name="TSource">源类型</typeparam>
/// <typeparam name="TDestination">目标类型</typeparam>
public class MappingConfiguration<TSource, TDestination>
{
    /// <summary>
    /// 获取属性映射字典
    /// </summary>
    internal Dictionary<string, string> PropertyMappings { get; } = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// 获取忽略的属性集合
    /// </summary>
    internal HashSet<string> IgnoredProperties { get; } = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// 获取是否需要创建反向映射
    /// </summary>
    internal bool HasReverseMap { get; private set; }

    /// <summary>
    /// 配置特定成员的映射关系
    /// </summary>
    /// <param name="sourceProperty">源属性名</param>
    /// <param name="destinationProperty">目标属性名</param>
    /// <returns>当前配置实例，支持链式调用</returns>
    public MappingConfiguration<TSource, TDestination> ForMember(
        string sourceProperty,
        string destinationProperty)
    {
        // Whitespace-only names are rejected just like null or empty ones. Names are not checked
        // against the real members of TSource or TDestination.
        if (string.IsNullOrWhiteSpace(sourceProperty))
            throw new ArgumentException("源属性名不能为空", nameof(sourceProperty));

        if (string.IsNullOrWhiteSpace(destinationProperty))
            throw new ArgumentException("目标属性名不能为空", nameof(destinationProperty));

        // Entries are keyed by source name without regard to case, so a later ForMember for "name"
        // replaces an earlier one for "Name". Two different sources may still map to the same
        // destination.
        PropertyMappings[sourceProperty] = destinationProperty;
        return this;
    }

    /// <summary>
    /// 配置特定成员的映射关系（强类型版本）
    /// </summary>
    /// <typeparam name="TSourceProperty">源属性类型</typeparam>
    /// <typeparam name="TDestinationProperty">目标属性类型</typeparam>
    /// <param name="sourceProperty">源属性表达式</param>
    /// <param name="destinationProperty">目标属性表达式</param>
    /// <returns>当前配置实例，支持链式调用</returns>
    public MappingConfiguration<TSource, TDestination> ForMember<TSourceProperty, TDestinationProperty>(
        Expression<Func<TSource, TSourceProperty>> sourceProperty,
        Expression<Func<TDestination, TDestinationProperty>> destinationProperty)
    {
        // Both expressions must be present before their member names can be read.
        Ensure.NotNull(sourceProperty, nameof(sourceProperty));
        Ensure.NotNull(destinationProperty, nameof(destinationProperty));

        // Both lambdas become bare member names, so the result matches the string overload called
        // with those names.
        var sourceName = GetPropertyName(sourceProperty);
        var destinationName = GetPropertyName(destinationProperty);

        PropertyMappings[sourceName] = destinationName;
        return this;
    }

    /// <summary>
    /// 忽略目标类型中的指定属性
    /// </summary>
    /// <param name="destinationProperty">目标属性名</param>
    /// <returns>当前配置实例，支持链式调用</returns>
    public MappingConfiguration<TSource, TDestination> Ignore(string destinationProperty)
    {
        if (string.IsNullOrWhiteSpace(destinationProperty))
            throw new ArgumentException("目标属性名不能为空", nameof(destinationProperty));

        // Because this is a case-insensitive set, ignoring "Id" and then "ID" leaves a single
        // entry.
        IgnoredProperties.Add(destinationProperty);
        return this;
    }

    /// <summary>
    /// 忽略目标类型中的指定属性（强类型版本）
    /// </summary>
    /// <typeparam name="TProperty">属性类型</typeparam>
    /// <param name="destinationProperty">目标属性表达式</param>
    /// <returns>当前配置实例，支持链式调用</returns>
    public MappingConfiguration<TSource, TDestination> Ignore<TProperty>(
        Expression<Func<TDestination, TProperty>> destinationProperty)
    {
        Ensure.NotNull(destinationProperty, nameof(destinationProperty));

        var propertyName = GetPropertyName(destinationProperty);
        IgnoredProperties.Add(propertyName);
        return this;
    }

    /// <summary>
    /// 批量忽略目标类型中的多个属性
    /// </summary>
    /// <param name="destinationProperties">目标属性名列表</param>
    /// <returns>当前配置实例，支持链式调用</returns>
    public MappingConfiguration<TSource, TDestination> IgnoreMany(
        params string[] destinationProperties)
    {
        foreach (var propertyName in destinationProperties)
        {
            // Unlike Ignore, blank names here are skipped silently instead of throwing, so
            // IgnoreMany("", "Id") ignores only Id.
            if (!string.IsNullOrWhiteSpace(propertyName))
            {
                IgnoredProperties.Add(propertyName);
            }
        }

        return this;
    }

    /// <summary>
    /// 标记需要创建反向映射
    /// </summary>
    /// <returns>当前配置实例，支持链式调用</returns>
    public MappingConfiguration<TSource, TDestination> ReverseMap()
    {
        // This only sets a flag and builds no reverse rules itself. Calling it again changes
        // nothing.
        HasReverseMap = true;
        return this;
    }

    /// <summary>
    /// 获取属性名称
    /// </summary>
    /// <typeparam name="T">类型</typeparam>
    /// <typeparam name="TProperty">属性类型</typeparam>
    /// <param name="expression">属性表达式</param>
    /// <returns>属性名</returns>
    private static string GetPropertyName<T, TProperty>(
        Expression<Func<T, TProperty>> expression)
    {
        // Plain property access such as x => x.Name yields "Name". For x => x.Address.City only
        // the last member, "City", is returned.
        if (expression.Body is MemberExpression memberExpression &&
            memberExpression.Member is PropertyInfo)
        {
            return memberExpression.Member.Name;
        }

        // A value-type property boxed to object arrives wrapped in a Convert node, as in x =>
        // (object)x.Age. The inner member's name is taken without checking that it is a property.
        if (expression.Body is UnaryExpression unaryExpression)
        {
            if (unaryExpression.Operand is MemberExpression innerMember)
            {
                return innerMember.Member.Name;
            }
        }

        // Direct field access, method calls, constants and any other shape of body end here.
        throw new ArgumentException(
            $"表达式必须是属性访问表达式: {expression}");
    }
}

/// <summary>
/// 映射配置变更记录
/// </summary>
public class MappingConfigChange
{
    /// <summary>
    /// 版本号（单调递增）
    /// </summary>
    public long Version { get; init; }

    /// <summary>
    /// 变更时间
    /// </summary>
    public DateTime Timestamp { get; init; }

    /// <summary>
    /// 变更类型
    /// </summary>
    public MappingConfigChangeType ChangeType { get; init; }

    /// <summary>
    /// 源类型
    /// </summary>
    public Type SourceType { get; init; } = typeof(object);

    /// <summary>
    /// 目标类型
    /// </summary>
    public Type DestinationType { get; init; } = typeof(object);

    /// <summary>
    /// 变更描述
    /// </summary>
    public string? Description { get; init; }
}
