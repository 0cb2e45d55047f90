using System.Text.Json.Serialization;

namespace SyleZo.Core.Serialization;

/// <summary>
/// 转换器注册表上下文
/// </summary>
public class ConverterRegistryContext
{
  /// <summary>
  /// 转换器实例
  /// </summary>
  public JsonConverter? Converter { get; init; } = null;

  /// <summary>
  /// 是否替换
  /// </summary>
  public bool IsReplace { get; init; } = false;
  /// <summary>
  /// 目标类型
  /// </summary>
  public Type TargetType { get; init; } = typeof(object);
  /// <summary>
  /// 转换器类型
  /// </summary>
  public Type ConverterType { get; init; } = typeof(JsonConverter);
  /// <summary>
  /// 注册时间
  /// </summary>
  public DateTime RegisteredAt { get; init; } = DateTime.UtcNow;
}
