using SyleZo.Core.Configuration;
using System.ComponentModel.DataAnnotations;

namespace SyleZo.Core.Security.DataMasking;

/// <summary>
/// 数据脱敏配置选项
/// </summary>
public class DataMaskingOptions : IConfigurableOptions
{
    /// <summary>
    /// 配置节名称
    /// </summary>
    public const string SectionName = "DataMasking";

    /// <summary>
    /// 是否启用数据脱敏
    /// </summary>
    public bool Enabled { get; set; } = true;

    /// <summary>
    /// 脱敏字符（默认 *）
    /// </summary>
    public char MaskChar { get; set; } = '*';

    /// <summary>
    /// 需要脱敏的字段名（大小写不敏感）
    /// </summary>
    public HashSet<string> SensitiveFields { get; set; } =
    [
        "password",
        "pwd",
        "secret",
        "token",
        "apikey",
        "api_key",
        "authorization",
        "creditcard",
        "cardnumber",
        "cardno",
        "cvv",
        "ssn",
        "idcard",
        "idno"
    ];

    /// <summary>
    /// 需要脱敏的正则模式（支持自定义正则）
    /// </summary>
    public List<string> SensitivePatterns { get; set; } = [];

    /// <summary>
    /// 字段脱敏类型映射
    /// </summary>
    public Dictionary<string, MaskType> FieldMaskTypes { get; set; } = new()
    {
        { "phone", MaskType.Phone },
        { "mobile", MaskType.Phone },
        { "telephone", MaskType.Phone },
        { "idcard", MaskType.IdCard },
        { "idno", MaskType.IdCard },
        { "email", MaskType.Email },
        { "bankcard", MaskType.BankCard },
        { "cardnumber", MaskType.BankCard },
        { "cardno", MaskType.BankCard },
        { "creditcard", MaskType.BankCard }
    };
}
