namespace SyleZo.Core.Dtos.Inputs;

/// <summary>
/// 基础分页过滤器
/// </summary>
public class BasePageFilter : BaseFilter
{
    /// <summary>
    /// 当前页码（从1开始）
    /// </summary>
    public int Page { get; set; } = 1;
    /// <summary>
    /// 每页显示条数
    /// </summary>
    public int PageSize { get; set; } = 20;
    /// <summary>
    /// 排序字段名
    /// </summary>
    public string? OrderBy { get; set; }
    /// <summary>
    /// 是否降序
    /// </summary>
    public bool IsDescending { get; set; }

    /// <summary>
    /// 时间范围：起始时间
    /// </summary>
    public DateTime? StartTime { get; set; }

    /// <summary>
    /// 时间范围：结束时间
    /// </summary>
    public DateTime? EndTime { get; set; }
}
