using System.Collections.Concurrent;
using System.ComponentModel;
using System.Diagnostics;
using System.Diagnostics.Metrics;
using System.Reflection;
using Mapster;
using Mapster.Models;
using MapsterMapper;
using Microsoft.Extensions.Logging;
using SyleZo.Core.Exceptions;
using SyleZo.Core.Logging;
using Throw = SyleZo.Core.Exceptions.Throw; // 显式导入，防止 .NET 10 双重定义问题




namespace SyleZo.Core.Mapping;

/// <summary>
/// Mapster 实现的 IObjectMapper
/// 
/// <para>使用 Mapster 库实现高性能对象映射</para>
/// 
/// <para>核心特性：</para>
/// <list type="bullet">
/// <item><description>零热路径反射，编译后 delegate</description></item>
/// <item><description>线程安全，支持高并发场景</description></item>
/// <item><description>支持性能监控和日志记录</description></item>
/// <item><description>支持 IQueryable 投影（SQL 层映射）</description></item>
/// </list>
/// 
/// <para>设计原则：</para>
/// <list type="bullet">
/// <item><description>热路径零反射 - 编译时生成映射代码</description></item>
/// <item><description>异常描述清晰 - 包含完整的上下文信息</description></item>
/// <item><description>接口隔离 - 核心层不暴露 Mapster 类型</description></item>
/// <item><description>规则可维护 - 配置集中管理，支持版本控制</description></item>
/// <item><description>线程安全 - TypeAdapterConfig 线程安全，Mapper 无状态</description></item>
/// <item><description>可观测性 - 正确使用 Meter API 记录性能指标</description></item>
/// </list>
/// 
/// <para>注意事项：</para>
/// <list type="bullet">
/// <item><description>TypeAdapterConfig 可被配置但不应在 Mapper 中缓存（避免缓存失效问题）</description></item>
/// <item><description>GetRegisteredConfigurations 依赖 Mapster 规则的字符串格式，版本升级时需测试</description></item>
/// <item><description>IMeterFactory 是可选参数，未提供时不记录性能指标</description></item>
/// </list>
/// </summary>
internal sealed class MapsterObjectMapper : IObjectMapper, IDisposable
{
    /// <summary>
    /// Built once from _config; rules changed on _config later are seen through the same config
    /// object.
    /// </summary>
    private readonly Mapper _mapper;
    private readonly TypeAdapterConfig _config;
    private readonly MappingOptions _options;
    private readonly Counter<long>? _mapCounter;
    private readonly Histogram<double>? _mapDuration;
    private readonly Meter? _meter;
    private bool _disposed;

    #region 构造函数

    /// <summary>
    /// 使用默认配置创建映射器
    /// </summary>
    public MapsterObjectMapper()
        : this(new MappingOptions(), new TypeAdapterConfig())
    {
    }

    /// <summary>
    /// 使用自定义 TypeAdapterConfig 创建映射器
    /// </summary>
    /// <param name="config">Mapster 适配器配置</param>
    public MapsterObjectMapper(TypeAdapterConfig config)
        : this(new MappingOptions(), config)
    {
    }

    /// <summary>
    /// 使用自定义选项创建映射器
    /// </summary>
    /// <param name="options">映射配置选项</param>
    public MapsterObjectMapper(MappingOptions options)
        : this(options, new TypeAdapterConfig())
    {
    }

