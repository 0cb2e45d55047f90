using System.ComponentModel.DataAnnotations;

namespace SyleZo.Core.Dtos;

/// <summary>
/// 键值对输入
/// </summary>
public class KeyValueInput
{
    /// <summary>
    /// 键名
    /// </summary>
    [Required(ErrorMessage = "键名不能为空")]
    [MaxLength(100, ErrorMessage = "键名长度不能超过 100")]
    public string Key { get; init; } = string.Empty;

    /// <summary>
    /// 值
    /// </summary>
    [MaxLength(2000, ErrorMessage = "值长度不能超过 2000")]
    public string? Value { get; init; }

    /// <summary>
    /// 创建键值对
    /// </summary>
    public static KeyValueInput Create(string key, string? value = null) => new()
    {
        Key = key,
        Value = value
    };
}
