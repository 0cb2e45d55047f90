using System.ComponentModel.DataAnnotations;

namespace SyleZo.Core.Dtos;

/// <summary>
/// 单个排序输入（Guid 类型）
/// </summary>
public class SortInput : SortItem
{
    // 继承自 SortItem
}

/// <summary>
/// 批量排序输入
/// </summary>
public class BatchSortInput
{
    /// <summary>
    /// 排序项列表
    /// </summary>
    [Required(ErrorMessage = "排序项列表不能为空")]
    [MinLength(1, ErrorMessage = "至少需要一项")]
    public List<SortItem> Items { get; init; } = [];

    /// <summary>
    /// 创建批量排序
    /// </summary>
    public static BatchSortInput Create(List<SortItem> items) => new()
    {
        Items = items
    };

    /// <summary>
    /// 创建批量排序
    /// </summary>
    public static BatchSortInput Create(params SortItem[] items) => new()
    {
        Items = [.. items]
    };
}

/// <summary>
/// 批量排序输入（泛型版本）
/// </summary>
/// <typeparam name="T">ID类型（值类型）</typeparam>
public class BatchSortInput<T> where T : struct
{
    /// <summary>
    /// 排序项列表
    /// </summary>
    [Required(ErrorMessage = "排序项列表不能为空")]
    [MinLength(1, ErrorMessage = "至少需要一项")]
    public List<SortItem<T>> Items { get; init; } = [];

    /// <summary>
    /// 创建批量排序
    /// </summary>
    public static BatchSortInput<T> Create(List<SortItem<T>> items) => new()
    {
        Items = items
    };

    /// <summary>
    /// 创建批量排序
    /// </summary>
    public static BatchSortInput<T> Create(params SortItem<T>[] items) => new()
    {
        Items = [.. items]
    };
}

/// <summary>
/// 排序项（泛型版本）
/// </summary>
/// <typeparam name="T">ID类型（值类型）</typeparam>
public class SortItem<T> where T : struct
{
    /// <summary>
    /// 要排序的项 Id
    /// </summary>
    [Required(ErrorMessage = "ID不能为空")]
    public T Id { get; init; }

    /// <summary>
    /// 排序值
    /// </summary>
    [Range(0, int.MaxValue, ErrorMessage = "排序值必须为非负整数")]
    public int Sort { get; init; }

    /// <summary>
    /// 创建排序项
    /// </summary>
    public static SortItem<T> Create(T id, int sort) => new()
    {
        Id = id,
        Sort = sort
    };
}

/// <summary>
/// 排序项（Guid 类型）
/// </summary>
public class SortItem : SortItem<Guid>
{
    // 继承自基类
}