    /// <summary>
    /// 使用完整配置创建映射器
    /// </summary>
    /// <param name="options">映射配置选项</param>
    /// <param name="config">Mapster 适配器配置</param>
    /// <param name="meterFactory">指标工厂（可选，用于创建自定义 Meter）</param>
    public MapsterObjectMapper(MappingOptions options, TypeAdapterConfig config, IMeterFactory? meterFactory = null)
    {
        // A null options or config is replaced with defaults instead of throwing.
        _options = options ?? new MappingOptions();
        _config = config ?? new TypeAdapterConfig();

        // 应用全局配置到默认适配器
        _config.Default
            .PreserveReference(_options.EnableDeepMapping)
            .IgnoreNullValues(_options.IgnoreNullValues)
            .MaxDepth(_options.MaxRecursionDepth);

        // 配置忽略只读属性
        if (_options.IgnoreReadOnlyProperties)
        {
            // Only properties carrying ReadOnlyAttribute are skipped; get-only properties without
            // the attribute are not affected.
            _config.Default.IgnoreAttribute(typeof(ReadOnlyAttribute));
        }

        _mapper = new Mapper(_config);

        // 初始化性能指标（可选）
        if (_options.EnableMetrics && meterFactory != null)
        {
            _meter = meterFactory.Create("SyleZo.Core.Mapping");
            _mapCounter = _meter.CreateCounter<long>("mapping_count", "次");
            _mapDuration = _meter.CreateHistogram<double>("mapping_duration_ms", "毫秒");
        }

        // 启动时验证映射配置（可选）
        if (_options.ValidateMappings)
        {
            // Runs after the defaults are applied; a missing pair only logs a warning and never
            // fails construction.
            ValidateMappings(_config, _options.MappingsToValidate);
        }
    }

    #endregion

    #region 基础映射

    /// <summary>
    /// 将源对象映射到目标类型
    /// </summary>
    /// <typeparam name="TDestination">目标类型</typeparam>
    /// <param name="source">源对象</param>
    /// <returns>映射后的目标对象</returns>
    /// <exception cref="ArgumentNullException">当 source 为 null 时抛出</exception>
    /// <exception cref="MappingException">当映射失败时抛出，包含详细的错误信息</exception>
    public TDestination Map<TDestination>(object source)
    {
        if (source == null)
        {
            throw new ArgumentNullException(nameof(source));
        }

        // The stopwatch exists only when metrics are on; otherwise the duration passed on is 0.
        var stopwatch = _options.EnableMetrics ? Stopwatch.StartNew() : null;

        try
        {
            var result = _mapper.Map<TDestination>(source);
            // The duration is truncated to whole milliseconds, so a 0.8 ms mapping is recorded as
            // 0.
            RecordMetrics(source.GetType().Name, typeof(TDestination).Name, (long)(stopwatch?.Elapsed.TotalMilliseconds ?? 0), success: true);
            return result;
        }
        catch (Exception ex)
        {
            // Failures are recorded before being wrapped, so failed mappings are counted with the
            // success tag set to False.
            RecordMetrics(source.GetType().Name, typeof(TDestination).Name, (long)(stopwatch?.Elapsed.TotalMilliseconds ?? 0), success: false);
            throw new MappingException($"映射失败: {source.GetType().Name} -> {typeof(TDestination).Name}", ex);
        }
    }

    /// <summary>
    /// 将源对象映射到目标类型（泛型版本）
    /// </summary>
    /// <typeparam name="TSource">源类型</typeparam>
    /// <typeparam name="TDestination">目标类型</typeparam>
    /// <param name="source">源对象</param>
    /// <returns>映射后的目标对象</returns>
    /// <exception cref="ArgumentNullException">当 source 为 null 时抛出</exception>
    /// <exception cref="MappingException">当映射失败时抛出，包含详细的错误信息</exception>
    public TDestination Map<TSource, TDestination>(TSource source)
    {
        // The pattern match also accepts value-type sources without boxing; only a null reference
        // or null Nullable is rejected.
        if (source is null)
        {
            throw new ArgumentNullException(nameof(source));
        }

        var stopwatch = _options.EnableMetrics ? Stopwatch.StartNew() : null;

        try
        {
            var result = _mapper.Map<TSource, TDestination>(source);
            RecordMetrics(typeof(TSource).Name, typeof(TDestination).Name, (long)(stopwatch?.Elapsed.TotalMilliseconds ?? 0), success: true);
            return result;
        }
        catch (Exception ex)
        {
            RecordMetrics(typeof(TSource).Name, typeof(TDestination).Name, (long)(stopwatch?.Elapsed.TotalMilliseconds ?? 0), success: false);
            throw new MappingException($"映射失败: {typeof(TSource).Name} -> {typeof(TDestination).Name}", ex);
        }
    }

