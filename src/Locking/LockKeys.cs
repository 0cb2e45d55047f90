namespace SyleZo.Core.Locking;

/// <summary>
/// 锁键工具类 - 统一分布式锁键的生成规范
/// </summary>
public static partial class LockKeys
{
    /// <summary>
    /// 生成幂等锁键
    /// <para>
    /// 格式: idempotent:{requestId}
    /// </para>
    /// <para>
    /// 分布式锁实现会自动加上 "sylezo:lock:" 前缀，因此最终 Redis 键为:
    /// sylezo:lock:idempotent:{requestId}
    /// </para>
    /// </summary>
    /// <typeparam name="TId">请求 ID 类型</typeparam>
    /// <param name="requestId">请求 ID</param>
    /// <returns>锁键</returns>
    public static string Idempotent<TId>(TId requestId)
    {
        ArgumentNullException.ThrowIfNull(requestId);
        // The key is only as stable as the text FormatId returns for this
        // ID, so two IDs that format the same share one lock.
        return $"idempotent:{FormatId(requestId)}";
    }

    /// <summary>
    /// 生成定时任务锁键
    /// <para>
    /// 格式: job:{jobName}
    /// </para>
    /// <para>
    /// 示例: job:DataCleanupJob
    /// </para>
    /// </summary>
    /// <param name="jobName">任务名称</param>
    /// <returns>锁键</returns>
    public static string ScheduledJob(string jobName)
    {
        // A blank name would yield "job:", a key every caller with a blank name would contend on,
        // so it is rejected before building.
        ArgumentException.ThrowIfNullOrWhiteSpace(jobName);
        return $"job:{jobName}";
    }

    /// <summary>
    /// 生成通用资源锁键
    /// <para>
    /// 格式: resource:{resourceType}:{resourceId}
    /// </para>
    /// </summary>
    /// <param name="resourceType">资源类型（如 User, Order, File）</param>
    /// <param name="resourceId">资源 ID（字符串）</param>
    /// <returns>锁键</returns>
    public static string Resource(string resourceType, string resourceId)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(resourceType);
        ArgumentException.ThrowIfNullOrWhiteSpace(resourceId);
        // Neither part is escaped, so a ':' inside resourceType or resourceId adds segments; "a:b"
        // + "c" and "a" + "b:c" give the same key.
        return $"resource:{resourceType}:{resourceId}";
    }

    /// <summary>
    /// 生成通用资源锁键（支持 ID 类）
    /// <para>
    /// 格式: resource:{resourceType}:{resourceId}
    /// </para>
    /// </summary>
    /// <typeparam name="TId">资源 ID 类型</typeparam>
    /// <param name="resourceType">资源类型（如 User, Order, File）</param>
    /// <param name="resourceId">资源 ID（支持 ID 类，通过 ToString() 转换）</param>
    /// <returns>锁键</returns>
    /// <remarks>
    /// ID 类会自动通过 ToString() 转换为字符串。确保 ID 类已实现正确的 ToString()。
    /// </remarks>
    public static string Resource<TId>(string resourceType, TId resourceId)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(resourceType);
        ArgumentNullException.ThrowIfNull(resourceId);
        // Unlike the string overload, only null is rejected here; an ID whose text is empty or
        // blank still produces a key ending in "resource:{type}:".
        return $"resource:{resourceType}:{FormatId(resourceId)}";
    }

    /// <summary>
    /// 生成自定义锁键（手动组合）
    /// <para>
    /// 格式: {part1}:{part2}:...
    /// </para>
    /// </summary>
    /// <param name="parts">组成部分</param>
    /// <returns>锁键</returns>
    public static string Custom(params string[] parts)
    {
        // A null array and an empty one are both rejected, since joining nothing would give an
        // empty key.
        if (parts == null || parts.Length == 0)
        {
            throw new ArgumentException("锁键组成部分不能为空", nameof(parts));
        }

        for (int i = 0; i < parts.Length; i++)
        {
            // Null is checked before blank so null parts raise ArgumentNullException and blank
            // ones ArgumentException, each naming the index.
            if (parts[i] == null)
            {
                throw new ArgumentNullException(nameof(parts), $"锁键组成部分 [{i}] 不能为 null");
            }
            if (string.IsNullOrWhiteSpace(parts[i]))
            {
                throw new ArgumentException($"锁键组成部分 [{i}] 不能为空白", nameof(parts));
            }
        }

        // Example: Custom("order", "42", "pay") gives "order:42:pay"; parts are joined as given,
        // with no escaping of ':'.
        return string.Join(":", parts);
    }
}
