namespace SyleZo.Core.Dtos;

/// <summary>
/// 自定义验证器接口
/// </summary>
/// <typeparam name="T">验证目标类型</typeparam>
public interface ICustomValidator<T> where T : class
{
    /// <summary>
    /// 验证器名称
    /// </summary>
    string Name { get; }

    /// <summary>
    /// 排序（数字越小越先执行）
    /// </summary>
    int Order { get; }

    /// <summary>
    /// 执行验证
    /// </summary>
    /// <param name="instance">待验证实例</param>
    /// <param name="context">验证上下文</param>
    /// <returns>验证结果</returns>
    Task<CustomValidationResult> ValidateAsync(T instance, ValidationContext context);
}
