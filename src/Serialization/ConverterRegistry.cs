/*
 * Keeps one JSON converter per target type in a dictionary. When built with a
 * JsonSerializerOptions, it mirrors every add, replace, remove and clear into that options'
 * Converters list so the two stay in step. Register refuses a type that already has an entry,
 * while RegisterOrReplace takes the old converter out first. Every Register and RegisterOrReplace
 * call appends to a history list that Remove and Clear leave untouched, so the history can name
 * types that are no longer registered. ApplyTo copies the current converters into any other
 * options instance.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using SyleZo.Core.Logging;
using Microsoft.Extensions.Logging;

namespace SyleZo.Core.Serialization;

/// <summary>
/// JSON 转换器注册表实现
/// </summary>
public class ConverterRegistry : IConverterRegistry
{
  private static readonly ILogger Logger = Log.ForContext<ConverterRegistry>();
  /// <summary>
  /// Keyed by exact type. The generic and non-generic methods share this map, so a type registered
  /// through one counts as a duplicate in the other.
  /// </summary>
  private readonly Dictionary<Type, JsonConverter> _converters = [];
  /// <summary>
  /// Null when built with the parameterless constructor, and then only the dictionary changes.
  /// System.Text.Json locks options after their first use, so changing registrations on bound
  /// options after that throws.
  /// </summary>
  private readonly JsonSerializerOptions? _options;
  private readonly List<ConverterRegistryContext> _registryHistory = [];

  /// <summary>
  /// 转换器数量
  /// </summary>
  public int Count => _converters.Count;

  /// <summary>
  /// 创建转换器注册表（不绑定选项）
  /// </summary>
  public ConverterRegistry() { }

  /// <summary>
  /// 创建转换器注册表（绑定到选项）
  /// </summary>
  public ConverterRegistry(JsonSerializerOptions options) { _options = options; }

  /// <summary>
  /// 注册转换器
  /// </summary>
  public void Register<T>(JsonConverter<T> converter)
  {
    ArgumentNullException.ThrowIfNull(converter);

    var type = typeof(T);

    // The duplicate check runs before any change, so a rejected call leaves the dictionary, the
    // bound options and the history as they were.
    if (_converters.ContainsKey(type))
    {
      throw new InvalidOperationException($"类型 '{type.Name}' 已注册转换器");
    }

    _converters[type] = converter;
    _options?.Converters.Add(converter);

    _registryHistory.Add(new ConverterRegistryContext
                         {
                           TargetType    = type,
                           ConverterType = converter.GetType(),
                           Converter     = converter,
                           IsReplace     = false
                         });

    Logger.Debug("注册转换器: {ConverterType} -> {TargetType}", converter.GetType().Name, type.Name);
  }

  /// <summary>
  /// 注册转换器（非泛型版本）
  /// </summary>
  public void Register(Type type, JsonConverter converter)
  {
    // Same steps as the generic overload, with the caller supplying the target type instead of
    // typeof(T). Nothing checks that the converter actually handles that type.
    ArgumentNullException.ThrowIfNull(type);
    ArgumentNullException.ThrowIfNull(converter);

    if (_converters.ContainsKey(type))
    {
      throw new InvalidOperationException($"类型 '{type.Name}' 已注册转换器");
    }

    _converters[type] = converter;
    _options?.Converters.Add(converter);

    _registryHistory.Add(new ConverterRegistryContext
                         {
                           TargetType    = type,
                           ConverterType = converter.GetType(),
                           Converter     = converter,
                           IsReplace     = false
                         });

    Logger.Debug("注册转换器: {ConverterType} -> {TargetType}", converter.GetType().Name, type.Name);
  }

  /// <summary>
  /// 注册或替换转换器
  /// </summary>
  public void RegisterOrReplace<T>(JsonConverter<T> converter)
  {
    ArgumentNullException.ThrowIfNull(converter);

    var type = typeof(T);
    // Captured before the overwrite because it decides two things: whether the old converter
    // leaves the bound options, and the IsReplace flag in the history.
    var hadExisting = _converters.ContainsKey(type);

    // 如果已存在，先移除旧的
    if (hadExisting && _options != null)
    {
      var oldConverter = _converters[type];
      // System.Text.Json uses the first converter in the list that can handle a type. If the old
      // one stayed, it would keep taking effect ahead of the new one.
      _options.Converters.Remove(oldConverter);
    }

    _converters[type] = converter;
    _options?.Converters.Add(converter);

    _registryHistory.Add(new ConverterRegistryContext
                         {
                           TargetType    = type,
                           ConverterType = converter.GetType(),
                           Converter     = converter,
                           IsReplace     = hadExisting
                         });

    Logger.Debug("{Action}转换器: {ConverterType} -> {TargetType}",
                 hadExisting ? "替换" : "注册", converter.GetType().Name, type.Name);
  }

  /// <summary>
  /// 注册或替换转换器（非泛型版本）
  /// </summary>
  public void RegisterOrReplace(Type type, JsonConverter converter)
  {
    ArgumentNullException.ThrowIfNull(type);
    ArgumentNullException.ThrowIfNull(converter);

    var hadExisting = _converters.ContainsKey(type);

    // 如果已存在，先移除旧的
    if (hadExisting && _options != null)
    {
      var oldConverter = _converters[type];
      _options.Converters.Remove(oldConverter);
    }

    _converters[type] = converter;
    _options?.Converters.Add(converter);

    _registryHistory.Add(new ConverterRegistryContext
                         {
                           TargetType    = type,
                           ConverterType = converter.GetType(),
                           Converter     = converter,
                           IsReplace     = hadExisting
                         });

    Logger.Debug("{Action}转换器: {ConverterType} -> {TargetType}",
                 hadExisting ? "替换" : "注册", converter.GetType().Name, type.Name);
  }

  /// <summary>
  /// 移除转换器
  /// </summary>
  public bool Remove<T>() => Remove(typeof(T));

  /// <summary>
  /// 移除转换器（非泛型版本）
  /// </summary>
  public bool Remove(Type type)
  {
    ArgumentNullException.ThrowIfNull(type);

    if (_converters.TryGetValue(type, out var converter))
    {
      _converters.Remove(type);
      // Removal writes no history entry.
      _options?.Converters.Remove(converter);
      Logger.Debug("移除转换器: {ConverterType} -> {TargetType}", converter.GetType().Name, type.Name);
      return true;
    }

    return false;
  }

  /// <summary>
  /// 尝试获取转换器
  /// </summary>
  public bool TryGetConverter(Type type, out JsonConverter? converter)
  {
    ArgumentNullException.ThrowIfNull(type);

    // This is an exact key lookup. A converter registered for a base type, or one whose CanConvert
    // would accept this type, is not found here.
    return _converters.TryGetValue(type, out converter);
  }

  /// <summary>
  /// 是否包含转换器
  /// </summary>
  public bool HasConverter<T>() => HasConverter(typeof(T));

  /// <summary>
  /// 是否包含转换器（非泛型版本）
  /// </summary>
  public bool HasConverter(Type type)
  {
    ArgumentNullException.ThrowIfNull(type);

    return _converters.ContainsKey(type);
  }

  /// <summary>
  /// 获取所有转换器
  /// </summary>
  public IReadOnlyList<JsonConverter> GetConverters() => _converters.Values.ToList().AsReadOnly();

  /// <summary>
  /// 获取所有类型转换器映射
  /// </summary>
  public IReadOnlyList<(Type Type, Type ConverterType)> GetConverterTypes() =>
  _converters.Select(kv => (kv.Key, kv.Value.GetType())).ToList().AsReadOnly();

  /// <summary>
  /// 清除所有转换器
  /// </summary>
  public void Clear()
  {
    // Counted before clearing so the log reports how many were removed.
    var count = _converters.Count;

    if (_options != null)
    {
      foreach (var converter in _converters.Values)
      {
        _options.Converters.Remove(converter);
      }
    }

    _converters.Clear();
    Logger.Debug("清除所有转换器, 共 {Count} 个", count);
  }

  /// <summary>
  /// 获取注册历史
  /// </summary>
  public IReadOnlyList<ConverterRegistryContext> GetRegistryHistory() => _registryHistory.AsReadOnly();

  /// <summary>
  /// 应用转换器到选项
  /// </summary>
  public void ApplyTo(JsonSerializerOptions options)
  {
    ArgumentNullException.ThrowIfNull(options);

    foreach (var converter in _converters.Values)
    {
      // Skipping converters already present stops repeated ApplyTo calls, or a call on the bound
      // options, from adding the same instance twice. Converters already in the options are never
      // removed.
      if (!options.Converters.Contains(converter))
      {
        options.Converters.Add(converter);
      }
    }

    // The logged count covers every registered converter, including ones skipped as already
    // present.
    Logger.Debug("应用 {Count} 个转换器到 JsonSerializerOptions", _converters.Count);
  }
}
