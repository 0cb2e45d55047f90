/*
 * Helpers that feed converters into an IConverterRegistry through its Register and TryGetConverter
 * methods. When no type is given, they work out the target type from the converter itself.
 */
using System.Text.Json.Serialization;

namespace SyleZo.Core.Serialization;

/// <summary>
/// 转换器注册表扩展方法
/// </summary>
public static class ConverterRegistryExtensions
{
  /// <summary>
  /// 批量注册转换器
  /// </summary>
  public static void RegisterRange(this IConverterRegistry registry, IEnumerable<JsonConverter> converters)
  {
    ArgumentNullException.ThrowIfNull(registry);
    ArgumentNullException.ThrowIfNull(converters);

    foreach (var converter in converters)
    {
      // 从转换器继承链中的 JsonConverter<T> 获取目标类型
      var targetType = GetTargetType(converter);
      // Converters are registered one at a time, so a duplicate partway through throws and leaves
      // the earlier ones registered.
      registry.Register(targetType, converter);
    }
  }

  /// <summary>
  /// 获取转换器的目标类型（转换器工厂使用自身类型）
  /// </summary>
  private static Type GetTargetType(JsonConverter converter)
  {
    // Walks the base types until it finds a closed JsonConverter<T>. A converter deriving from
    // JsonConverter<DateTime> is keyed by DateTime. A factory never matches and falls back to its
    // own type.
    for (var type = converter.GetType(); type is not null; type = type.BaseType)
    {
      if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(JsonConverter<>))
      {
        return type.GetGenericArguments()[0];
      }
    }

    return converter.GetType();
  }

  /// <summary>
  /// 条件注册转换器
  /// </summary>
  public static void RegisterIf<T>(this IConverterRegistry registry, bool condition, JsonConverter<T> converter)
  {
    ArgumentNullException.ThrowIfNull(registry);
    ArgumentNullException.ThrowIfNull(converter);

    if (condition)
    {
      registry.Register(converter);
    }
  }

  /// <summary>
  /// 获取或添加转换器
  /// </summary>
  public static JsonConverter<T> GetOrAdd<T>(this IConverterRegistry registry, Func<JsonConverter<T>> factory)
  {
    ArgumentNullException.ThrowIfNull(registry);
    ArgumentNullException.ThrowIfNull(factory);

    // If typeof(T) already maps to a converter that isn't a JsonConverter<T>, the factory still
    // runs and Register then throws for the duplicate type.
    if (registry.TryGetConverter(typeof(T), out var existing)
        && existing is JsonConverter<T> typedConverter)
    {
      return typedConverter;
    }

    var converter = factory();
    registry.Register(converter);
    return converter;
  }
}
