namespace SyleZo.Core.Dtos;

/// <summary>
/// 游标分页输出
/// <para>适用于大数据量、时间线等场景</para>
/// </summary>
/// <typeparam name="T">数据类型</typeparam>
public class CursorPagedOutput<T>
{
    /// <summary>
    /// 数据列表
    /// </summary>
    public List<T> Items { get; init; } = [];

    /// <summary>
    /// 下一页游标
    /// </summary>
    public string? NextCursor { get; init; }

    /// <summary>
    /// 上一页游标
    /// </summary>
    public string? PrevCursor { get; init; }

    /// <summary>
    /// 是否有更多数据
    /// </summary>
    public bool HasMore { get; init; }

    /// <summary>
    /// 是否有数据
    /// </summary>
    public bool HasData => Items.Count > 0;

    private int _pageSize;

    /// <summary>
    /// 每页大小
    /// </summary>
    public int PageSize
    {
        get => _pageSize;
        // Every page size that is set is forced into 1..100: 0 becomes 1 and 500 becomes 100.
        init => _pageSize = Math.Clamp(value, 1, 100);
    }

    /// <summary>
    /// 创建游标分页结果
    /// </summary>
    /// <param name="items">数据列表</param>
    /// <param name="nextCursor">下一页游标</param>
    /// <param name="prevCursor">上一页游标</param>
    /// <param name="hasMore">是否有更多</param>
    /// <param name="pageSize">每页大小</param>
    public static CursorPagedOutput<T> Create(
        List<T> items,
        string? nextCursor,
        string? prevCursor,
        bool hasMore,
        int pageSize)
    {
        // A null items list becomes empty. HasMore and both cursors are taken as given and are not
        // derived from the items.
        return new CursorPagedOutput<T>
        {
            Items = items ?? [],
            NextCursor = nextCursor,
            PrevCursor = prevCursor,
            HasMore = hasMore,
            PageSize = pageSize
        };
    }

    /// <summary>
    /// 创建空的游标分页结果
    /// </summary>
    /// <param name="pageSize">每页大小</param>
    public static CursorPagedOutput<T> Empty(int pageSize = 20)
    {
        return new CursorPagedOutput<T>
        {
            Items = [],
            NextCursor = null,
            PrevCursor = null,
            HasMore = false,
            PageSize = pageSize
        };
    }

    /// <summary>
    /// 映射到另一种类型
    /// </summary>
    /// <typeparam name="TResult">目标类型</typeparam>
    /// <param name="selector">转换函数</param>
    public CursorPagedOutput<TResult> Map<TResult>(Func<T, TResult> selector)
    {
        ArgumentNullException.ThrowIfNull(selector);

        // The result keeps the cursors, HasMore and the already clamped PageSize. Only the items
        // are converted, each selector call running eagerly in order.
        return new CursorPagedOutput<TResult>
        {
            Items = Items.Select(selector).ToList(),
            NextCursor = NextCursor,
            PrevCursor = PrevCursor,
            HasMore = HasMore,
            PageSize = PageSize
        };
    }
}
