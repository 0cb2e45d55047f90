namespace SyleZo.Core.Locking;

/// <summary>
/// 分布式锁服务接口
/// </summary>
/// <remarks>提供分布式环境下的锁机制，支持获取锁、释放锁和锁状态查询</remarks>
public interface IDistributedLock
{
    /// <summary>
    /// 尝试获取分布式锁
    /// </summary>
    /// <param name="key">锁的唯一标识</param>
    /// <param name="expiry">锁的过期时间</param>
    /// <param name="cancellationToken">取消令牌</param>
    /// <returns>锁句柄，获取失败时返回null</returns>
    Task<ILockHandle?> TryAcquireAsync(string key, TimeSpan expiry, CancellationToken cancellationToken = default);

    /// <summary>
    /// 尝试获取分布式锁（带重试）
    /// </summary>
    /// <param name="key">锁的唯一标识</param>
    /// <param name="expiry">锁的过期时间</param>
    /// <param name="waitTimeout">等待超时时间</param>
    /// <param name="retryInterval">重试间隔</param>
    /// <param name="cancellationToken">取消令牌</param>
    /// <returns>锁句柄，获取失败时返回null</returns>
    Task<ILockHandle?> AcquireAsync(string key, TimeSpan expiry, TimeSpan? waitTimeout = null, TimeSpan? retryInterval = null, CancellationToken cancellationToken = default);

    /// <summary>
    /// 执行带锁的操作（自动获取和释放锁）
    /// </summary>
    /// <param name="key">锁的唯一标识</param>
    /// <param name="action">需要持有锁执行的操作</param>
    /// <param name="expiry">锁的过期时间</param>
    /// <param name="waitTimeout">等待超时时间</param>
    /// <param name="cancellationToken">取消令牌</param>
    Task ExecuteWithLockAsync(string key, Func<Task> action, TimeSpan? expiry = null, TimeSpan? waitTimeout = null, CancellationToken cancellationToken = default);

    /// <summary>
    /// 执行带锁的操作并返回结果
    /// </summary>
    /// <typeparam name="T">返回类型</typeparam>
    /// <param name="key">锁的唯一标识</param>
    /// <param name="action">需要持有锁执行的操作</param>
    /// <param name="expiry">锁的过期时间</param>
    /// <param name="waitTimeout">等待超时时间</param>
    /// <param name="cancellationToken">取消令牌</param>
    /// <returns>操作结果</returns>
    Task<T?> ExecuteWithLockAsync<T>(string key, Func<Task<T>> action, TimeSpan? expiry = null, TimeSpan? waitTimeout = null, CancellationToken cancellationToken = default);
}
