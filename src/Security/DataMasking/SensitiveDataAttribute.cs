using System;

namespace SyleZo.Core.Security.DataMasking;

/// <summary>
/// 敏感数据脱敏特性
/// </summary>
/// <remarks>
/// 标记在需要脱敏的属性或字段上
/// </remarks>
/// <param name="maskType">脱敏类型</param>
[AttributeUsage(AttributeTargets.Property | AttributeTargets.Field, AllowMultiple = false)]
public class SensitiveDataAttribute(MaskType maskType = MaskType.Full) : Attribute
{
    /// <summary>
    /// 脱敏类型
    /// </summary>
    public MaskType MaskType { get; } = maskType;

    /// <summary>
    /// 自定义脱敏时保留的前缀长度
    /// </summary>
    public int PrefixKeep { get; set; } = 2;

    /// <summary>
    /// 自定义脱敏时保留的后缀长度
    /// </summary>
    public int SuffixKeep { get; set; } = 2;
}
