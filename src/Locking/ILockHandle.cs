namespace SyleZo.Core.Locking;

/// <summary>
/// 锁句柄接口，用于管理单个分布式锁的生命周期
/// </summary>
public interface ILockHandle : IAsyncDisposable
{
    /// <summary>
    /// 锁的标识键
    /// </summary>
    string Key { get; }

    /// <summary>
    /// 锁的值
    /// </summary>
    string Value { get; }

    /// <summary>
    /// 是否成功获取锁
    /// </summary>
    bool IsAcquired { get; }

    /// <summary>
    /// 锁的过期时间（绝对时间）
    /// </summary>
    DateTime? ExpiresAt { get; }

    /// <summary>
    /// 获取锁已续期的次数
    /// </summary>
    int RenewalCount { get; }

    /// <summary>
    /// 手动续期锁（不释放后重新获取）
    /// </summary>
    /// <param name="extension">续期时长</param>
    /// <param name="cancellationToken">取消令牌</param>
    /// <returns>是否续期成功</returns>
    Task<bool> ExtendAsync(TimeSpan extension, CancellationToken cancellationToken = default);

    /// <summary>
    /// 手动释放锁
    /// </summary>
    Task ReleaseAsync(CancellationToken cancellationToken = default);
}
