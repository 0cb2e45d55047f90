/*
 * Keeps a numbered, observable record of the type-pair mappings applied to an IObjectMapper. Each
 * add, update, remove and reset is passed through to the mapper. Each mutating method holds one
 * lock while it calls the mapper and then RecordChange, which bumps the version, appends a history
 * entry, logs it and raises ConfigurationChanged. Callers compare a version they already saw with
 * GetChangesSince to find later changes, while existence checks and listings go straight to the
 * mapper without the lock. The non-generic add builds a MappingConfiguration of the runtime types
 * by reflection, and the static extensions combine these calls for batch, get-or-add and
 * conditional adds.
 */
using Microsoft.Extensions.Logging;

using SyleZo.Core.Logging;

namespace SyleZo.Core.Mapping;

/// <summary>
/// 映射配置器实现
/// 
/// <para>功能说明：</para>
/// <list type="bullet">
/// <item><description>封装 IObjectMapper 的配置管理</description></item>
/// <item><description>提供运行时动态配置能力</description></item>
/// <item><description>支持配置变更历史追踪</description></item>
/// <item><description>支持配置变更事件通知</description></item>
/// <item><description>线程安全的配置管理</description></item>
/// </list>
/// 
/// <para>设计原则：</para>
/// <list type="bullet">
/// <item><description>代理模式封装底层映射器</description></item>
/// <item><description>线程安全确保生产环境可靠性</description></item>
/// <item><description>事件驱动支持配置变更监听</description></item>
/// <item><description>历史追踪支持问题排查和审计</description></item>
/// </list>
/// 
/// <para>使用示例：</para>
/// <code>
/// // 创建配置器
/// var mapper = new MapsterObjectMapper();
/// var configurator = new MappingConfigurator(mapper);
/// 
/// // 添加映射
/// configurator.AddMapping&lt;User, UserDto&gt;(m => m
///     .ForMember(d => d.Name, s => s.UserName)
///     .Ignore(d => d.Password));
/// 
/// // 监听配置变更
/// configurator.ConfigurationChanged += (sender, e) =>
/// {
///     _logger.Information("映射配置已变更: {Change}", e.ChangeEntry.Description);
/// };
/// 
/// // 获取变更历史
/// var changes = configurator.GetChangesSince(0);
/// </code>
/// </summary>
public class MappingConfigurator : IMappingConfigurator
{
    /// <summary>
    /// Static, so every configurator instance writes through the same logger context.
    /// </summary>
    private static readonly ILogger Logger = SyleZo.Core.Logging.Log.ForContext<MappingConfigurator>();
    private readonly IObjectMapper _mapper;
    /// <summary>
    /// Entries are appended in version order and are only read or written while _lock is held.
    /// </summary>
    private readonly List<MappingConfigChange> _changeHistory = new();
    /// <summary>
    /// Guards _currentVersion and _changeHistory, and serialises the mapper changes so each
    /// recorded version matches exactly one applied change.
    /// </summary>
    private readonly object _lock = new();
    /// <summary>
    /// Starts at 0, meaning nothing recorded yet; the first change becomes version 1.
    /// </summary>
    private long _currentVersion;

    /// <summary>
    /// 当前配置版本号
    /// </summary>
    public long CurrentVersion
    {
        get
        {
            lock (_lock)
            {
                // Read under the lock so a caller never sees a version whose history entry has not
                // been appended yet.
                return _currentVersion;
            }
        }
    }

    /// <summary>
    /// 配置变更事件
    /// </summary>
    public event EventHandler<MappingConfigChangedEventArgs>? ConfigurationChanged;

    /// <summary>
    /// 初始化 MappingConfigurator 类的新实例
    /// </summary>
    /// <param name="mapper">底层对象映射器</param>
    public MappingConfigurator(IObjectMapper mapper)
    {
        // A null mapper fails here rather than at the first add or remove.
        _mapper = mapper ?? throw new ArgumentNullException(nameof(mapper));
    }

