using SyleZo.Core.Caching;
using SyleZo.Core.Configuration;
using SyleZo.Core.Locking;

namespace SyleZo.Core.Resilience;

/// <summary>
/// 幂等性配置选项
///
/// 用于配置幂等性框架的行为
///
/// 配置示例（appsettings.json）：
/// {
///   "Idempotency": {
///     "Enabled": true,
///     "CacheDurationMinutes": 1440,
///     "RequestIdHeader": "X-Request-Id",
///     "RequireRequestId": false,
///     "AutoGenerateRequestId": true,
///     "SkipPaths": ["/health", "/swagger"]
///   }
/// }
/// </summary>
public class IdempotencyOptions : IConfigurableOptions<IdempotencyOptions>
{
	/// <summary>
	/// 配置节名称
	/// </summary>
	public const string SectionName = "Idempotency";

	/// <summary>
	/// 是否启用幂等性功能
	///
	/// 默认值：true（启用）
	/// </summary>
	public bool Enabled { get; set; } = true;

	/// <summary>
	/// 幂等性缓存时长（分钟）
	///
	/// 默认值：1440（24小时）
	///
	/// 注意：
	/// - 达到缓存时长后，相同请求将被视为新请求
	/// - 建议根据业务场景调整（如支付场景可能需要更长）
	/// </summary>
	public int CacheDurationMinutes { get; set; } = 1440;

	/// <summary>
	/// 请求 ID 请求头名称
	///
	/// 默认值：X-Request-Id
	///
	/// 客户端应在请求头中包含此字段来标识唯一的请求
	/// </summary>
	public string RequestIdHeader { get; set; } = "X-Request-Id";

	/// <summary>
	/// 是否要求请求必须包含 X-Request-Id
	///
	/// 默认值：false
	///
	/// false: X-Request-Id 是可选的
	/// true: 非 GET 请求必须包含，否则返回 400
	/// </summary>
	public bool RequireRequestId { get; set; } = false;

	/// <summary>
	/// 是否自动为缺少 X-Request-Id 的请求生成 ID
	///
	/// 默认值：true（保持向后兼容）
	///
	/// 设置为 false 时：
	/// - POST/PUT/PATCH/DELETE 请求如无 X-Request-Id 将被跳过幂等检查
	/// - GET 请求不受影响（始终跳过）
	/// </summary>
	public bool AutoGenerateRequestId { get; set; } = true;

	/// <summary>
	/// 跳过幂等检查的路径前缀列表
	///
	/// 这些路径将不进行幂等检查（如健康检查、文档页面等）
	/// </summary>
	public List<string> SkipPaths { get; set; } = ["/health", "/swagger", "/metrics"];

	/// <summary>
	/// 最大响应体大小（字节）
	///
	/// 默认值：102400（100KB）
	///
	/// 超过此大小的响应将不被缓存
	/// </summary>
	public int MaxResponseBodySize { get; set; } = 102400;

	/// <summary>
	/// 是否使用 Redis 分布式锁确保并发安全
	///
	/// 默认值：true（生产环境推荐）
	///
	/// 设为 false 时退回无锁方式（适用于单实例部署场景）
	/// </summary>
	public bool UseDistributedLock { get; set; } = true;

	/// <summary>
	/// 分布式锁过期时间（秒）
	///
	/// 默认值：30秒
	/// 推荐设置为正常请求处理时间的 2-3 倍
	/// </summary>
	public int LockExpirySeconds { get; set; } = 30;

	/// <summary>
	/// 分布式锁等待超时时间（秒）
	///
	/// 默认值：30秒
	/// 当获取锁失败时的重试超时时间
	///
	/// 建议设置为与 LockExpirySeconds 相近或略大的值
	/// </summary>
	public int LockWaitTimeoutSeconds { get; set; } = 30;

