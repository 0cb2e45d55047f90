namespace SyleZo.Core.Dtos;

/// <summary>
/// 分页输出
/// </summary>
/// <typeparam name="T">数据类型</typeparam>
public class PagedOutput<T>
{
    /// <summary>
    /// 数据列表
    /// </summary>
    public List<T> Items { get; init; } = [];

    /// <summary>
    /// 总记录数（用于计算总页数）
    /// </summary>
    public int TotalCount { get; init; }

    /// <summary>
    /// 当前页码（从 1 开始）
    /// </summary>
    public int PageIndex { get; init; }

    private int _pageSize;

    /// <summary>
    /// 每页大小（自动限制在 1-1000 范围内）
    /// </summary>
    public int PageSize
    {
        get => _pageSize;
        // The page size is forced into 1..1000, so TotalPages never divides by zero. For example,
        // TotalCount 45 with PageSize 20 gives 3 pages.
        init => _pageSize = Math.Clamp(value, 1, 1000);
    }

    /// <summary>
    /// 总页数（自动计算）
    /// </summary>
    public int TotalPages => PageSize > 0 ? (int)Math.Ceiling((double)TotalCount / PageSize) : 0;

    /// <summary>
    /// 是否有上一页
    /// </summary>
    public bool HasPreviousPage => PageIndex > 1;

    /// <summary>
    /// 是否有下一页
    /// </summary>
    public bool HasNextPage => PageIndex < TotalPages;

    /// <summary>
    /// 是否有数据
    /// </summary>
    public bool HasData => TotalCount > 0;

    /// <summary>
    /// 创建分页结果的工厂方法
    /// </summary>
    /// <param name="items">数据列表</param>
    /// <param name="totalCount">总记录数</param>
    /// <param name="pageIndex">当前页码（从 1 开始）</param>
    /// <param name="pageSize">每页大小</param>
    public static PagedOutput<T> Create(List<T> items, int totalCount, int pageIndex, int pageSize)
    {
        // PageIndex is stored unclamped. HasData comes from TotalCount, not Items, so an
        // out-of-range page with no items still reports HasData when TotalCount is above 0.
        return new PagedOutput<T>
        {
            Items = items ?? [],
            TotalCount = totalCount,
            PageIndex = pageIndex,
            PageSize = pageSize
        };
    }

    /// <summary>
    /// 创建空的分页结果
    /// </summary>
    /// <param name="pageIndex">当前页码（默认为 1）</param>
    /// <param name="pageSize">每页大小（默认为 20）</param>
    public static PagedOutput<T> Empty(int pageIndex = 1, int pageSize = 20)
    {
        // TotalCount 0 gives TotalPages 0, so HasNextPage is false for any PageIndex of 0 or more.
        return new PagedOutput<T>
        {
            Items = [],
            TotalCount = 0,
            PageIndex = pageIndex,
            PageSize = pageSize
        };
    }

    /// <summary>
    /// 映射数据（用于将实体转换为 DTO）
    /// </summary>
    /// <typeparam name="TResult">目标类型</typeparam>
    /// <param name="selector">转换函数</param>
    public PagedOutput<TResult> Map<TResult>(Func<T, TResult> selector)
    {
        ArgumentNullException.ThrowIfNull(selector);

        return new PagedOutput<TResult>
        {
            Items = Items.Select(selector).ToList(),
            TotalCount = TotalCount,
            PageIndex = PageIndex,
            PageSize = PageSize
        };
    }
}
