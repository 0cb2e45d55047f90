namespace SyleZo.Core.DependencyInjection.Attributes;

/// <summary>
/// 条件注册特性
/// </summary>
[AttributeUsage(AttributeTargets.Class, AllowMultiple = false, Inherited = false)]
public class ConditionalRegisterAttribute : Attribute
{
    /// <summary>
    /// 需要匹配的配置开关路径（如 "Redis:Enabled"）
    /// </summary>
    public string? ConfigSwitch { get; set; }

    /// <summary>
    /// 需要匹配的环境名称列表
    /// </summary>
    public string[] Environments { get; set; } = [];

    /// <summary>
    /// 当同时指定配置开关和环境时，是否要求两者同时满足（默认 true：AND）。
    /// false 表示 OR — 任一满足即注册。
    /// </summary>
    public bool RequireAllConditions { get; set; } = true;
}
