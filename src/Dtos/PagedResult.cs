namespace SyleZo.Core.Dtos;

/// <summary>
/// 分页结果（强类型版本）
/// </summary>
/// <typeparam name="T">记录类型</typeparam>
public class PagedResult<T>
{
    /// <summary>
    /// 数据列表
    /// </summary>
    public IReadOnlyList<T> Items { get; }

    /// <summary>
    /// 总记录数
    /// </summary>
    public int Total { get; }

    /// <summary>
    /// 当前页码（从 1 开始）
    /// </summary>
    public int Page { get; }

    /// <summary>
    /// 每页大小
    /// </summary>
    public int PageSize { get; }

    /// <summary>
    /// 总页数
    /// </summary>
    public int TotalPages => (int)Math.Ceiling((double)Total / PageSize);

    /// <summary>
    /// 是否有下一页
    /// </summary>
    public bool HasNext => Page < TotalPages;

    /// <summary>
    /// 是否有上一页
    /// </summary>
    public bool HasPrev => Page > 1;

    /// <summary>
    /// 初始化分页结果
    /// </summary>
    /// <param name="items">数据列表</param>
    /// <param name="total">总记录数</param>
    /// <param name="page">当前页</param>
    /// <param name="pageSize">每页大小</param>
    public PagedResult(IEnumerable<T> items, int total, int page, int pageSize)
    {
        // The items are copied into a new read-only list, so later changes to the source do not
        // show up here.
        Items = items.ToList().AsReadOnly();
        Total = total;
        Page = page;
        // Total, Page and PageSize are stored as given. TotalPages rounds up, so 45 records at 20
        // per page give 3 pages.
        PageSize = pageSize;
    }

    /// <summary>
    /// 创建空的分页结果
    /// </summary>
    public static PagedResult<T> Empty(int page = 1, int pageSize = 20) =>
        new([], 0, page, pageSize);

    /// <summary>
    /// 映射为另一种类型
    /// </summary>
    /// <typeparam name="TDto">目标类型</typeparam>
    /// <param name="selector">选择器</param>
    public PagedResult<TDto> Select<TDto>(Func<T, TDto> selector) =>
        new(Items.Select(selector), Total, Page, PageSize);
}
