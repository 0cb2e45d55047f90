namespace SyleZo.Core.DependencyInjection;

/// <summary>
/// 可验证的选项接口
/// </summary>
public interface IValidatableOptions
{
    /// <summary>
    /// 验证配置选项有效性
    /// </summary>
    /// <returns>验证结果</returns>
    ValidationResult Validate();
}
