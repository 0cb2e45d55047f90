namespace SyleZo.Core.Mapping;

/// <summary>
/// 映射配置变更类型
/// </summary>
public enum MappingConfigChangeType
{
    /// <summary>添加映射</summary>
    Added,

    /// <summary>移除映射</summary>
    Removed,

    /// <summary>更新映射</summary>
    Updated,

    /// <summary>配置重置</summary>
    Reset
}

/// <summary>
/// 映射配置构建接口 - 纯配置接口
/// </summary>
/// <remarks>
/// 所有映射配置的唯一来源。只负责"声明"映射关系，不负责"执行"映射。
/// 执行映射由 IObjectMapper 负责。
/// 本接口支持运行时动态增量更新，无需重建 Mapster 全局 TypeAdapterConfig。
/// </remarks>
public interface IMappingConfigurator
{
    /// <summary>添加一条类型映射配置（返回配置版本号）</summary>
    long AddMapping<TSource, TDestination>(Action<MappingConfiguration<TSource, TDestination>>? configure = null)
        where TSource : class
        where TDestination : class;

    /// <summary>添加一条无逆向的标准类型映射（属性做简单赋值）</summary>
    long AddMapping(Type sourceType, Type destinationType,
        Dictionary<string, string>? propertyMappings = null);

    /// <summary>移除一条类型映射</summary>
    bool RemoveMapping<TSource, TDestination>()
        where TSource : class
        where TDestination : class;

    /// <summary>移除一条类型映射（非泛型版本）</summary>
    bool RemoveMapping(Type sourceType, Type destinationType);

    /// <summary>更新一条已存在的类型映射</summary>
    long UpdateMapping<TSource, TDestination>(Action<MappingConfiguration<TSource, TDestination>> configure)
        where TSource : class
        where TDestination : class;

    /// <summary>判断是否存在某类型映射</summary>
    bool HasMapping<TSource, TDestination>()
        where TSource : class
        where TDestination : class;

    /// <summary>判断是否存在某类型映射（非泛型版本）</summary>
    bool HasMapping(Type sourceType, Type destinationType);

    /// <summary>获取所有已注册映射的类型对</summary>
    IReadOnlyList<(Type SourceType, Type DestinationType)> GetRegisteredMappings();

    /// <summary>
    /// 当前配置版本号（单调递增）
    /// </summary>
    long CurrentVersion { get; }

    /// <summary>
    /// 获取指定版本之后的所有配置变更记录
    /// </summary>
    IReadOnlyList<MappingConfigChange> GetChangesSince(long sinceVersion);

    /// <summary>
    /// 重置所有映射配置到初始状态（清空所有自定义映射）
    /// </summary>
    void Reset();

    /// <summary>
    /// 映射配置变更事件（用于实例级通知）
    /// </summary>
    event EventHandler<MappingConfigChangedEventArgs>? ConfigurationChanged;
}
