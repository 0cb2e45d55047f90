using SyleZo.Core.Configuration;

namespace SyleZo.Core.Caching.Configuration;

/// <summary>
/// 混合缓存配置选项
/// <para>支持配置本地缓存（内存）和分布式缓存（Redis）的行为参数</para>
/// <para>采用差异化过期策略：本地缓存短过期 + 分布式缓存长过期</para>
/// </summary>
public class HybridCacheOptions : IConfigurableOptions<HybridCacheOptions>
{
    /// <summary>
    /// 配置节名称
    /// </summary>
    public const string SectionName = "HybridCache";

    /// <summary>
    /// 本地缓存过期时间（单位：秒）
    /// <para>默认 60 秒</para>
    /// </summary>
    public int LocalExpirationSeconds { get; set; } = 60;

    /// <summary>
    /// 本地缓存智能过期比例
    /// <para>设置为 <c>null</c> 禁用常规 set 时的智能过期（Set 使用 <see cref="LocalExpirationSeconds"/>），
    /// 但 <see cref="SlidingExpirationRatio"/> 是独立的特性开关（第二级命中后的滑动窗口），不受此项影响。</para>
    /// <para>例如：0.8 表示本地缓存过期 = min(60, 300 * 0.8) = 60 秒</para>
    /// <para>默认 0.8</para>
    /// </summary>
    public double? LocalCacheExpirationRatio { get; set; } = 0.8;

    /// <summary>
    /// 默认分布式缓存过期时间（单位：秒）
    /// <para>用于未指定过期时间的缓存项</para>
    /// <para>默认 300 秒（5 分钟）</para>
    /// </summary>
    public int DefaultDistributedExpirationSeconds { get; set; } = 300;

    /// <summary>
    /// 滑动窗口过期比例
    /// <para>当第二级缓存命中时，延长一级缓存的过期时间</para>
    /// <para>例如 0.5 表示分布式缓存剩余过期时间的 50%</para>
    /// <para>默认 0.5</para>
    /// </summary>
    public double SlidingExpirationRatio { get; set; } = 0.5;

    /// <summary>
    /// 本地缓存最大条目数
    /// <para>默认 1000</para>
    /// </summary>
    public int LocalMaxItems { get; set; } = 1000;

    /// <summary>
    /// 本地缓存清理比例
    /// <para>当达到最大容量时清理的比例</para>
    /// <para>例如 0.1 表示每次清理最久未使用的 10% 条目</para>
    /// <para>默认 0.1</para>
    /// </summary>
    public double CompactionPercentage { get; set; } = 0.1;

    /// <summary>
    /// 是否启用本地缓存（一级缓存）
    /// <para>设置为 false 时将强制使用二级缓存（分布式）</para>
    /// <para>默认 true</para>
    /// </summary>
    public bool EnableLocalCache { get; set; } = true;

    /// <summary>
    /// 是否启用滑动窗口过期
    /// <para>当启用时，若换出的以及分布式缓存即将过期，
    /// 则重新刷新一级缓存的过期时间，刷新的时长为距离分布式缓存剩余过期时间 x <see cref="SlidingExpirationRatio"/>
    /// </para>
    /// <para>默认为 false</para>
    /// </summary>
    public bool EnableSlidingExpiration { get; set; } = false;

    /// <summary>
    /// 缓存键前缀
    /// <para>用于隔离不同项目的缓存，防止 key 冲突</para>
    /// <para>默认 sylezo</para>
    /// </summary>
    public string KeyPrefix { get; set; } = "sylezo";

    #region IConfigurableOptions Implementation

    /// <summary>
    /// 配置验证器类型
    /// </summary>
    Type IConfigurableOptions<HybridCacheOptions>.ValidatorType => typeof(HybridCacheOptionsValidator);
    #endregion
}
