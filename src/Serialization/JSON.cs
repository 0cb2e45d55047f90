using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using SyleZo.Core.Exceptions;
using SyleZo.Core.Logging;

namespace SyleZo.Core.Serialization;

/// <summary>
/// JSON 核心门面
/// <para>所有模块通过此类进行 JSON 操作，不直接依赖 System.Text.Json</para>
/// <para>特点：</para>
/// <para>1. 统一入口：封装所有 JSON 操作</para>
/// <para>2. 内置缓存：<see cref="JsonDefaults.Cache" /> 提供高性能缓存选项</para>
/// <para>3. 线程安全：支持单例模式初始化</para>
/// <para>4. 失败安全：<see cref="SafeDeserialize{T}" /> 方法防止反序列化失败</para>
/// </summary>
public static class JSON
{
  private static readonly object _lock = new();

  /// <summary>
  /// 简单类型直接返回（无需序列化开销）
  /// </summary>
  private static readonly HashSet<Type> _simpleTypes =
  [
    typeof(string),
    typeof(DateTime),
    typeof(DateTimeOffset),
    typeof(Guid),
    typeof(decimal),
    typeof(TimeSpan),
    typeof(DateTimeKind),
    typeof(DateOnly),
    typeof(TimeOnly)
  ];

  /// <summary>
  /// The field is volatile so the unlocked read in GetProvider sees a provider that another thread
  /// has fully published.
  /// </summary>
  private static volatile IJsonSerializerProvider? _provider;

  /// <summary>
  /// 是否已配置序列化提供器
  /// </summary>
  public static bool IsConfigured => _provider != null;

  /// <summary>
  /// 设置 JSON 序列化提供器
  /// </summary>
  public static void SetProvider(IJsonSerializerProvider provider)
  {
    ArgumentNullException.ThrowIfNull(provider);

    lock (_lock)
    {
      _provider = provider;
      Log.Debug("JSON 序列化提供器已设置: {ProviderType}", provider.GetType().Name);
    }
  }

  /// <summary>
  /// 重置为默认提供器（用于测试场景）
  /// </summary>
  internal static void ResetProvider()
  {
    lock (_lock)
    {
      _provider = null;
    }
  }

  /// <summary>
  /// 获取当前使用的提供器
  /// </summary>
  public static IJsonSerializerProvider GetProvider()
  {
    // A provider is created lazily only when none was set, so a SetProvider call made before first
    // use wins, and one made later replaces it.
    if (_provider is null)
    {
      lock (_lock)
      {
        // 双重检查锁定
        if (_provider is null)
        {
          _provider = new SystemTextJsonSerializerProvider();
        }
      }
    }

    return _provider;
  }

  #region 快捷方法

  /// <summary>
  /// 序列化为 JSON 字符串
  /// </summary>
  public static string Serialize(object? value, JsonSerializerOptions? options = null) =>
  GetProvider().Serialize(value, options);

  /// <summary>
  /// 序列化为 JSON 字符串（带缩进）
  /// </summary>
  public static string SerializeIndented(object? value) =>
  GetProvider().Serialize(value, JsonDefaults.Indented);

  /// <summary>
  /// 异步序列化
  /// </summary>
  public static Task SerializeAsync(
  Stream utf8Json,
  object? value,
  JsonSerializerOptions? options = null,
  CancellationToken cancellationToken = default) =>
  GetProvider().SerializeAsync(utf8Json, value, options, cancellationToken);

  /// <summary>
  /// 从 JSON 字符串反序列化
  /// </summary>
  public static T? Deserialize<T>(string? json, JsonSerializerOptions? options = null) =>
  GetProvider().Deserialize<T>(json, options);

  /// <summary>
  /// 从 JSON 字符串反序列化（非泛型版本）
  /// </summary>
  public static object? Deserialize(string? json, Type returnType, JsonSerializerOptions? options = null) =>
  GetProvider().Deserialize(json, returnType, options);

  /// <summary>
  /// 异步反序列化
  /// </summary>
  public static ValueTask<T?> DeserializeAsync<T>(
  Stream utf8Json,
  JsonSerializerOptions? options = null,
  CancellationToken cancellationToken = default) =>
  GetProvider().DeserializeAsync<T>(utf8Json, options, cancellationToken);

  /// <summary>
  /// 安全反序列化（失败时返回默认值）
  /// </summary>
  /// <typeparam name="T"> 目标类型 </typeparam>
  /// <param name="json"> JSON 字符串 </param>
  /// <param name="defaultValue"> 失败时返回的默认值 </param>
  /// <returns> 反序列化结果或默认值 </returns>
  public static T? SafeDeserialize<T>(string? json, T? defaultValue = default)
  {
    // Null, empty or whitespace input returns defaultValue without being parsed or logged.
    if (string.IsNullOrWhiteSpace(json))
    {
      return defaultValue;
    }

    try
    {
      return Deserialize<T>(json);
    }
    catch (JsonException ex)
    {
      // Only the first 100 characters go into the log. For example, a 250-character payload is
      // logged as 100 characters followed by "...".
      var snippet = GetSnippet(json);
      Log.Warning("JSON 反序列化失败，返回默认值: {Error} | JSON: {Snippet}", ex.Message, snippet);
      return defaultValue;
    }
    catch (Exception ex)
    {
      var snippet = GetSnippet(json);
      Log.Error("JSON 反序列化发生意外错误: {Error} | JSON: {Snippet}", ex.Message, snippet);
      return defaultValue;
    }
  }

