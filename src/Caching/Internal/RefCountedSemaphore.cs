namespace SyleZo.Core.Caching.Internal;

/// <summary>
/// 带引用计数的 SemaphoreSlim — 避免并发清理竞态条件
/// </summary>
internal sealed class RefCountedSemaphore
{
    /// <summary>
    /// 底层 SemaphoreSlim 实例
    /// </summary>
    public SemaphoreSlim Semaphore { get; } = new(1, 1);

    /// <summary>
    /// Counts callers between GetOrAdd and release. Cleanup is only allowed when it is 0.
    /// </summary>
    private int _refCount; // 0 = 空闲, > 0 = 被引用

    /// <summary>
    /// 原子递增引用计数
    /// </summary>
    public int Increment() => Interlocked.Increment(ref _refCount);

    /// <summary>
    /// 原子递减引用计数
    /// </summary>
    public int Decrement() => Interlocked.Decrement(ref _refCount);

    /// <summary>
    /// 当前引用计数 (线程安全读取)
    /// </summary>
    public int RefCount => Volatile.Read(ref _refCount);

    /// <summary>
    /// 原子地检查并标记清理状态
    /// </summary>
    public bool TryCleanup()
    {
        // 第一次检查：无锁，快速判断
        if (Volatile.Read(ref _refCount) > 0) return false;

        // CAS 确保只有一个线程标记可清理（含释放 Semaphore 全权）
        if (Interlocked.CompareExchange(
                ref _isCleaning, 1, 0) != 0) return false;

        // 再次 double-check（CAS 期间可能有新引用进入）
        if (Volatile.Read(ref _refCount) > 0)
        {
            // A new reference arrived after the CAS, so the flag is cleared again and a later
            // caller can still clean up.
            Volatile.Write(ref _isCleaning, 0);
            return false;
        }

        // Returning true leaves _isCleaning at 1 for good, so every later call returns false and
        // only one caller disposes the semaphore.
        return true;
    }

    private int _isCleaning; // 0 = normal, 1 = cleanup pending

    /// <summary>
    /// 重置清理标志（锁获取失败时使用）
    /// </summary>
    internal void ResetCleanupFlag() => Volatile.Write(ref _isCleaning, 0);

    /// <summary>
    /// 释放底层 Semaphore 资源
    /// </summary>
    public void Dispose() => Semaphore.Dispose();
}
