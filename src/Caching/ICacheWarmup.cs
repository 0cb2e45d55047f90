namespace SyleZo.Core.Caching;

/// <summary>
/// 缓存预热器接口
/// 实现此接口的类会在应用启动时自动执行缓存预热
/// </summary>
/// <example>
/// <code>
/// public class ConfigCacheWarmup : ICacheWarmup
/// {
///     public async Task WarmupAsync(CancellationToken cancellationToken = default)
///     {
///         // 预热配置缓存
///         Console.WriteLine("Warming up config cache...");
///         await Task.CompletedTask;
///     }
/// }
/// </code>
/// </example>
public interface ICacheWarmup
{
    /// <summary>
    /// 预热顺序，数值越小越先执行
    /// 默认为 1000
    /// </summary>
    int Order => 1000;
    
    /// <summary>
    /// 执行缓存预热
    /// </summary>
    /// <param name="cancellationToken">取消令牌</param>
    Task WarmupAsync(CancellationToken cancellationToken = default);
}
