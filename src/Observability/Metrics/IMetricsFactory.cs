namespace SyleZo.Core.Observability.Metrics;

/// <summary>
/// 指标工厂接口
/// </summary>
/// <remarks>
/// 提供创建各种指标仪器（Counter、Histogram）的方法，
/// 基于 System.Diagnostics.Metrics.Meter 实现。
/// </remarks>
public interface IMetricsFactory
{
    /// <summary>
    /// 创建计数器
    /// </summary>
    /// <param name="name">指标名称</param>
    /// <param name="description">指标描述（可选）</param>
    /// <param name="unit">单位（可选，如"requests"、"bytes"、"ms"）</param>
    /// <returns>计数器实例</returns>
    ICounter CreateCounter(String name, String? description = null, String? unit = null);

    /// <summary>
    /// 创建或获取计数器（按需创建，相同名称复用同一实例）
    /// </summary>
    /// <param name="name">指标名称</param>
    /// <param name="description">指标描述（可选）</param>
    /// <param name="unit">单位（可选）</param>
    /// <returns>计数器实例</returns>
    ICounter GetOrCreateCounter(String name, String? description = null, String? unit = null);

    /// <summary>
    /// 创建直方图（用于记录分布和百分位数）
    /// </summary>
    /// <param name="name">指标名称</param>
    /// <param name="description">指标描述（可选）</param>
    /// <param name="unit">单位（可选）</param>
    /// <returns>直方图实例</returns>
    IHistogram CreateHistogram(String name, String? description = null, String? unit = null);

    /// <summary>
    /// 创建或获取直方图
    /// </summary>
    /// <param name="name">指标名称</param>
    /// <param name="description">指标描述（可选）</param>
    /// <param name="unit">单位（可选）</param>
    /// <returns>直方图实例</returns>
    IHistogram GetOrCreateHistogram(String name, String? description = null, String? unit = null);

    /// <summary>
    /// 创建可观察计数器（异步采集）
    /// </summary>
    /// <param name="name">指标名称</param>
    /// <param name="observeValue">值回调函数</param>
    /// <param name="description">指标描述（可选）</param>
    /// <param name="unit">单位（可选）</param>
    void CreateObservableCounter(String name, Func<double> observeValue, String? description = null, String? unit = null);

    /// <summary>
    /// 创建可观察仪表（异步采集）
    /// </summary>
    /// <param name="name">指标名称</param>
    /// <param name="observeValue">值回调函数</param>
    /// <param name="description">指标描述（可选）</param>
    /// <param name="unit">单位（可选）</param>
    void CreateObservableGauge(String name, Func<double> observeValue, String? description = null, String? unit = null);
}