    /// <summary>
    /// 添加映射配置
    /// </summary>
    /// <typeparam name="TSource">源类型</typeparam>
    /// <typeparam name="TDestination">目标类型</typeparam>
    /// <param name="configure">配置映射的操作</param>
    /// <returns>配置版本号</returns>
    public long AddMapping<TSource, TDestination>(
        Action<MappingConfiguration<TSource, TDestination>>? configure = null)
        where TSource : class
        where TDestination : class
    {
        // 创建配置
        var configuration = new MappingConfiguration<TSource, TDestination>();
        // The callback runs before the lock is taken, so if it throws nothing reaches the mapper
        // and no version is used.
        configure?.Invoke(configuration);

        // Applying and recording happen under one lock, so two concurrent adds get consecutive
        // versions in the order they reached the mapper.
        lock (_lock)
        {
            // 应用配置到底层映射器
            _mapper.AddConfiguration(configuration);

            // 记录变更
            var version = RecordChange(
                MappingConfigChangeType.Added,
                typeof(TSource),
                typeof(TDestination),
                $"添加映射: {typeof(TSource).Name} -> {typeof(TDestination).Name}");

            // If AddConfiguration throws, RecordChange is skipped and the version does not move.
            return version;
        }
    }

    /// <summary>
    /// 添加映射配置（非泛型版本）
    /// </summary>
    /// <param name="sourceType">源类型</param>
    /// <param name="destinationType">目标类型</param>
    /// <param name="propertyMappings">属性映射关系</param>
    /// <returns>配置版本号</returns>
    public long AddMapping(
        Type sourceType,
        Type destinationType,
        Dictionary<string, string>? propertyMappings = null)
    {
        ArgumentNullException.ThrowIfNull(sourceType);
        ArgumentNullException.ThrowIfNull(destinationType);

        // Unlike the generic overload, the configuration is built inside the lock.
        lock (_lock)
        {
            // 创建配置对象
            var configuration = CreateConfiguration(sourceType, destinationType, propertyMappings);

            // 应用配置
            _mapper.AddConfiguration(sourceType, destinationType, configuration);

            // 记录变更
            var version = RecordChange(
                MappingConfigChangeType.Added,
                sourceType,
                destinationType,
                $"添加映射: {sourceType.Name} -> {destinationType.Name}");

            return version;
        }
    }

    /// <summary>
    /// 移除映射配置
    /// </summary>
    /// <typeparam name="TSource">源类型</typeparam>
    /// <typeparam name="TDestination">目标类型</typeparam>
    /// <returns>是否成功移除</returns>
    public bool RemoveMapping<TSource, TDestination>()
        where TSource : class
        where TDestination : class
    {
        lock (_lock)
        {
            // The mapper returns false when the pair has no rule; in that case no version is spent
            // and no event fires.
            var result = _mapper.RemoveConfiguration<TSource, TDestination>();

            if (result)
            {
                RecordChange(
                    MappingConfigChangeType.Removed,
                    typeof(TSource),
                    typeof(TDestination),
                    $"移除映射: {typeof(TSource).Name} -> {typeof(TDestination).Name}");
            }

            return result;
        }
    }

    /// <summary>
    /// 移除映射配置（非泛型版本）
    /// </summary>
    /// <param name="sourceType">源类型</param>
    /// <param name="destinationType">目标类型</param>
    /// <returns>是否成功移除</returns>
    public bool RemoveMapping(Type sourceType, Type destinationType)
    {
        ArgumentNullException.ThrowIfNull(sourceType);
        ArgumentNullException.ThrowIfNull(destinationType);

        lock (_lock)
        {
            // Same rule as the generic overload: the version only advances when the mapper reports
            // an actual removal.
            var result = _mapper.RemoveConfiguration(sourceType, destinationType);

            if (result)
            {
                RecordChange(
                    MappingConfigChangeType.Removed,
                    sourceType,
                    destinationType,
                    $"移除映射: {sourceType.Name} -> {destinationType.Name}");
            }

            return result;
        }
    }