    /// <summary>
    /// 将源对象映射到现有目标对象（更新映射）
    /// </summary>
    /// <typeparam name="TSource">源类型</typeparam>
    /// <typeparam name="TDestination">目标类型</typeparam>
    /// <param name="source">源对象</param>
    /// <param name="destination">目标对象</param>
    /// <returns>更新后的目标对象</returns>
    public TDestination Map<TSource, TDestination>(TSource source, TDestination destination)
    {
        if (source == null)
        {
            throw new ArgumentNullException(nameof(source));
        }

        if (destination == null)
        {
            throw new ArgumentNullException(nameof(destination));
        }

        var stopwatch = _options.EnableMetrics ? Stopwatch.StartNew() : null;

        try
        {
            // Mapster writes into the given destination; the returned object is the mapped result
            // and may be the same instance.
            var result = _mapper.Map(source, destination);
            RecordMetrics(typeof(TSource).Name, typeof(TDestination).Name, (long)(stopwatch?.Elapsed.TotalMilliseconds ?? 0), success: true);
            return result;
        }
        catch (Exception ex)
        {
            RecordMetrics(typeof(TSource).Name, typeof(TDestination).Name, (long)(stopwatch?.Elapsed.TotalMilliseconds ?? 0), success: false);
            throw new MappingException($"映射失败: {typeof(TSource).Name} -> {typeof(TDestination).Name}", ex);
        }
    }

    #endregion

    #region 集合映射

    /// <summary>
    /// 将源集合映射到目标集合
    /// </summary>
    /// <typeparam name="TSource">源类型</typeparam>
    /// <typeparam name="TDestination">目标类型</typeparam>
    /// <param name="source">源集合</param>
    /// <returns>映射后的目标集合</returns>
    /// <exception cref="ArgumentNullException">当 source 为 null 时抛出</exception>
    /// <exception cref="MappingException">当映射失败时抛出，包含详细的错误信息</exception>
    public IEnumerable<TDestination> MapEnumerable<TSource, TDestination>(IEnumerable<TSource> source)
    {
        if (source == null)
        {
            throw new ArgumentNullException(nameof(source));
        }

        var stopwatch = _options.EnableMetrics ? Stopwatch.StartNew() : null;

        try
        {
            // The timing covers only what Mapster does inside this call; if the result is
            // evaluated lazily, later enumeration is not measured and its errors are not wrapped.
            var result = _mapper.Map<IEnumerable<TDestination>>(source);
            RecordMetrics(typeof(TSource).Name, typeof(TDestination).Name, (long)(stopwatch?.Elapsed.TotalMilliseconds ?? 0), success: true);
            return result;
        }
        catch (Exception ex)
        {
            RecordMetrics(typeof(TSource).Name, typeof(TDestination).Name, (long)(stopwatch?.Elapsed.TotalMilliseconds ?? 0), success: false);
            throw new MappingException($"集合映射失败: {typeof(TSource).Name} -> {typeof(TDestination).Name}", ex);
        }
    }

    #endregion

    #region 查询映射

    /// <summary>
    /// 将 IQueryable 映射到目标类型（支持 SQL 层投影）
    /// </summary>
    /// <typeparam name="TSource">源类型</typeparam>
    /// <typeparam name="TDestination">目标类型</typeparam>
    /// <param name="source">源查询</param>
    /// <returns>映射后的查询</returns>
    public IQueryable<TDestination> MapQueryable<TSource, TDestination>(IQueryable<TSource> source)
    {
        if (source == null)
        {
            throw new ArgumentNullException(nameof(source));
        }

        // Nothing is timed or wrapped here; errors appear only when the query provider translates
        // or runs the query.
        return source.ProjectToType<TDestination>(_config);
    }

    #endregion

    #region 存在性检查

