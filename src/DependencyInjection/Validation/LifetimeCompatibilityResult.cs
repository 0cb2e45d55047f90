namespace SyleZo.Core.DependencyInjection.Validation;

/// <summary>
/// 生命周期兼容性验证结果
/// </summary>
/// <param name="IsValid">验证是否通过</param>
/// <param name="Errors">错误列表</param>
public sealed record LifetimeCompatibilityResult(
    bool IsValid,
    IReadOnlyList<LifetimeCompatibilityError> Errors
)
{
    /// <summary>
    /// 验证成功结果
    /// </summary>
    public static readonly LifetimeCompatibilityResult Success = new(true, Array.Empty<LifetimeCompatibilityError>());
}

/// <summary>
/// 生命周期兼容性错误
/// </summary>
/// <param name="ServiceType">服务类型</param>
/// <param name="DependencyType">依赖类型</param>
/// <param name="Message">错误消息</param>
public sealed record LifetimeCompatibilityError(
    Type ServiceType,
    Type DependencyType,
    string Message
);
