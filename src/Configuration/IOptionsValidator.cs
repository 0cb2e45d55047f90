namespace SyleZo.Core.Configuration;

/// <summary>
/// 选项验证器接口
/// </summary>
/// <typeparam name="TOptions">选项类型</typeparam>
public interface IOptionsValidator<TOptions> where TOptions : class
{
    /// <summary>
    /// 验证选项
    /// </summary>
    OptionsValidationResult Validate(string? name, TOptions options);
}