    /// <summary>
    /// 更新映射配置
    /// </summary>
    /// <typeparam name="TSource">源类型</typeparam>
    /// <typeparam name="TDestination">目标类型</typeparam>
    /// <param name="configure">配置映射的操作</param>
    /// <returns>配置版本号</returns>
    public long UpdateMapping<TSource, TDestination>(
        Action<MappingConfiguration<TSource, TDestination>> configure)
        where TSource : class
        where TDestination : class
    {
        // Unlike AddMapping, the callback here is required.
        ArgumentNullException.ThrowIfNull(configure);

        lock (_lock)
        {
            // 创建新配置
            var configuration = new MappingConfiguration<TSource, TDestination>();
            // The callback runs while _lock is held, so it should not wait on other threads that
            // use this configurator.
            configure(configuration);

            // 移除旧配置
            _mapper.RemoveConfiguration<TSource, TDestination>();

            // 添加新配置
            _mapper.AddConfiguration(configuration);

            // 记录变更
            var version = RecordChange(
                MappingConfigChangeType.Updated,
                typeof(TSource),
                typeof(TDestination),
                $"更新映射: {typeof(TSource).Name} -> {typeof(TDestination).Name}");

            return version;
        }
    }

    /// <summary>
    /// 检查映射配置是否存在
    /// </summary>
    /// <typeparam name="TSource">源类型</typeparam>
    /// <typeparam name="TDestination">目标类型</typeparam>
    /// <returns>是否存在配置</returns>
    public bool HasMapping<TSource, TDestination>()
        where TSource : class
        where TDestination : class
    {
        // No lock is taken; the answer reflects the mapper at the moment of the call.
        return _mapper.HasConfiguration<TSource, TDestination>();
    }

    /// <summary>
    /// 检查映射配置是否存在（非泛型版本）
    /// </summary>
    /// <param name="sourceType">源类型</param>
    /// <param name="destinationType">目标类型</param>
    /// <returns>是否存在配置</returns>
    public bool HasMapping(Type sourceType, Type destinationType)
    {
        ArgumentNullException.ThrowIfNull(sourceType);
        ArgumentNullException.ThrowIfNull(destinationType);

        return _mapper.HasConfiguration(sourceType, destinationType);
    }

    /// <summary>
    /// 获取所有已注册的映射配置
    /// </summary>
    /// <returns>已注册的映射配置列表</returns>
    public IReadOnlyList<(Type SourceType, Type DestinationType)> GetRegisteredMappings()
    {
        // Goes straight to the mapper, so pairs added to it without this configurator also appear
        // here.
        return _mapper.GetRegisteredConfigurations();
    }

    /// <summary>
    /// 获取配置变更历史
    /// </summary>
    /// <param name="sinceVersion">起始版本号</param>
    /// <returns>变更历史列表</returns>
    public IReadOnlyList<MappingConfigChange> GetChangesSince(long sinceVersion)
    {
        lock (_lock)
        {
            // The filter is strictly greater-than. With versions 1 to 5 recorded, sinceVersion 3
            // returns versions 4 and 5, and 0 returns all five. ToList copies the entries, so
            // later changes do not alter the returned list.
            return _changeHistory
                .Where(c => c.Version > sinceVersion)
                .ToList()
                .AsReadOnly();
        }
    }

    /// <summary>
    /// 重置所有配置
    /// </summary>
    public void Reset()
    {
        lock (_lock)
        {
            // Clearing removes every type-pair rule on the mapper, including rules that were not
            // added through this configurator; Mapster's built-in rules stay.
            _mapper.ClearConfigurations();

            // A Reset entry is recorded even when the mapper had no rules. object is used for both
            // types because no single pair applies.
            RecordChange(
                MappingConfigChangeType.Reset,
                typeof(object),
                typeof(object),
                "重置所有映射配置");

            Logger.Information("映射配置已重置");
        }
    }

    #region 私有方法

    /// <summary>
    /// 记录配置变更
    /// </summary>
    private long RecordChange(
        MappingConfigChangeType changeType,
        Type sourceType,
        Type destinationType,
        string description)
    {
        // 递增版本号
        _currentVersion++;

        // 创建变更记录
        var change = new MappingConfigChange
        {
            Version = _currentVersion,
            Timestamp = DateTime.UtcNow,
            ChangeType = changeType,
            SourceType = sourceType,
            DestinationType = destinationType,
            Description = description
        };

        // 添加到历史记录
        _changeHistory.Add(change);

        Logger.Debug(
            "映射配置变更: {Description}, 版本: {Version}",
            description, _currentVersion);

        // 触发事件
        ConfigurationChanged?.Invoke(this, new MappingConfigChangedEventArgs(change));

        return _currentVersion;
    }

