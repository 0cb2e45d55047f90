namespace SyleZo.Core.Results;

/// <summary>
/// 验证结果数据
/// 
/// 包含字段验证错误列表
/// 
/// 设计说明：
/// - 错误存储在 Errors 列表中，按字段分组
/// - 一个字段可能有多个错误
/// - 使用示例：ValidationResultData.GetFieldErrors("fieldName")
/// </summary>
public sealed record ValidationResultData
{
	/// <summary>
	/// 验证错误列表
	/// </summary>
	public IReadOnlyList<ValidationError> Errors { get; init; } = Array.Empty<ValidationError>();

	/// <summary>
	/// 错误总数
	/// </summary>
	/// <remarks>Counted from Errors, so an initializer, a with-expression or JSON deserialization keeps it right.</remarks>
	public int TotalErrors => Errors.Sum(e => e.Messages.Length);

	/// <summary>
	/// 是否包含错误
	/// </summary>
	public bool HasErrors => TotalErrors > 0;

	/// <summary>
	/// 是否有效（无错误）
	/// </summary>
	public bool IsValid => TotalErrors == 0;

	/// <summary>
	/// 无参构造函数
	/// </summary>
	public ValidationResultData() { }

	/// <summary>
	/// 创建验证结果
	/// </summary>
	/// <param name="errors">验证错误列表</param>
	public ValidationResultData(IEnumerable<ValidationError>? errors)
	{
		// A null errors argument gives an empty list and a count of 0.
		var errorList = errors?.ToList() ?? [];
		// TotalErrors counts messages, not fields. For example, one field with two messages and
		// another with one gives 3.
		Errors = errorList;
	}

	/// <summary>
	/// 创建验证结果
	/// </summary>
	/// <param name="errors">验证错误列表</param>
	public ValidationResultData(params ValidationError[]? errors)
	{
		var errorList = errors?.ToList() ?? [];
		Errors = errorList;
	}

	/// <summary>
	/// 工厂方法：创建空验证结果（无错误）
	/// </summary>
	public static ValidationResultData Empty() => new();

	/// <summary>
	/// 工厂方法：创建单个字段的验证错误
	/// </summary>
	/// <param name="field">字段名</param>
	/// <param name="messages">错误消息列表</param>
	public static ValidationResultData Create(string field, params string[] messages) =>
		new(new ValidationError(field, messages));

	/// <summary>
	/// 工厂方法：创建多字段的验证错误
	/// </summary>
	/// <param name="errors">验证错误列表</param>
	public static ValidationResultData Create(params ValidationError[] errors) => new(errors);

	/// <summary>
	/// 合并另一个验证结果
	/// 
	/// 同字段的错误会合并消息
	/// </summary>
	/// <param name="other">另一个验证结果</param>
	/// <returns>合并后的验证结果</returns>
	public ValidationResultData Merge(ValidationResultData other)
	{
		if (other is null || other.Errors.Count == 0)
		{
			return this;
		}

		if (Errors.Count == 0)
		{
			// When this result is empty, other is returned as it is, with no regrouping, so any
			// repeated fields in it stay repeated.
			return other;
		}

		// 合并同字段的错误
		var allErrors = Errors.Concat(other.Errors)
		                      .GroupBy(e => e.Field)
		                      .Select(g => ValidationError.Merge(g.ToArray()))
		                      .ToList();

		return new ValidationResultData(allErrors);
	}

	/// <summary>
	/// 合并多个验证结果
	/// </summary>
	/// <param name="results">验证结果列表</param>
	/// <returns>合并后的验证结果</returns>
	public static ValidationResultData Merge(params ValidationResultData[] results)
	{
		if (results is null || results.Length == 0)
		{
			return Empty();
		}

		// Null results and results with no errors are dropped before grouping.
		var validResults = results.Where(r => r is not null && r.HasErrors).ToList();
		if (validResults.Count == 0)
		{
			return Empty();
		}

		// 合并所有错误并去重
		var allErrors = validResults.SelectMany(r => r.Errors)
		                            .GroupBy(e => e.Field)
		                            .Select(g => ValidationError.Merge(g.ToArray()))
		                            .ToList();

		return new ValidationResultData(allErrors);
	}

	/// <summary>
	/// 追加错误
	/// 
	/// 为指定字段创建新的验证错误并追加到列表末尾
	/// </summary>
	/// <param name="field">字段名</param>
	/// <param name="messages">错误消息列表</param>
	/// <returns>新的验证结果</returns>
	public ValidationResultData AddError(string field, params string[] messages)
	{
		if (string.IsNullOrEmpty(field) || messages is null || messages.Length == 0)
		{
			return this;
		}

		var newError = new ValidationError(field, messages);
		// No merge happens here, so adding a field that already has an entry leaves two entries
		// for that field. GetFieldErrors then returns only the first entry's messages.
		var allErrors = Errors.ToList();
		allErrors.Add(newError);
		return new ValidationResultData(allErrors);
	}

	/// <summary>
	/// 追加验证错误
	/// </summary>
	/// <param name="error">验证错误</param>
	/// <returns>新的验证结果</returns>
	public ValidationResultData AddError(ValidationError? error)
	{
		if (error is null)
		{
			return this;
		}

		var allErrors = Errors.ToList();
		allErrors.Add(error);
		return new ValidationResultData(allErrors);
	}

	/// <summary>
	/// 获取指定字段的错误消息
	/// </summary>
	/// <param name="field">字段名</param>
	/// <returns>错误消息列表</returns>
	public string[] GetFieldErrors(string field)
	{
		if (string.IsNullOrEmpty(field))
		{
			return Array.Empty<string>();
		}

		// Only the first entry with a matching field is read. Matching is ordinal and
		// case-sensitive.
		var error = Errors.FirstOrDefault(e => e.Field == field);
		return error?.Messages ?? Array.Empty<string>();
	}

	/// <summary>
	/// 检查指定字段是否有错误
	/// </summary>
	/// <param name="field">字段名</param>
	/// <returns>是否有错误</returns>
	public bool HasFieldError(string field)
	{
		if (string.IsNullOrEmpty(field))
		{
			return false;
		}

		return Errors.Any(e => e.Field == field);
	}
}
