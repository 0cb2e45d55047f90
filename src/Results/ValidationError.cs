namespace SyleZo.Core.Results;

/// <summary>
/// 单个字段的验证错误
/// 
/// 一个字段可能有多个错误，例如：Password 字段可能同时有"必填"和"长度不足"两个错误
/// </summary>
public sealed record ValidationError
{
	/// <summary>
	/// 错误字段名
	/// </summary>
	public string Field { get; init; } = string.Empty;

	/// <summary>
	/// 错误消息列表（一个字段可能有多个错误）
	/// </summary>
	public string[] Messages { get; init; } = Array.Empty<string>();

	/// <summary>
	/// 无参构造函数
	/// </summary>
	public ValidationError() { }

	/// <summary>
	/// 创建验证错误
	/// </summary>
	/// <param name="field">错误字段名</param>
	/// <param name="messages">错误消息列表</param>
	public ValidationError(string field, params string[] messages)
	{
		// Null field and null messages are turned into empty values, so every later read of Field
		// and Messages can skip null checks.
		Field = field ?? string.Empty;
		Messages = messages ?? Array.Empty<string>();
	}

	/// <summary>
	/// 工厂方法：创建单个字段的错误
	/// </summary>
	/// <param name="field">字段名</param>
	/// <param name="message">错误消息</param>
	/// <returns>验证错误实例</returns>
	public static ValidationError Create(string field, string message) => new(field, [message]);

	/// <summary>
	/// 工厂方法：创建单个字段的多个错误
	/// </summary>
	/// <param name="field">字段名</param>
	/// <param name="messages">错误消息列表</param>
	/// <returns>验证错误实例</returns>
	public static ValidationError Create(string field, params string[] messages) => new(field, messages);

	/// <summary>
	/// 追加单个错误消息
	/// </summary>
	/// <param name="message">错误消息</param>
	/// <returns>新的验证错误实例</returns>
	public ValidationError AddMessage(string message)
	{
		// A null or empty message returns this same instance, with no new record made.
		if (string.IsNullOrEmpty(message))
		{
			return this;
		}

		// The existing array is never modified: a new array one longer is built. For example, two
		// messages plus one gives a new instance holding three.
		var newMessages = new string[Messages.Length + 1];
		Messages.CopyTo(newMessages, 0);
		newMessages[Messages.Length] = message;
		return new ValidationError(Field, newMessages);
	}

	/// <summary>
	/// 追加多个错误消息
	/// </summary>
	/// <param name="messages">错误消息列表</param>
	/// <returns>新的验证错误实例</returns>
	public ValidationError AddMessages(params string[] messages)
	{
		if (messages is null || messages.Length == 0)
		{
			return this;
		}

		// Null and empty entries are dropped. For example, ["", null, "x"] adds only "x".
		var validMessages = messages.Where(m => !string.IsNullOrEmpty(m)).ToArray();
		if (validMessages.Length == 0)
		{
			return this;
		}

		var newMessages = new string[Messages.Length + validMessages.Length];
		Messages.CopyTo(newMessages, 0);
		validMessages.CopyTo(newMessages, Messages.Length);
		return new ValidationError(Field, newMessages);
	}

	/// <summary>
	/// 合并另一个验证错误的消息
	/// 
	/// 保留当前实例的字段名，消息去重；other 为 null 时返回当前实例
	/// </summary>
	/// <param name="other">另一个验证错误</param>
	/// <returns>合并后的验证错误</returns>
	public ValidationError Merge(ValidationError? other)
	{
		if (other is null)
		{
			return this;
		}

		// 合并消息
		var mergedMessages = Messages.Concat(other.Messages).Distinct().ToArray();
		return new ValidationError(Field, mergedMessages);
	}

	/// <summary>
	/// 合并多个验证错误
	/// </summary>
	/// <param name="errors">验证错误列表</param>
	/// <returns>合并后的验证错误</returns>
	public static ValidationError Merge(params ValidationError[] errors)
	{
		if (errors is null || errors.Length == 0)
		{
			return new ValidationError();
		}

		// 使用第一个非空错误的字段名
		var first = errors.FirstOrDefault(e => e is not null);
		if (first is null)
		{
			return new ValidationError();
		}

		// Null entries are skipped here too, so a null inside the array never causes an exception.
		var mergedMessages = errors.Where(e => e is not null)
		                           .SelectMany(e => e.Messages)
		                           .Distinct()
		                           .ToArray();

		return new ValidationError(first.Field, mergedMessages);
	}
}