    /// <summary>
    /// 将源对象映射到目标类型（不抛异常）
    /// </summary>
    /// <typeparam name="TSource">源类型</typeparam>
    /// <typeparam name="TDestination">目标类型</typeparam>
    /// <param name="source">源对象</param>
    /// <param name="destination">映射后的目标对象（成功时包含映射结果）</param>
    /// <returns>true=映射成功，false=映射失败（配置不存在或映射异常）</returns>
    public bool TryMap<TSource, TDestination>(TSource source, out TDestination? destination)
    {
        // Destination is set to default first, so it holds default on every false return.
        destination = default;

        if (source is null)
        {
            // A null source is reported as a failure, not as a successful null result.
            return false;
        }

        try
        {
            destination = _mapper.Map<TSource, TDestination>(source);
            return true;
        }
        catch (Exception ex)
        {
            // 记录映射失败的警告日志
            if (_options.EnableLogging && _options.LogTryMapErrors)
            {
                // Logged at Debug level despite the warning wording, so it only appears when the
                // Debug level is enabled.
                Log.Debug(
                    "[ObjectMapper] TryMap 失败: {SourceType} -> {DestinationType} | Error: {Error}",
                    typeof(TSource).Name, typeof(TDestination).Name, ex.Message);
            }
            return false;
        }
    }

    /// <summary>
    /// 尝试将源对象映射到现有目标对象（不抛异常）
    /// </summary>
    /// <typeparam name="TSource">源类型</typeparam>
    /// <typeparam name="TDestination">目标类型</typeparam>
    /// <param name="source">源对象</param>
    /// <param name="destination">现有目标对象（映射结果会直接更新到此对象）</param>
    /// <returns>true=映射成功，false=映射失败（配置不存在或映射异常）</returns>
    public bool TryMap<TSource, TDestination>(TSource source, TDestination destination)
    {
        if (source is null || destination is null)
        {
            return false;
        }

        try
        {
            // On failure the destination may already be partly updated; false does not mean it was
            // left untouched.
            _mapper.Map(source, destination);
            return true;
        }
        catch (Exception ex)
        {
            // 记录映射失败的警告日志
            if (_options.EnableLogging && _options.LogTryMapErrors)
            {
                Log.Debug(
                    "[ObjectMapper] TryMap 失败: {SourceType} -> {DestinationType} | Error: {Error}",
                    typeof(TSource).Name, typeof(TDestination).Name, ex.Message);
            }
            return false;
        }
    }

    /// <summary>
    /// 创建投影表达式（用于 IQueryable 的 SQL 层映射）
    /// </summary>
    /// <typeparam name="TSource">源类型</typeparam>
    /// <typeparam name="TDestination">目标类型</typeparam>
    /// <returns>投影表达式</returns>
    public System.Linq.Expressions.Expression<Func<TSource, TDestination>> Project<TSource, TDestination>()
    {
        var tuple = new TypeTuple(typeof(TSource), typeof(TDestination));
        // The cast holds because a TypeTuple of TSource and TDestination with Projection yields a
        // lambda of that exact delegate type.
        return (System.Linq.Expressions.Expression<Func<TSource, TDestination>>)_config.CreateMapExpression(tuple, MapType.Projection);
    }

    #endregion

    #region 配置管理

    /// <summary>
    /// 添加类型映射配置
    /// </summary>
    /// <typeparam name="TSource">源类型</typeparam>
    /// <typeparam name="TDestination">目标类型</typeparam>
    /// <param name="configuration">映射配置</param>
    public void AddConfiguration<TSource, TDestination>(MappingConfiguration<TSource, TDestination> configuration)
        where TSource : class
        where TDestination : class
    {
        ArgumentNullException.ThrowIfNull(configuration);

        // 转换为 Mapster 配置：NewConfig replaces any earlier rule for the pair and drops its
        // compiled map, so an updated mapping takes effect on the next Map call.
        var setter = _config.NewConfig<TSource, TDestination>();

        // 应用反向映射：the two-way setter must carry the member maps so the reverse gets them too
        var twoWays = configuration.HasReverseMap ? setter.TwoWays() : null;

        // 应用属性映射
        foreach (var mapping in configuration.PropertyMappings)
        {
            // PropertyMappings keys are source members and values are destination members; Mapster
            // takes the destination first.
            if (twoWays != null)
                twoWays.Map(mapping.Value, mapping.Key);
            else
                setter.Map(mapping.Value, mapping.Key);
        }

        // 应用忽略属性
        foreach (var ignored in configuration.IgnoredProperties)
        {
            setter.Ignore(ignored);
        }

        // Clears the cached list so the next GetRegisteredConfigurations call reads the rules
        // again.
        _cachedConfigurations = null;
    }

