using System.ComponentModel.DataAnnotations;

namespace SyleZo.Core.Dtos;

/// <summary>
/// 带关键字的分页查询参数
/// <para>继承自 <see cref="PagedInput" />，增加关键字搜索功能</para>
/// </summary>
public class PagedKeywordInput : PagedInput
{
    /// <summary>
    /// 搜索关键字
    /// <para>关键字长度限制为 200 字符</para>
    /// </summary>
    /// <example>搜索词</example>
    [MaxLength(200, ErrorMessage = "关键字长度不能超过 200")]
    public string Keyword { get; init; }
}
