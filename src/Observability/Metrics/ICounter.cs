namespace SyleZo.Core.Observability.Metrics;

/// <summary>
/// 计数器接口
/// </summary>
/// <remarks>
/// 用于统计累积次数的指标，例如请求总数、错误总数、处理总数等。
/// 计数器只能增加，不能减少或重置（符合业务语义）。
/// </remarks>
public interface ICounter
{
    /// <summary>
    /// 增加指定数量
    /// </summary>
    /// <param name="value">增加的值（必须为正数）</param>
    void Add(long value);

    /// <summary>
    /// 增加指定数量（带标签）
    /// </summary>
    /// <param name="value">增加的值</param>
    /// <param name="tags">标签数组</param>
    void Add(long value, params KeyValuePair<String, Object?>[] tags);

    /// <summary>
    /// 增加指定数量（带单个标签，便捷方法）
    /// </summary>
    /// <param name="value">增加的值</param>
    /// <param name="tag">标签键值对</param>
    void Add(long value, KeyValuePair<String, Object?> tag);
}