  /// <summary>
  /// 检查 JSON 字符串是否合法
  /// </summary>
  public static bool IsValid(string? jsonString, bool requireStandard = false)
  {
    if (string.IsNullOrWhiteSpace(jsonString))
    {
      return false;
    }

    try
    {
      using var doc = JsonDocument.Parse(jsonString);

      // Without requireStandard, scalar roots such as 42 or "x" count as valid; with it, only
      // object or array roots do.
      if (!requireStandard)
      {
        return true;
      }

      var kind = doc.RootElement.ValueKind;
      return kind is JsonValueKind.Object or JsonValueKind.Array;
    }
    catch (JsonException)
    {
      return false;
    }
  }

  /// <summary>
  /// 解析 JSON 字符串为 JsonNode
  /// </summary>
  /// <remarks> JsonNode 类型在 .NET 10 中稳定，比 JsonDocument 更适合动态 JSON 处理 </remarks>
  public static JsonNode? Parse(string json)
  {
    Throw.IfNullOrWhiteSpace(json, "JSON 字符串不能为空");
    return JsonNode.Parse(json);
  }

  /// <summary>
  /// 解析 JSON 字符串为 JsonDocument（传统方式）
  /// </summary>
  public static JsonDocument ParseDocument(string json)
  {
    Throw.IfNullOrWhiteSpace(json, "JSON 字符串不能为空");
    return JsonDocument.Parse(json);
  }

  /// <summary>
  /// 获取默认序列化选项
  /// </summary>
  public static JsonSerializerOptions? GetSerializerOptions() =>
  GetProvider().GetSerializerOptions() as JsonSerializerOptions;

  #endregion

  #region 深拷贝

  /// <summary>
  /// 深拷贝对象（JSON 往返）
  /// </summary>
  public static T? DeepClone<T>(T? obj)
  {
    if (obj is null)
    {
      return default;
    }

    // 简单类型直接返回
    if (IsSimpleType(typeof(T)))
    {
      return obj;
    }

    var json = Serialize(obj);
    return Deserialize<T>(json);
  }

  private static bool IsSimpleType(Type type)
  {
    // 使用类型属性判断基本类型
    if (type.IsPrimitive || type.IsEnum)
    {
      return true;
    }

    // 使用静态集合判断特殊简单类型
    return _simpleTypes.Contains(type);
  }

  #endregion

  #region 辅助方法

  /// <summary>
  /// 尝试解析
  /// </summary>
  public static bool TryParse<T>(string? json, out T? result)
  {
    result = default;

    if (string.IsNullOrWhiteSpace(json))
    {
      return false;
    }

    try
    {
      result = Deserialize<T>(json);
      return true;
    }
    catch (Exception ex) when (ex is JsonException or NotSupportedException)
    {
      return false;
    }
  }

  /// <summary>
  /// 获取 JSON 内容片段（用于日志）
  /// </summary>
  /// <param name="json"> JSON 字符串 </param>
  /// <param name="maxLength"> 最大长度 </param>
  private static string GetSnippet(string? json, int maxLength = 100)
  {
    if (string.IsNullOrEmpty(json))
    {
      return string.Empty;
    }

    return json.Length <= maxLength ? json : json[..maxLength] + "...";
  }

  /// <summary>
  /// 合并 JSON（递归合并）
  /// </summary>
  /// <param name="baseJson"> 基础 JSON </param>
  /// <param name="overrideJson"> 覆盖 JSON </param>
  public static string? Merge(string? baseJson, string? overrideJson)
  {
    if (string.IsNullOrWhiteSpace(baseJson))
    {
      return overrideJson;
    }

    if (string.IsNullOrWhiteSpace(overrideJson))
    {
      return baseJson;
    }

    try
    {
      var baseNode     = JsonNode.Parse(baseJson);
      var overrideNode = JsonNode.Parse(overrideJson);

      // A merge is done only when both roots are objects. Otherwise the override text is returned
      // unchanged, for example a base of {"a":1} and an override of [1] gives [1].
      if (baseNode is not JsonObject baseObj || overrideNode is not JsonObject overrideObj)
      {
        return overrideJson; // 非对象类型，直接覆盖
      }

      // 递归合并：覆盖 JSON 的属性合并到基础 JSON
      MergeObjects(baseObj, overrideObj);

      // .NET 10: JsonNode.ToJsonString() 接受可选参数
      return baseObj.ToJsonString();
    }
    catch (JsonException ex)
    {
      Log.Warning("JSON 合并失败: {Error}", ex.Message);
      // When either input fails to parse, the original base text is returned unchanged.
      return baseJson;
    }
  }

  /// <summary>
  /// 递归合并 JSON 对象
  /// </summary>
  private static void MergeObjects(JsonObject baseObj, JsonObject overrideObj)
  {
    foreach (var property in overrideObj)
    {
      var propertyName  = property.Key;
      var propertyValue = property.Value;

      if (!baseObj.TryGetPropertyValue(propertyName, out var existingValue))
      {
        // 不存在，直接添加
        baseObj[propertyName] = propertyValue?.DeepClone();
      }
      else
      {
        // 已存在且都是对象，递归合并
        if (existingValue is JsonObject baseChildObj && propertyValue is JsonObject overrideChildObj)
        {
          MergeObjects(baseChildObj, overrideChildObj);
        }
        else
        {
          // 非对象类型，直接覆盖
          baseObj[propertyName] = propertyValue?.DeepClone();
        }
      }
    }
  }

  #endregion
}