    /// <summary>
    /// 创建配置对象
    /// </summary>
    private static object CreateConfiguration(
        Type sourceType,
        Type destinationType,
        Dictionary<string, string>? propertyMappings)
    {
        // 创建 MappingConfiguration<TSource, TDestination> 实例
        var configurationType = typeof(MappingConfiguration<,>)
            .MakeGenericType(sourceType, destinationType);

        var configuration = Activator.CreateInstance(configurationType);

        // 应用属性映射
        if (propertyMappings != null && configuration != null)
        {
            // The (string, string) overload; ForMember also has an expression overload.
            var forMemberMethod = configurationType.GetMethod("ForMember", [typeof(string), typeof(string)]);
            // If no such overload is found, the entries are not applied and the bare configuration
            // is returned.
            if (forMemberMethod != null)
            {
                foreach (var mapping in propertyMappings)
                {
                    forMemberMethod.Invoke(configuration, new object[] { mapping.Key, mapping.Value });
                }
            }
        }

        // A null instance is turned into InvalidOperationException, so the mapper never receives a
        // null configuration.
        return configuration
            ?? throw new InvalidOperationException(
                $"无法创建映射配置: {sourceType.Name} -> {destinationType.Name}");
    }

    #endregion
}

/// <summary>
/// 映射配置器扩展方法
/// </summary>
public static class MappingConfiguratorExtensions
{
    /// <summary>
    /// 批量添加映射配置
    /// </summary>
    /// <param name="configurator">映射配置器</param>
    /// <param name="configurations">配置列表</param>
    /// <returns>最后一个配置的版本号</returns>
    public static long AddMappings(
        this IMappingConfigurator configurator,
        IEnumerable<(Type SourceType, Type DestinationType, Dictionary<string, string>? PropertyMappings)> configurations)
    {
        ArgumentNullException.ThrowIfNull(configurator);
        ArgumentNullException.ThrowIfNull(configurations);

        // An empty sequence leaves this at 0 and records nothing.
        long version = 0;
        foreach (var (sourceType, destinationType, propertyMappings) in configurations)
        {
            // Each entry is its own locked call with its own version. Starting from version 4,
            // three entries return 7 if no other thread records a change in between. If one entry
            // throws, the earlier entries stay applied.
            version = configurator.AddMapping(sourceType, destinationType, propertyMappings);
        }

        return version;
    }

    /// <summary>
    /// 如果映射不存在则添加
    /// </summary>
    /// <typeparam name="TSource">源类型</typeparam>
    /// <typeparam name="TDestination">目标类型</typeparam>
    /// <param name="configurator">映射配置器</param>
    /// <param name="configure">配置映射的操作</param>
    /// <returns>配置版本号（如果添加）或当前版本号（如果已存在）</returns>
    public static long GetOrAddMapping<TSource, TDestination>(
        this IMappingConfigurator configurator,
        Action<MappingConfiguration<TSource, TDestination>>? configure = null)
        where TSource : class
        where TDestination : class
    {
        ArgumentNullException.ThrowIfNull(configurator);

        if (configurator.HasMapping<TSource, TDestination>())
        {
            // An existing pair is left untouched, and the version returned is the current one.
            return configurator.CurrentVersion;
        }

        // The null callback is passed on, and AddMapping then adds the pair with an empty
        // configuration.
        return configurator.AddMapping(configure);
    }

    /// <summary>
    /// 条件添加映射
    /// </summary>
    /// <typeparam name="TSource">源类型</typeparam>
    /// <typeparam name="TDestination">目标类型</typeparam>
    /// <param name="configurator">映射配置器</param>
    /// <param name="condition">添加条件</param>
    /// <param name="configure">配置映射的操作</param>
    /// <returns>配置版本号（如果添加）或当前版本号（如果未添加）</returns>
    public static long AddMappingIf<TSource, TDestination>(
        this IMappingConfigurator configurator,
        bool condition,
        Action<MappingConfiguration<TSource, TDestination>>? configure = null)
        where TSource : class
        where TDestination : class
    {
        ArgumentNullException.ThrowIfNull(configurator);

        if (condition)
        {
            return configurator.AddMapping(configure);
        }

        // When the condition is false nothing is recorded, so the returned value equals the
        // version before the call.
        return configurator.CurrentVersion;
    }
}
