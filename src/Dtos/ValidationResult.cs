namespace SyleZo.Core.Dtos;

/// <summary>
/// 自定义验证结果
/// </summary>
public class CustomValidationResult
{
    /// <summary>
    /// 验证是否成功
    /// </summary>
    public bool IsValid { get; private init; }

    /// <summary>
    /// 验证错误列表
    /// </summary>
    public IReadOnlyList<ValidationError> Errors { get; private init; } = [];

    /// <summary>
    /// 验证器名称（用于多验证器场景下的结果标识）
    /// </summary>
    public string? ValidatorName { get; private init; }

    /// <summary>
    /// 创建成功结果
    /// </summary>
    public static CustomValidationResult Success() => new()
    {
        IsValid = true
    };

    /// <summary>
    /// 创建失败结果
    /// </summary>
    /// <param name="errors">错误信息</param>
    /// <param name="validatorName">验证器名称</param>
    /// <returns>验证结果</returns>
    public static CustomValidationResult Fail(IEnumerable<string> errors, string? validatorName = null) => new()
    {
        IsValid = false,
        Errors = errors.Select(e => new ValidationError(e)).ToList().AsReadOnly(),
        ValidatorName = validatorName
    };

    /// <summary>
    /// 创建失败结果（带属性名）
    /// </summary>
    /// <param name="errors">错误信息</param>
    /// <param name="validatorName">验证器名称</param>
    /// <returns>验证结果</returns>
    public static CustomValidationResult Fail(IEnumerable<ValidationError> errors, string? validatorName = null) => new()
    {
        IsValid = false,
        Errors = errors.ToList().AsReadOnly(),
        ValidatorName = validatorName
    };

    /// <summary>
    /// 创建失败结果（单个错误）
    /// </summary>
    /// <param name="errorMessage">错误信息</param>
    /// <param name="propertyName">属性名称</param>
    /// <param name="validatorName">验证器名称</param>
    /// <returns>验证结果</returns>
    public static CustomValidationResult Fail(string errorMessage, string? propertyName = null, string? validatorName = null) => new()
    {
        IsValid = false,
        Errors = new List<ValidationError> { new(errorMessage, propertyName) }.AsReadOnly(),
        ValidatorName = validatorName
    };
}

/// <summary>
/// 验证错误
/// </summary>
public class ValidationError
{
    /// <summary>
    /// 错误消息
    /// </summary>
    public string Message { get; }

    /// <summary>
    /// 相关的属性名称
    /// </summary>
    public string? PropertyName { get; }

    /// <summary>
    /// 错误代码（可选，用于国际化或程序化处理）
    /// </summary>
    public string? ErrorCode { get; init; }

    /// <summary>
    /// 初始化验证错误
    /// </summary>
    /// <param name="message">错误消息</param>
    /// <param name="propertyName">属性名称</param>
    public ValidationError(string message, string? propertyName = null)
    {
        // Message is required. PropertyName may be null, and ErrorCode can only be set through an
        // initializer.
        Message = message ?? throw new ArgumentNullException(nameof(message));
        PropertyName = propertyName;
    }

    /// <summary>
    /// 转换为字符串
    /// </summary>
    public override string ToString()
    {
        // With a property name the text is "Name: message". A null or empty property name gives
        // the bare message.
        return string.IsNullOrEmpty(PropertyName)
            ? Message
            : $"{PropertyName}: {Message}";
    }
}
