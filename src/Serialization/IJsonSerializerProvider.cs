namespace SyleZo.Core.Serialization;

/// <summary>
/// JSON 序列化提供者接口
/// </summary>
public interface IJsonSerializerProvider
{
    /// <summary>
    /// 序列化对象为 JSON 字符串
    /// </summary>
    /// <param name="value">待序列化的对象</param>
    /// <param name="options">JsonSerializerOptions 实例（应由调用方从 GetSerializerOptions() 获取）</param>
    String? Serialize(Object? value, Object? options = null);

    /// <summary>
    /// 反序列化 JSON 字符串到类型 T
    /// </summary>
    /// <param name="json">待解析的 JSON 字符串</param>
    /// <param name="options">JsonSerializerOptions 实例（应由调用方从 GetSerializerOptions() 获取）</param>
    T? Deserialize<T>(String json, Object? options = null);

    /// <summary>
    /// 反序列化 JSON 字符串到指定类型
    /// </summary>
    /// <param name="json">待解析的 JSON 字符串</param>
    /// <param name="returnType">目标类型</param>
    /// <param name="options">JsonSerializerOptions 实例（应由调用方从 GetSerializerOptions() 获取）</param>
    Object? Deserialize(String json, Type returnType, Object? options = null);

    /// <summary>
    /// 获取序列化选项对象（替代已过时的 static JsonSerializerOptions 属性）
    /// </summary>
    /// <returns>配置好的 JsonSerializerOptions 实例</returns>
    Object GetSerializerOptions();

    /// <summary>
    /// 异步序列化对象
    /// </summary>
    /// <param name="utf8Json">目标输出流</param>
    /// <param name="value">待序列化的对象</param>
    /// <param name="options">JsonSerializerOptions 实例（应由调用方从 GetSerializerOptions() 获取）</param>
    /// <param name="cancellationToken">取消令牌</param>
    Task SerializeAsync(Stream utf8Json, Object? value, Object? options = null, CancellationToken cancellationToken = default);

    /// <summary>
    /// 异步反序列化 JSON 流
    /// </summary>
    /// <param name="utf8Json">输入流</param>
    /// <param name="options">JsonSerializerOptions 实例（应由调用方从 GetSerializerOptions() 获取）</param>
    /// <param name="cancellationToken">取消令牌</param>
    ValueTask<T?> DeserializeAsync<T>(Stream utf8Json, Object? options = null, CancellationToken cancellationToken = default);
}
