using System.ComponentModel.DataAnnotations;

namespace SyleZo.Core.Dtos;

/// <summary>
/// 分页查询基础参数
/// <para>提供基本的分页和排序功能</para>
/// </summary>
public class PagedInput
{
    private int _pageIndex = 1;
    private int _pageSize = 20;
    private string _orderBy;
    private bool _isDescending = true;

    /// <summary>
    /// 页码（从 1 开始）
    /// </summary>
    /// <example>1</example>
    [Range(1, int.MaxValue, ErrorMessage = "页码必须大于 0")]
    public int PageIndex
    {
        get => _pageIndex;
        // Values below 1 are raised to 1 silently, so the Range attribute never fails once the
        // initializer has run.
        init => _pageIndex = Math.Max(1, value);
    }

    /// <summary>
    /// 每页数量
    /// </summary>
    /// <example>20</example>
    [Range(1, 1000, ErrorMessage = "每页数量必须在 1-1000 之间")]
    public int PageSize
    {
        get => _pageSize;
        // Clamped to 1..1000; a request for 5000 yields 1000 rows per page without any validation
        // error.
        init => _pageSize = Math.Clamp(value, 1, 1000);
    }

    /// <summary>
    /// 排序字段
    /// <para>支持的格式：</para>
    /// <para>- <c>CreatedTime</c> - 按指定字段排序</para>
    /// <para>- 空或 <c>null</c> - 使用默认排序（通常按 Id）</para>
    /// </summary>
    /// <example>CreatedTime</example>
    public string OrderBy
    {
        get => _orderBy;
        init => _orderBy = value;
    }

    /// <summary>
    /// 是否降序排列
    /// <para><c>true</c> - 降序（最新的在前）</para>
    /// <para><c>false</c> - 升序（最早的在前）</para>
    /// </summary>
    /// <example>true</example>
    public bool IsDescending
    {
        get => _isDescending;
        init => _isDescending = value;
    }

    /// <summary>
    /// 跳过的记录数（用于数据库分页）
    /// <para>计算公式：(PageIndex - 1) * PageSize</para>
    /// </summary>
    public int Skip => (PageIndex - 1) * PageSize;
}
