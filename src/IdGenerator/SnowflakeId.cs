namespace SyleZo.Core.IdGenerator;

using global::IdGen;

/// <summary>
/// 基于 IdGen 库的雪花算法 ID 生成器（线程安全的单例模式）
/// </summary>
/// <remarks>
/// <para>使用 <see cref="IdGenerator"/> 作为底层实现，避免重复实现</para>
/// <para>IdGen 库负责时钟回拨检测、序列号管理等（workerId 为 10-bit，范围 0-1023）</para>
/// </remarks>
public static class SnowflakeId
{
    private static readonly object _lock = new();
    private static IdGenerator? _generator;

    /// <summary>
    /// 配置 workerId（必须在分布式环境中首次调用 NextId 前调用）
    /// </summary>
    /// <exception cref="ArgumentOutOfRangeException">workerId 不在 0-1023 范围内</exception>
    /// <exception cref="InvalidOperationException">IdGenerator 已初始化，再次调用将抛出此异常</exception>
    /// <remarks>
    /// <para>
    /// ⚠️ 线程安全导致的限制：若未先调用此方法，
    /// 第一次调用 <see cref="NextId"/> 时会使用默认 workerId=0 初始化后锁定，
    /// 后续再调用此方法将抛出 <see cref="InvalidOperationException"/>。
    /// </para>
    /// <para>
    /// 强烈建议在应用的 Startup.cs 或 Program.cs 中尽早调用一次。
    /// </para>
    /// </remarks>
    public static void ConfigureWorkerId(int workerId)
    {
        if (workerId < 0 || workerId > 1023)
        {
            throw new ArgumentOutOfRangeException(nameof(workerId), "WorkerId 必须在 0-1023 范围内");
        }

        lock (_lock)
        {
            if (_generator != null)
            {
                throw new InvalidOperationException("IdGen 已初始化，ConfigureWorkerId 必须在首次 NextId 之前调用");
            }
            // 41 + 10 + 12 = 63 bits, so IDs fit a positive long; 10 bits give workers 0-1023 and
            // 12 bits 4096 IDs per tick. Overflow throws rather than waiting.
            var options = new IdGeneratorOptions(new IdStructure(41, 10, 12), null, SequenceOverflowStrategy.Throw);
            _generator = new IdGenerator(workerId, options);
        }
    }

    /// <summary>
    /// 生成下一个雪花算法 ID
    /// </summary>
    public static long NextId()
    {
        // 懒初始化（使用默认 workerId=0）
        var gen = _generator;
        if (gen == null)
        {
            lock (_lock)
            {
                // The double check under the lock keeps two racing threads from each creating a
                // generator. This path uses IdGen's default options with worker 0, not the
                // structure set in ConfigureWorkerId.
                gen = _generator ?? (_generator = new IdGenerator(0));
            }
        }

        // Two processes on the same workerId can produce identical IDs; workerId must differ per
        // instance.
        return gen.CreateId();
    }

    /// <summary>
    /// 生成一个新的 GUID（不需要全局唯一性时使用）
    /// </summary>
    public static Guid NewGuid() => Guid.NewGuid();
}
