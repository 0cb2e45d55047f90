using SyleZo.Core.Configuration;

namespace SyleZo.Core.Caching.Configuration;

/// <summary>
/// 缓存预热配置选项
/// </summary>
public class CacheWarmupOptions : IConfigurableOptions<CacheWarmupOptions>
{
    /// <summary>
    /// 配置节名称
    /// </summary>
    public const string SectionName = "CacheWarmup";

    /// <summary>
    /// 是否启用缓存预热
    /// <para>默认为 <c>true</c></para>
    /// </summary>
    public bool Enabled { get; set; } = true;

    /// <summary>
    /// 预热超时时间（秒）
    /// <para>默认为 <c>300</c> 秒（5 分钟）</para>
    /// <para>设置为 <c>0</c> 或负数表示不限制超时时间</para>
    /// </summary>
    public int TimeoutSeconds { get; set; } = 300;

    /// <summary>
    /// 预热失败时是否进入快速失败模式
    /// <para>默认为 <c>false</c>（记录警告但继续执行）</para>
    /// </summary>
    public bool FailFast { get; set; } = false;

    /// <summary>
    /// 是否并行执行预热器
    /// <para>默认为 <c>false</c>（顺序执行）</para>
    /// </summary>
    public bool ParallelExecution { get; set; } = false;

    /// <summary>
    /// 最大并行度（仅当 <see cref="ParallelExecution"/> 为 <c>true</c> 时生效）
    /// <para>默认为 <c>Environment.ProcessorCount</c></para>
    /// </summary>
    public int MaxDegreeOfParallelism { get; set; } = Environment.ProcessorCount;

    /// <summary>
    /// 是否在预热失败时记录警告日志
    /// <para>默认为 <c>true</c></para>
    /// </summary>
    public bool LogWarningOnFailure { get; set; } = true;

    /// <summary>
    /// 是否在应用启动时等待预热完成
    /// <para>默认为 <c>true</c>（阻塞启动直到预热完成）</para>
    /// <para>设置为 <c>false</c> 表示在后台异步执行预热</para>
    /// </summary>
    public bool WaitForCompletion { get; set; } = true;

    /// <summary>
    /// 预热重试次数
    /// <para>默认为 <c>0</c>（不重试）</para>
    /// </summary>
    public int RetryCount { get; set; } = 0;

    /// <summary>
    /// 预热重试间隔（毫秒）
    /// <para>默认为 <c>1000</c> 毫秒</para>
    /// </summary>
    public int RetryIntervalMs { get; set; } = 1000;
}
