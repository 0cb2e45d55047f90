/*
 * Reports cache failures as 500, System-category, Medium-severity AppFriendlyExceptions. Two
 * constructors carry only a message and optionally an inner exception. The other two also record
 * the cache key and operation, both as properties and as ExtraData entries. The static helpers
 * build messages for connection, lock-timeout, serialization, deserialization and key-validation
 * failures, naming the operation GetOrSet, Serialize, Deserialize or ValidateKey, and always
 * throw; a null connection name is shown as "unknown".
 */
namespace SyleZo.Core.Exceptions;

/// <summary>
/// 缓存异常
/// </summary>
public class CacheException : AppFriendlyException
{
    /// <summary>
    /// 缓存键
    /// </summary>
    public string? CacheKey { get; }

    /// <summary>
    /// 操作类型
    /// </summary>
    public string? Operation { get; }

    /// <summary>
    /// 初始化缓存异常
    /// </summary>
    /// <param name="message">错误消息</param>
    public CacheException(string message)
        : base(message)
    {
        // Without a key or operation, CacheKey and Operation stay null and ExtraData is not
        // touched by this constructor.
        StatusCode = 500;
        Category = ExceptionCategory.System;
        Severity = ExceptionSeverity.Medium;
    }

    /// <summary>
    /// 初始化缓存异常（带内部异常）
    /// </summary>
    /// <param name="message">错误消息</param>
    /// <param name="innerException">内部异常</param>
    public CacheException(string message, Exception innerException)
        : base(message, innerException)
    {
        StatusCode = 500;
        Category = ExceptionCategory.System;
        Severity = ExceptionSeverity.Medium;
    }

    /// <summary>
    /// 初始化缓存异常（带缓存键）
    /// </summary>
    /// <param name="cacheKey">缓存键</param>
    /// <param name="operation">操作类型</param>
    /// <param name="message">错误消息</param>
    public CacheException(string cacheKey, string operation, string message)
        : base(message)
    {
        // Both values are kept as given, including null, and copied into ExtraData under cacheKey
        // and operation.
        CacheKey = cacheKey;
        Operation = operation;
        StatusCode = 500;
        Category = ExceptionCategory.System;
        Severity = ExceptionSeverity.Medium;
        // This assignment replaces any existing ExtraData; ThrowLockTimeout calls WithData with
        // timeoutMs only after this constructor has run.
        ExtraData = new Dictionary<string, object>
        {
            ["cacheKey"] = cacheKey,
            ["operation"] = operation
        };
    }

    /// <summary>
    /// 初始化缓存异常（带缓存键和内部异常）
    /// </summary>
    public CacheException(string cacheKey, string operation, string message, Exception innerException)
        : base(message, innerException)
    {
        // Same as the key constructor, but the inner exception goes to the base so serialization
        // and deserialization failures keep their cause.
        CacheKey = cacheKey;
        Operation = operation;
        StatusCode = 500;
        Category = ExceptionCategory.System;
        Severity = ExceptionSeverity.Medium;
        ExtraData = new Dictionary<string, object>
        {
            ["cacheKey"] = cacheKey,
            ["operation"] = operation
        };
    }

    /// <summary>
    /// 抛出缓存异常
    /// </summary>
    public static void Throw(string message) =>
        throw new CacheException(message);

    /// <summary>
    /// 创建缓存连接异常
    /// </summary>
    public static void ThrowConnectionFailed(string connection) =>
        throw new CacheException("缓存连接失败: " + (connection ?? "unknown"));

    /// <summary>
    /// 创建缓存连接异常（带内部异常）
    /// </summary>
    public static void ThrowConnectionFailed(string connection, Exception innerException) =>
        throw new CacheException("缓存连接失败: " + (connection ?? "unknown"), innerException);

    /// <summary>
    /// 创建缓存锁超时异常
    /// </summary>
    public static void ThrowLockTimeout(string cacheKey, int timeoutMs) =>
        throw new CacheException(cacheKey, "GetOrSet", $"获取缓存锁超时: {cacheKey} ({timeoutMs}ms)").WithData("timeoutMs", timeoutMs);

    /// <summary>
    /// 创建缓存序列化异常
    /// </summary>
    public static void ThrowSerializationFailed(string cacheKey, Exception innerException) =>
        throw new CacheException(cacheKey, "Serialize", "缓存序列化失败: " + cacheKey, innerException);

    /// <summary>
    /// 创建缓存反序列化异常
    /// </summary>
    public static void ThrowDeserializationFailed(string cacheKey, Exception innerException) =>
        throw new CacheException(cacheKey, "Deserialize", "缓存反序列化失败: " + cacheKey, innerException);

    /// <summary>
    /// 创建无效缓存键异常
    /// </summary>
    public static void ThrowInvalidKey(string key, string reason) =>
        throw new CacheException(key, "ValidateKey", "无效的缓存键: " + reason);
}
