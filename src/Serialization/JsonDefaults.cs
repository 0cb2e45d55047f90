/*
 * Builds shared JsonSerializerOptions presets from one factory; they differ only in indentation
 * and in which DateTime converter they get. It also creates further options, either from a
 * settings object or by copying Default and letting a callback adjust the copy.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using SyleZo.Core.Serialization.Converters;

namespace SyleZo.Core.Serialization;

/// <summary>
/// JSON 序列化设置类
/// </summary>
public static class JsonDefaults
{
  /// <summary>
  /// 默认序列化选项
  /// </summary>
  public static readonly JsonSerializerOptions Default = CreateDefaultOptions();

  /// <summary>
  /// 缓存优化版本
  /// </summary>
  public static readonly JsonSerializerOptions Cache = CreateDefaultOptions();

  /// <summary>
  /// 格式化输出（开发调试用）
  /// </summary>
  public static readonly JsonSerializerOptions Indented = CreateDefaultOptions(true);

  /// <summary>
  /// 时间戳格式（长整数），适用于前后端通信
  /// </summary>
  public static readonly JsonSerializerOptions Timestamp = CreateDefaultOptions(false, true);

  /// <summary>
  /// 从设置类创建选项
  /// </summary>
  public static JsonSerializerOptions Create(JsonSerializerSettings settings)
  {
    ArgumentNullException.ThrowIfNull(settings);
    return settings.ToJsonSerializerOptions();
  }

  /// <summary>
  /// 创建自定义选项
  /// </summary>
  public static JsonSerializerOptions Create(Action<JsonSerializerOptions> configure)
  {
    ArgumentNullException.ThrowIfNull(configure);

    // The copy constructor copies Default's settings and converters, so the callback changes only
    // the new instance and Default stays as it was.
    var options = new JsonSerializerOptions(Default);
    configure(options);
    return options;
  }

  /// <summary>
  /// 创建默认序列化选项
  /// </summary>
  private static JsonSerializerOptions CreateDefaultOptions(bool writeIndented = false, bool useTimestampConverter = false)
  {
    // Reading is lenient. For example, a JSON name "USERNAME" binds to a property UserName, and
    // the quoted string "42" reads into an int.
    var options = new JsonSerializerOptions
    {
      // 命名策略
      PropertyNamingPolicy     = JsonNamingPolicy.CamelCase,
      PropertyNameCaseInsensitive = true,

      // 输出格式
      WriteIndented = writeIndented,
      Encoder       = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping,

      // 默认值处理
      DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,

      // 数字处理
      NumberHandling = JsonNumberHandling.AllowReadingFromString,
    };

    // 类型转换器
    options.Converters.Add(new JsonStringEnumConverter(JsonNamingPolicy.CamelCase, true));
    options.Converters.Add(new JsonGuidConverter());

    // Exactly one of these two converters is added per preset. Timestamp gets
    // JsonTimestampConverter, and the other presets get JsonDateTimeConverter.
    if (useTimestampConverter)
    {
      options.Converters.Add(new JsonTimestampConverter());
    }
    else
    {
      options.Converters.Add(new JsonDateTimeConverter());
    }

    options.Converters.Add(new JsonDateTimeOffsetConverter());

    return options;
  }
}