    /// <summary>
    /// 添加类型映射配置（非泛型版本）
    /// </summary>
    /// <param name="sourceType">源类型</param>
    /// <param name="destinationType">目标类型</param>
    /// <param name="configuration">映射配置对象</param>
    public void AddConfiguration(Type sourceType, Type destinationType, object configuration)
    {
        ArgumentNullException.ThrowIfNull(sourceType);
        ArgumentNullException.ThrowIfNull(destinationType);
        ArgumentNullException.ThrowIfNull(configuration);

        // The object is a MappingConfiguration<TSource, TDestination> of these types; it goes
        // through the generic overload
        var expected = typeof(MappingConfiguration<,>).MakeGenericType(sourceType, destinationType);
        if (configuration.GetType() != expected)
        {
            throw new ArgumentException($"配置对象必须是 {expected.Name}", nameof(configuration));
        }

        GetType().GetMethods()
            .Single(m => m.Name == nameof(AddConfiguration) && m.IsGenericMethodDefinition)
            .MakeGenericMethod(sourceType, destinationType)
            .Invoke(this, [configuration]);
    }

    /// <summary>
    /// 移除类型映射配置
    /// </summary>
    /// <typeparam name="TSource">源类型</typeparam>
    /// <typeparam name="TDestination">目标类型</typeparam>
    /// <returns>是否成功移除</returns>
    public bool RemoveConfiguration<TSource, TDestination>()
        where TSource : class
        where TDestination : class
    {
        return RemoveConfiguration(typeof(TSource), typeof(TDestination));
    }

    /// <summary>
    /// 移除类型映射配置（非泛型版本）
    /// </summary>
    /// <param name="sourceType">源类型</param>
    /// <param name="destinationType">目标类型</param>
    /// <returns>是否成功移除</returns>
    public bool RemoveConfiguration(Type sourceType, Type destinationType)
    {
        ArgumentNullException.ThrowIfNull(sourceType);
        ArgumentNullException.ThrowIfNull(destinationType);

        // The config's rule map, keyed by the type pair, holds the rules added for pairs
        var key = new TypeTuple(sourceType, destinationType);
        if (!_config.RuleMap.ContainsKey(key))
        {
            return false;
        }

        // NewConfig drops the pair's compiled map; the fresh rule is then removed with the old one
        _config.NewConfig(sourceType, destinationType);
        if (_config.RuleMap.TryRemove(key, out var rule))
        {
            _config.Rules.Remove(rule);
        }

        _cachedConfigurations = null;
        return true;
    }

    /// <summary>
    /// 检查类型映射配置是否存在
    /// </summary>
    /// <typeparam name="TSource">源类型</typeparam>
    /// <typeparam name="TDestination">目标类型</typeparam>
    /// <returns>是否存在配置</returns>
    public bool HasConfiguration<TSource, TDestination>()
        where TSource : class
        where TDestination : class
    {
        return HasConfiguration(typeof(TSource), typeof(TDestination));
    }

    /// <summary>
    /// 检查类型映射配置是否存在（非泛型版本）
    /// </summary>
    /// <param name="sourceType">源类型</param>
    /// <param name="destinationType">目标类型</param>
    /// <returns>是否存在配置</returns>
    public bool HasConfiguration(Type sourceType, Type destinationType)
    {
        ArgumentNullException.ThrowIfNull(sourceType);
        ArgumentNullException.ThrowIfNull(destinationType);

        return _config.RuleMap.ContainsKey(new TypeTuple(sourceType, destinationType));
    }

    /// <summary>
    /// 缓存的配置列表（避免重复查询）
    /// 
    /// <para>⚠️ 并发安全性：可能被读取多次并计算，最终一致性，无锁开销</para>
    /// </summary>
    private List<(Type SourceType, Type DestinationType)>? _cachedConfigurations;

