using Mapster;

namespace SyleZo.Core.Dtos;

/// <summary>
/// 列表输出（非分页）
/// </summary>
/// <typeparam name="T">数据类型</typeparam>
public class ListOutput<T>
{
    /// <summary>
    /// 数据列表
    /// </summary>
    public List<T> Items { get; init; } = [];

    /// <summary>
    /// 记录总数
    /// </summary>
    public int Count => Items.Count;

    /// <summary>
    /// 是否有数据
    /// </summary>
    public bool HasData => Items.Count > 0;

    /// <summary>
    /// 创建列表输出
    /// </summary>
    /// <param name="items">数据列表</param>
    public static ListOutput<T> Create(List<T> items) => new()
    {
        Items = items ?? []
    };

    /// <summary>
    /// 创建空的列表输出
    /// </summary>
    public static ListOutput<T> Empty() => new() { Items = [] };

    /// <summary>
    /// 映射到另一种类型
    /// </summary>
    /// <typeparam name="TResult">目标类型</typeparam>
    /// <param name="selector">转换函数</param>
    public ListOutput<TResult> Map<TResult>(Func<T, TResult> selector)
    {
        // The selector is checked up front, so a null selector fails even when Items is empty.
        ArgumentNullException.ThrowIfNull(selector);

        // The items are converted eagerly into a new list. Count and HasData follow the new list.
        return new ListOutput<TResult>
        {
            Items = Items.Select(selector).ToList()
        };
    }
}
