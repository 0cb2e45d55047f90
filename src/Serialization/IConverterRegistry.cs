using System.Text.Json.Serialization;

namespace SyleZo.Core.Serialization;

/// <summary>
/// JSON 转换器注册接口
/// </summary>
public interface IConverterRegistry
{
    #region 注册方法

    /// <summary>
    /// 注册转换器
    /// </summary>
    void Register<T>(JsonConverter<T> converter);

    /// <summary>
    /// 注册转换器（非泛型）
    /// </summary>
    void Register(Type type, JsonConverter converter);

    /// <summary>
    /// 注册转换器并覆盖已有的（如果存在）
    /// </summary>
    void RegisterOrReplace<T>(JsonConverter<T> converter);

    /// <summary>
    /// 注册转换器并覆盖已有的（如果存在，非泛型）
    /// </summary>
    void RegisterOrReplace(Type type, JsonConverter converter);

    #endregion

    #region 移除方法

    /// <summary>
    /// 移除转换器
    /// </summary>
    Boolean Remove<T>();

    /// <summary>
    /// 移除转换器（非泛型）
    /// </summary>
    Boolean Remove(Type type);

    #endregion

    #region 查询方法

    /// <summary>
    /// 尝试获取转换器
    /// </summary>
    Boolean TryGetConverter(Type type, out JsonConverter? converter);

    /// <summary>
    /// 检查是否已注册转换器
    /// </summary>
    Boolean HasConverter<T>();

    /// <summary>
    /// 检查是否已注册转换器（非泛型）
    /// </summary>
    Boolean HasConverter(Type type);

    /// <summary>
    /// 获取所有已注册的转换器
    /// </summary>
    IReadOnlyList<JsonConverter> GetConverters();

    /// <summary>
    /// 获取所有已注册的转换器类型
    /// </summary>
    IReadOnlyList<(Type Type, Type ConverterType)> GetConverterTypes();

    #endregion

    #region 清理方法

    /// <summary>
    /// 清除所有已注册的转换器
    /// </summary>
    void Clear();

    /// <summary>
    /// 已注册的转换器数量
    /// </summary>
    Int32 Count { get; }

    #endregion
}
