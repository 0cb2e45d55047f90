using System.ComponentModel.DataAnnotations;

namespace SyleZo.Core.Dtos;

/// <summary>
/// 游标分页输入参数
/// </summary>
public class CursorPagedInput
{
    /// <summary>
    /// 游标值（用于指向当前页的起始位置）
    /// 首次查询时为null
    /// </summary>
    public string? Cursor { get; init; }

    private int _pageSize = 20;

    /// <summary>
    /// 每页数量（游标分页通常用较小的值）
    /// </summary>
    [Range(1, 100, ErrorMessage = "每页数量必须在 1-100 之间")]
    public int PageSize
    {
        get => _pageSize;
        // Values out of range are clamped rather than rejected, so the [Range] attribute never
        // fails on a set value; 0 becomes 1 and 500 becomes 100.
        init => _pageSize = Math.Clamp(value, 1, 100);
    }

    /// <summary>
    /// 游标方向：true=向上翻（更新的记录），false=向下翻（更旧的记录）
    /// </summary>
    public bool IsPrevious { get; init; }

    /// <summary>
    /// 排序字段（游标通常基于某个唯一排序字段）
    /// </summary>
    public string? OrderBy { get; init; }

    /// <summary>
    /// Descending order is the default.
    /// </summary>
    public bool IsDescending { get; init; } = true;

    // 注意：游标分页不需要总数，因为无法随机跳页
}
