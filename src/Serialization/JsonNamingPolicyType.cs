namespace SyleZo.Core.Serialization;

/// <summary>
/// JSON 命名策略类型
/// </summary>
public enum JsonNamingPolicyType
{
    /// <summary>
    /// 保持原样
    /// </summary>
    None = 0,

    /// <summary>
    /// 驼峰命名（userName）
    /// </summary>
    CamelCase = 1,
}
