/*
 * Caches parsed JWTs in a process-wide MemoryCache keyed by the raw token string, so a caller's
 * parse factory runs once per token until the entry expires. Configure builds a fresh cache under
 * a lock, swaps it in, and disposes the old instance 30 seconds later in the background. GetOrAdd
 * works on a snapshot of the current instance. When caching is disabled, or that instance is
 * already disposed, GetOrAdd runs the factory directly.
 */
using System.IdentityModel.Tokens.Jwt;
using Microsoft.Extensions.Caching.Memory;
using Microsoft.Extensions.Logging;
using SyleZo.Core.Logging;

namespace SyleZo.Core.Auth;

/// <summary>
/// JWT Token 解析缓存（线程安全）
/// </summary>
/// <remarks>
/// 职责：
/// - 缓存已解析的 JwtSecurityToken，避免重复解析
/// - 自动清理过期缓存（基于配置的缓存时长）
/// - 提供缓存统计和清除功能
/// </remarks>
internal static class TokenParseCache
{
	private static readonly object _configLock = new();
	private static readonly ILogger Logger = global::SyleZo.Core.Logging.Log.ForContext("TokenParseCache");
	private static volatile MemoryCache _cache;
	private static readonly TimeSpan _defaultCacheDuration = TimeSpan.FromSeconds(30);
	private static TimeSpan _cacheDuration = _defaultCacheDuration;
	private static volatile bool _enabled = true;
	/// <summary>
	/// GetOrAdd reads this value to decide whether entries carry a Size. A cache built with a
	/// SizeLimit rejects entries that have no Size, so this value and the active cache's limit must
	/// agree.
	/// </summary>
	private static volatile int _maxSize = 10000;

	static TokenParseCache()
	{
		// 初始化默认缓存（最多 10000 条）
		// Configure() 会在后续调用时替换为带限制的缓存
		_cache = new MemoryCache(new MemoryCacheOptions { SizeLimit = 10000 });
	}

	/// <summary>
	/// 设置缓存过期时间
	/// </summary>
	/// <param name="cacheSeconds">缓存秒数，设为 0 或负数禁用缓存</param>
	/// <param name="maxSize">最大缓存条目数，默认 10000</param>
	public static void Configure(int cacheSeconds, int maxSize = 10000)
	{
		lock (_configLock)
		{
			_maxSize = maxSize;

			// 禁用缓存
			if (cacheSeconds <= 0)
			{
				_enabled = false;
				Logger.Information("缓存已禁用");
				return;
			}

			// 创建带大小限制的新缓存
			_enabled = true;
			_cacheDuration = TimeSpan.FromSeconds(cacheSeconds);

			var options = new MemoryCacheOptions();
			if (maxSize > 0)
			{
				options.SizeLimit = maxSize;
			}

			var newCache = new MemoryCache(options);

			// 原子替换缓存实例
			var oldCache = Interlocked.Exchange(ref _cache, newCache);

			// 后台延迟释放旧缓存，避免阻塞当前线程
			// 其他读取操作可能正在访问旧实例，延迟30秒确保安全释放
			if (oldCache != null)
			{
				// Callers that already snapshotted the old instance keep using it during the
				// delay. A call that reaches it after disposal falls back through the
				// ObjectDisposedException handler in GetOrAdd.
				_ = Task.Run(async () =>
				{
					await Task.Delay(TimeSpan.FromSeconds(30));
					oldCache.Dispose();
				});
			}

			Logger.Information("缓存已配置: 时长={Seconds}s, 最大条目={MaxSize}", cacheSeconds, maxSize > 0 ? maxSize : "无限制");
		}
	}

	/// <summary>
	/// 获取或创建缓存的 Token
	/// </summary>
	/// <param name="token">JWT Token（缓存键）</param>
	/// <param name="factory">Token 解析工厂方法</param>
	/// <returns>缓存或新解析的 JwtSecurityToken</returns>
	public static JwtSecurityToken? GetOrAdd(string token, Func<JwtSecurityToken?> factory)
	{
		if (string.IsNullOrWhiteSpace(token))
			return null;

		// 如果缓存被禁用，直接返回工厂方法结果
		if (!_enabled)
			return factory();

		// Taking a snapshot keeps the whole call on one instance, even if Configure swaps in a new
		// cache meanwhile.
		var currentCache = _cache;

		try
		{
			TimeSpan cacheDuration;
			lock (_configLock)
			{
				cacheDuration = _cacheDuration;
			}

			return currentCache.GetOrCreate(token, entry =>
			{
				// The expiration is absolute; with cacheSeconds = 30, an entry is dropped 30
				// seconds after creation no matter how often it is read.
				entry.AbsoluteExpirationRelativeToNow = cacheDuration;

				// 设置条目大小用于容量限制
				if (_maxSize > 0)
				{
					// With each entry sized 1, the SizeLimit counts entries, for example up to
					// 10000 tokens.
					entry.Size = 1;
				}

				return factory();
			});
		}
		catch (ObjectDisposedException)
		{
			// 缓存已被重新创建，直接返回工厂方法结果
			Logger.Debug("缓存已被重新创建，直接计算结果");
			// The result is not cached here; the next call stores it in the new instance.
			return factory();
		}
	}

	/// <summary>
	/// 清除所有缓存
	/// </summary>
	public static void Clear()
	{
		// 压缩缓存到 0 以清除所有条目
		_cache.Compact(1.0); // 压缩 100%，清除所有条目

		Logger.Debug("缓存已清除");
	}

	/// <summary>
	/// 获取缓存条目数量
	/// </summary>
	/// <returns>当前缓存的 Token 数量</returns>
	public static int Count => _cache.Count;
}