    /// <summary>
    /// 获取所有已注册的映射配置（带缓存）
    /// 
    /// <para>注意：仅适合调试和监控用途</para>
    /// <para>数据来源：TypeAdapterConfig.RuleMap</para>
    /// </summary>
    public IReadOnlyList<(Type SourceType, Type DestinationType)> GetRegisteredConfigurations()
    {
        // 如果已缓存，直接返回
        if (_cachedConfigurations != null)
        {
            // The cached list is returned as-is; callers share it and must not change it.
            return _cachedConfigurations;
        }

        // 数据来源：_config.RuleMap（按类型对登记的规则）
        var configurations = _config.RuleMap.Keys
            .Select(k => (k.Source, k.Destination))
            .ToList();

        // 缓存结果但不锁定 _config 的并发修改
        _cachedConfigurations = configurations;

        // The cache is written without a lock; a concurrent change can reset it before or after
        // this store, so a stale list may be kept until the next change.
        return configurations;
    }

    /// <summary>
    /// 清空所有配置
    /// </summary>
    public void ClearConfigurations()
    {
        // Only the pairs' rules go; Mapster's built-in rules stay, so new pairs still map.
        foreach (var key in _config.RuleMap.Keys.ToList())
        {
            RemoveConfiguration(key.Source, key.Destination);
        }

        _cachedConfigurations = null;
    }

    #endregion


    #region IDisposable

    /// <summary>
    /// 释放资源
    /// </summary>
    /// <remarks>
    /// 释放由指标工厂创建的 Meter 实例，防止内存泄漏
    /// </remarks>
    public void Dispose()
    {
        // Repeated Dispose calls do nothing; the mapping methods do not check _disposed, so they
        // still work after disposal.
        if (_disposed)
        {
            return;
        }

        // 释放 Meter 实例（防止内存泄漏）
        _meter?.Dispose();

        _disposed = true;
    }

    #endregion

    #region 私有方法

    /// <summary>
    /// Fixed tag strings, so each metric call does not call bool.ToString.
    /// </summary>
    private static readonly string SuccessTrue = bool.TrueString;
    private static readonly string SuccessFalse = bool.FalseString;

    /// <summary>
    /// 记录性能指标
    /// </summary>
    /// <param name="sourceType">源类型名称</param>
    /// <param name="destType">目标类型名称</param>
    /// <param name="durationMs">映射耗时（毫秒）</param>
    /// <param name="success">是否成功</param>
    private void RecordMetrics(string sourceType, string destType, long durationMs, bool success)
    {
        // Returns early when metrics are off or were never created, so callers may call it every
        // time.
        if (!_options.EnableMetrics || _mapCounter == null || _mapDuration == null)
        {
            return;
        }

        var tags = new TagList
        {
            { "source_type", sourceType },
            { "destination_type", destType },
            { "success", success ? SuccessTrue : SuccessFalse }
        };

        _mapCounter.Add(1, tags);
        // The histogram records whole milliseconds, because the value was truncated to long.
        _mapDuration.Record(durationMs, tags);
    }

    /// <summary>
    /// 验证映射配置是否正确
    /// </summary>
    private void ValidateMappings(TypeAdapterConfig config, List<(Type SourceType, Type DestinationType)> mappings)
    {
        foreach (var (sourceType, destinationType) in mappings)
        {
            try
            {
                // 检查映射配置是否存在
                var tuple = new TypeTuple(sourceType, destinationType);
                // RuleMap holds only pairs set up with ForType or NewConfig; pairs that Mapster
                // would map by convention are still reported as missing.
                if (!config.RuleMap.ContainsKey(tuple))
                {
                    Log.Warning(
                        "[ObjectMapper] 映射配置未找到: {SourceType} -> {DestinationType}",
                        sourceType.Name, destinationType.Name);
                }
            }
            catch (Exception ex)
            {
                // An entry written in a configuration section binds as a pair of null types.
                Log.Error(
                    "[ObjectMapper] 映射配置验证失败: {SourceType} -> {DestinationType} | Error: {Error}",
                    sourceType?.Name, destinationType?.Name, ex.Message);
            }
        }
    }

    #endregion
}
