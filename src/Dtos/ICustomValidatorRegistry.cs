namespace SyleZo.Core.Dtos;

/// <summary>
/// 自定义验证器注册表接口
/// </summary>
public interface ICustomValidatorRegistry
{
    /// <summary>
    /// 注册验证器（泛型方式）
    /// </summary>
    void Register<T>(ICustomValidator<T> validator) where T : class;

    /// <summary>
    /// 注册验证器（泛型方式，AOT 兼容）
    /// </summary>
    void Register<T, TValidator>() where T : class where TValidator : class, ICustomValidator<T>;

    /// <summary>
    /// 移除验证器
    /// </summary>
    bool Remove<T>(string validatorName) where T : class;

    /// <summary>
    /// 获取指定类型的验证器列表
    /// </summary>
    IReadOnlyList<ICustomValidator<T>> GetValidators<T>() where T : class;

    /// <summary>
    /// 执行验证
    /// </summary>
    Task<CustomValidationResultCollection> ValidateAsync<T>(T instance, ValidationContext? context = null)
        where T : class;

    /// <summary>
    /// 清空指定类型的验证器
    /// </summary>
    void Clear<T>() where T : class;

    /// <summary>
    /// 清空所有验证器
    /// </summary>
    void ClearAll();
}
