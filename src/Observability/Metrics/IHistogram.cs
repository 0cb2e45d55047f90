namespace SyleZo.Core.Observability.Metrics;

/// <summary>
/// 直方图（分布统计）接口
/// </summary>
/// <remarks>
/// 用于记录数值的分布情况，可计算百分位数（P50、P95、P99）。
/// 适用于测量延迟、响应时间、数据大小等需要分析分布的场景。
/// </remarks>
public interface IHistogram
{
    /// <summary>
    /// 记录一个观测值
    /// </summary>
    /// <param name="value">观测值</param>
    void Record(Double value);

    /// <summary>
    /// 记录一个观测值（带标签）
    /// </summary>
    /// <param name="value">观测值</param>
    /// <param name="tags">标签数组</param>
    void Record(Double value, params KeyValuePair<String, Object?>[] tags);

    /// <summary>
    /// 记录一个观测值（带单个标签，便捷方法）
    /// </summary>
    /// <param name="value">观测值</param>
    /// <param name="tag">标签键值对</param>
    void Record(Double value, KeyValuePair<String, Object?> tag);
}