	/// <summary>
	/// 生成 Redis 缓存键
	///
	/// 格式：SyleZo:Idempotency:{requestId}
	/// </summary>
	/// <param name="requestId">请求 ID</param>
	/// <returns>完整的 Redis 键</returns>
	public string GetCacheKey(string requestId) => CacheKeys.Idempotency(requestId);

	/// <summary>
	/// 生成分布式锁的 Redis 键
	///
	/// 格式：idempotency:lock:{requestId}
	/// 注意：分布式锁与缓存使用不同的键，避免冲突
	/// </summary>
	/// <param name="requestId">请求 ID</param>
	/// <returns>分布式锁的 Redis 键</returns>
	public string GetLockKey(string requestId) => LockKeys.Idempotent(requestId);

	// ==================== IConfigurableOptions<IdempotencyOptions> 实现 ====================

	/// <summary>
	/// 配置验证器类型
	/// </summary>
	Type IConfigurableOptions<IdempotencyOptions>.ValidatorType => typeof(IdempotencyOptionsValidator);
}

/// <summary>
/// 幂等性配置验证器
/// 在应用启动时验证配置的有效性
/// </summary>
public class IdempotencyOptionsValidator : OptionsValidator<IdempotencyOptions>
{
	/// <inheritdoc />
	protected override void ValidateCore(IdempotencyOptions options, List<string> errors)
	{
		// 缓存时长校验
		if (options.CacheDurationMinutes <= 0)
		{
			errors.Add($"CacheDurationMinutes 必须大于 0，当前值: {options.CacheDurationMinutes}");
		}

		// The default of 1440 passes, because the check is strictly greater than. 1441 is rejected
		// at startup even though the message says the value is only not recommended.
		if (options.CacheDurationMinutes > 1440)
		{
			errors.Add($"CacheDurationMinutes 不建议超过 1440 分钟（24小时），当前值: {options.CacheDurationMinutes}");
		}

		// 请求头名称校验
		if (string.IsNullOrWhiteSpace(options.RequestIdHeader))
		{
			errors.Add("RequestIdHeader 不能为空");
		}

		// 最大响应体大小校验
		if (options.MaxResponseBodySize <= 0)
		{
			errors.Add($"MaxResponseBodySize 必须大于 0，当前值: {options.MaxResponseBodySize}");
		}

		// The limit is 10 × 1024 × 1024 = 10,485,760 bytes. The message shows whole MB rounded
		// down by integer division, so for example 15,000,000 bytes shows as 14MB.
		if (options.MaxResponseBodySize > 10 * 1024 * 1024) // 10MB
		{
			errors.Add($"MaxResponseBodySize 不建议超过 10MB，当前值: {options.MaxResponseBodySize / 1024 / 1024}MB");
		}

		// 分布式锁配置校验
		if (options.UseDistributedLock)
		{
			// The lock checks run only when the distributed lock is on, so lock values are not
			// checked when it is off.
			if (options.LockExpirySeconds <= 0)
			{
				errors.Add($"LockExpirySeconds 必须大于 0，当前值: {options.LockExpirySeconds}");
			}

			if (options.LockWaitTimeoutSeconds <= 0)
			{
				errors.Add($"LockWaitTimeoutSeconds 必须大于 0，当前值: {options.LockWaitTimeoutSeconds}");
			}

			// This fails the defaults only if they are changed. At 30 and 30 the check passes,
			// because equal values are not less than.
			if (options.LockExpirySeconds < options.LockWaitTimeoutSeconds)
			{
				errors.Add($"LockExpirySeconds ({options.LockExpirySeconds}) 建议大于 LockWaitTimeoutSeconds ({options.LockWaitTimeoutSeconds})，避免锁在等待期间过期");
			}
		}

		// 配置逻辑一致性校验
		if (!options.RequireRequestId && !options.AutoGenerateRequestId)
		{
			errors.Add("当 RequireRequestId=false 且 AutoGenerateRequestId=false 时，POST/PUT/PATCH/DELETE 请求将被跳过幂等检查，这可能不是预期行为");
		}
	}
}
