namespace SyleZo.Core.DependencyInjection.Validation;

/// <summary>
/// 循环依赖信息
/// </summary>
/// <param name="DependencyChain">依赖链（从起始服务到循环点）</param>
public sealed record CircularDependency(
    IReadOnlyList<Type> DependencyChain
)
{
    /// <summary>
    /// 依赖链描述
    /// </summary>
    public string Description => string.Join(" -> ", DependencyChain.Select(t => t.Name));
}
