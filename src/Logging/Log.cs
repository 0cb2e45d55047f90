/*
 * Static logging entry point that hands out ILogger instances from a replaceable ILoggerFactory.
 * When no factory is set or logger creation fails, it falls back to a lazily built console
 * factory. The LoggerFactory setter bumps a version counter and clears the per-type cache.
 * DefaultLogger compares that counter with the version its cached logger was built under and
 * rebuilds on a mismatch, so loggers follow a factory swap. Non-generic level methods write
 * through DefaultLogger under category "SyleZo.Core", generic ones through a per-type cached
 * logger, and CreateLogger/ForContext build a new logger on every call.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading;
using Microsoft.Extensions.Logging;

namespace SyleZo.Core.Logging;

/// <summary>
/// 统一日志静态类
/// </summary>
public static class Log
{
    /// <summary>
    /// Read with Volatile.Read in CreateLoggerInternal so that a factory assigned on another thread
    /// is observed.
    /// </summary>
    private static ILoggerFactory? _loggerFactory;

    /// <summary>
    /// 缓存锁
    /// </summary>
    private static readonly object _cacheLock = new();

    /// <summary>
    /// 强类型泛型日志记录器的线程安全缓存，避免每次调用 CreateLogger&lt;T&gt;() 都触发 typeof(T).FullName 字符串分配
    /// </summary>
    private static readonly ConcurrentDictionary<Type, ILogger> _typedLoggerCache = new();

    /// <summary>
    /// 默认日志记录器缓存工厂版本号（当 LoggerFactory 替换时自增，用于失效缓存）
    /// </summary>
    private static int _factoryVersion;

    /// <summary>
    /// 默认 Logger 缓存对应的 _factoryVersion 快照
    /// </summary>
    private static int _cachedVersion;

    /// <summary>
    /// 默认 Logger 缓存
    /// </summary>
    private static ILogger? _cachedDefaultLogger;

    /// <summary>
    /// 降级日志工厂（LoggerFactory 未设置时按需构建后缓存）
    /// </summary>
    private static readonly Lazy<ILoggerFactory> _fallbackFactory = new(() =>
        Microsoft.Extensions.Logging.LoggerFactory.Create(builder => builder.AddConsole()));

    /// <summary>
    /// 日志工厂实例
    /// </summary>
    public static ILoggerFactory? LoggerFactory
    {
        get => _loggerFactory;
        set
        {
            // The factory is stored before the version is bumped. A reader that observes the new
            // version therefore reads the new factory when it rebuilds.
            _loggerFactory = value;
            // 工厂替换后，使默认 Logger 缓存失效，下次访问重新创建
            Interlocked.Increment(ref _factoryVersion);
            // 类型化 Logger 缓存也一并清空，避免使用过期的工厂实例
            _typedLoggerCache.Clear();
        }
    }

    /// <summary>
    /// 获取默认日志记录器（无上下文）
    /// </summary>
    public static ILogger DefaultLogger
    {
        get
        {
            // 快速路径：版本号一致且缓存存在时，直接返回缓存（无锁）
            var factoryVersion = Volatile.Read(ref _factoryVersion);
            var cachedVersion = Volatile.Read(ref _cachedVersion);
            // Example: at startup the version is 0, so the first access with no factory caches a
            // console logger tagged 0. Assigning LoggerFactory makes the version 1, so the next
            // access rebuilds from the new factory and tags the result 1.
            if (_cachedDefaultLogger != null && factoryVersion == cachedVersion)
            {
                return _cachedDefaultLogger;
            }

            // 慢速路径：加锁重建缓存（double-check 避免重复创建）
            lock (_cacheLock)
            {
                // Re-read under the lock because another thread may have rebuilt the logger
                // between the fast check and taking the lock.
                factoryVersion = Volatile.Read(ref _factoryVersion);
                cachedVersion = Volatile.Read(ref _cachedVersion);
                if (_cachedDefaultLogger != null && factoryVersion == cachedVersion)
                {
                    return _cachedDefaultLogger;
                }

                _cachedDefaultLogger = CreateLoggerInternal("SyleZo.Core");
                // Records the version read before building, not a fresh one. A factory set while
                // building therefore leaves a mismatch and forces another rebuild on the next
                // access.
                Volatile.Write(ref _cachedVersion, factoryVersion);
                return _cachedDefaultLogger;
            }
        }
    }

    /// <summary>
    /// 创建类型化日志记录器
    /// </summary>
    /// <typeparam name="T">日志记录器类型参数</typeparam>
    public static ILogger CreateLogger<T>()
    {
        // Not cached: every call asks the factory again. When FullName is null the default
        // category is used.
        return CreateLoggerInternal(typeof(T).FullName ?? "SyleZo.Core");
    }

    /// <summary>
    /// 创建类别日志记录器
    /// </summary>
    /// <param name="categoryName">类别名称</param>
    public static ILogger CreateLogger(string categoryName)
    {
        // Null, empty and whitespace names all fall back to "SyleZo.Core".
        if (string.IsNullOrWhiteSpace(categoryName))
        {
            categoryName = "SyleZo.Core";
        }

        return CreateLoggerInternal(categoryName);
    }

    /// <summary>
    /// 内部创建日志记录器方法，当主工厂失败时降级使用按需缓存的 fallback 工厂
    /// </summary>
    private static ILogger CreateLoggerInternal(string categoryName)
    {
        // volatile 读取并防御性拷贝局部变量，避免 TOCTOU 竞态
        var factory = Volatile.Read(ref _loggerFactory);

        // With no factory set, factory?. yields null, so the console fallback serves every request
        // until LoggerFactory is assigned. An exception from the configured factory is swallowed
        // and answered from the fallback as well. The Lazy builds that fallback once, on first
        // use.
        try
        {
            // 如果工厂创建的实例为 null（防御性），降级到 fallbackFactory
            var result = factory?.CreateLogger(categoryName);
            result ??= _fallbackFactory.Value.CreateLogger(categoryName);
            return result;
        }
        catch (Exception)
        {
            // 回退逻辑：主工厂调用失败时使用降级记录器
            return _fallbackFactory.Value.CreateLogger(categoryName);
        }
    }

    /// <summary>
    /// 创建类型日志记录器
    /// </summary>
    /// <param name="type">类型</param>
    public static ILogger CreateLogger(Type type)
    {
        // A null type maps to "SyleZo.Core", and CreateLogger(string) also replaces a blank
        // FullName.
        return CreateLogger(type?.FullName ?? "SyleZo.Core");
    }

    /// <summary>
    /// 创建日志工厂
    /// </summary>
    /// <param name="configure">配置操作</param>
    public static ILoggerFactory CreateLoggerFactory(Action<ILoggingBuilder>? configure = null)
    {
        try
        {
            // Only builds and returns a factory without installing it, so callers must assign it
            // to LoggerFactory for it to take effect. With no configure callback it logs to the
            // console only. Any creation failure is rethrown as InvalidOperationException, with
            // the original as inner exception.
            return Microsoft.Extensions.Logging.LoggerFactory.Create(configure ?? (builder => builder.AddConsole()));
        }
        catch (Exception ex)
        {
            throw new InvalidOperationException("无法创建日志工厂", ex);
        }
    }

    /// <summary>
    /// 获取类型化日志记录器
    /// </summary>
    /// <typeparam name="T">日志记录器类型参数</typeparam>
    public static ILogger ForContext<T>() => CreateLogger<T>();

    /// <summary>
    /// ForContext overloads are aliases of CreateLogger and share its uncached, fallback-backed
    /// behaviour.
    /// </summary>
    public static ILogger ForContext(string categoryName) => CreateLogger(categoryName);

    public static ILogger ForContext(Type type) => CreateLogger(type);

    /// <summary>
    /// Each call resolves DefaultLogger afresh, so these methods switch to a newly assigned factory
    /// on their own. The message is a template filled from args.
    /// </summary>
    public static void Information(string message, params object[] args)
        => DefaultLogger.LogInformation(message, args);

    public static void Information(EventId eventId, string message, params object[] args)
        => DefaultLogger.LogInformation(eventId, message, args);

    public static void Warning(string message, params object[] args)
        => DefaultLogger.LogWarning(message, args);

    public static void Warning(EventId eventId, string message, params object[] args)
        => DefaultLogger.LogWarning(eventId, message, args);

    public static void Error(string message, params object[] args)
        => DefaultLogger.LogError(message, args);

    public static void Error(EventId eventId, string message, params object[] args)
        => DefaultLogger.LogError(eventId, message, args);

    /// <summary>
    /// Both argument orders for message and exception lead to the same LogError(exception, message,
    /// args) call.
    /// </summary>
    public static void Error(string message, Exception exception, params object[] args)
        => DefaultLogger.LogError(exception, message, args);

    public static void Error(Exception exception, string message, params object[] args)
        => DefaultLogger.LogError(exception, message, args);

    public static void Error(EventId eventId, string message, Exception exception, params object[] args)
        => DefaultLogger.LogError(eventId, exception, message, args);

    public static void Debug(string message, params object[] args)
        => DefaultLogger.LogDebug(message, args);

    public static void Debug(EventId eventId, string message, params object[] args)
        => DefaultLogger.LogDebug(eventId, message, args);

    public static void Trace(string message, params object[] args)
        => DefaultLogger.LogTrace(message, args);

    public static void Trace(EventId eventId, string message, params object[] args)
        => DefaultLogger.LogTrace(eventId, message, args);

    public static void Critical(string message, params object[] args)
        => DefaultLogger.LogCritical(message, args);

    public static void Critical(EventId eventId, string message, params object[] args)
        => DefaultLogger.LogCritical(eventId, message, args);

    public static void Critical(string message, Exception exception, params object[] args)
        => DefaultLogger.LogCritical(exception, message, args);

    public static void Critical(EventId eventId, string message, Exception exception, params object[] args)
        => DefaultLogger.LogCritical(eventId, exception, message, args);

    // ==================== 类型化静态方法 ====================

    /// <summary>
    /// 获取强类型泛型日志记录器（通过 ConcurrentDictionary 缓存，避免重复 typeof/FullName 开销）
    /// </summary>
    /// <typeparam name="TClass">日志来源类型</typeparam>
    private static ILogger GetTypedLogger<TClass>() =>
        _typedLoggerCache.GetOrAdd(typeof(TClass), t => CreateLoggerInternal(t.FullName ?? "SyleZo.Core"));

    /// <summary>
    /// 记录调试级别日志
    /// </summary>
    /// <typeparam name="TClass">日志来源类型</typeparam>
    public static void Debug<TClass>(string message, params object[] args)
        => GetTypedLogger<TClass>().LogDebug(message, args);

    /// <summary>
    /// 记录信息级别日志
    /// </summary>
    /// <typeparam name="TClass">日志来源类型</typeparam>
    public static void Information<TClass>(string message, params object[] args)
        => GetTypedLogger<TClass>().LogInformation(message, args);

    /// <summary>
    /// 记录警告级别日志
    /// </summary>
    /// <typeparam name="TClass">日志来源类型</typeparam>
    public static void Warning<TClass>(string message, params object[] args)
        => GetTypedLogger<TClass>().LogWarning(message, args);

    /// <summary>
    /// 记录警告级别日志（含异常）
    /// </summary>
    /// <typeparam name="TClass">日志来源类型</typeparam>
    public static void Warning<TClass>(Exception exception, string message, params object[] args)
        => GetTypedLogger<TClass>().LogWarning(exception, message, args);

    /// <summary>
    /// 记录错误级别日志
    /// </summary>
    /// <typeparam name="TClass">日志来源类型</typeparam>
    public static void Error<TClass>(string message, params object[] args)
        => GetTypedLogger<TClass>().LogError(message, args);

    /// <summary>
    /// 记录错误级别日志（含异常）
    /// </summary>
    /// <typeparam name="TClass">日志来源类型</typeparam>
    public static void Error<TClass>(Exception exception, string message, params object[] args)
        => GetTypedLogger<TClass>().LogError(exception, message, args);

    /// <summary>
    /// 记录严重错误级别日志
    /// </summary>
    /// <typeparam name="TClass">日志来源类型</typeparam>
    public static void Critical<TClass>(string message, params object[] args)
        => GetTypedLogger<TClass>().LogCritical(message, args);

    /// <summary>
    /// 记录严重错误级别日志（含异常）
    /// </summary>
    /// <typeparam name="TClass">日志来源类型</typeparam>
    public static void Critical<TClass>(Exception exception, string message, params object[] args)
        => GetTypedLogger<TClass>().LogCritical(exception, message, args);

    /// <summary>
    /// 记录跟踪级别日志
    /// </summary>
    /// <typeparam name="TClass">日志来源类型</typeparam>
    public static void Trace<TClass>(string message, params object[] args)
        => GetTypedLogger<TClass>().LogTrace(message, args);

    // ==================== 操作级上下文 ====================

    /// <summary>
    /// 开始一个操作并返回可释放的日志作用域（自动在 Debug 级别记录操作开始）
    /// </summary>
    /// <param name="logger">日志记录器</param>
    /// <param name="operationName">操作名称（常量字符串作为消息模板，保证 CA2254 合规）</param>
    public static IDisposable? BeginOperation(ILogger logger, string operationName)
    {
        // The scope is opened before the Debug entry, so that entry already carries the Operation
        // key. The caller owns the returned scope, which may be null, and must dispose it to end
        // the scope.
        var scope = logger.BeginScope(new Dictionary<string, object>
        {
            ["Operation"] = operationName
        });

        // 使用常量消息模板，禁止动态消息模板（CA2254 合规）
        logger.LogDebug("开始操作: {OperationName}", operationName);

        return scope;
    }

    /// <summary>
    /// 在默认日志记录器上开始一个结构化键值对日志作用域
    /// </summary>
    /// <param name="state">结构化日志作用域状态（消息在各调用方以固定字符串传入，避免动态消息模板触发 CA2254）</param>
    public static IDisposable? BeginScope(Dictionary<string, object> state)
        => DefaultLogger.BeginScope(state);
}
