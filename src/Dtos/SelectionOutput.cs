namespace SyleZo.Core.Dtos;

/// <summary>
/// 选择项输出（用于级联选择器、树选择器等）
/// </summary>
/// <typeparam name="T">值类型</typeparam>
public class SelectionOutput<T>
{
    /// <summary>
    /// 值
    /// </summary>
    public T Value { get; init; } = default!;

    /// <summary>
    /// 显示标签
    /// </summary>
    public string Label { get; init; } = string.Empty;

    /// <summary>
    /// 子选项（树形结构）
    /// </summary>
    public List<SelectionOutput<T>> Children { get; init; } = [];

    /// <summary>
    /// 是否禁用
    /// </summary>
    public bool Disabled { get; init; }

    /// <summary>
    /// 是否为叶节点（无子项）
    /// </summary>
    public bool IsLeaf => Children.Count == 0;

    /// <summary>
    /// 是否有子项
    /// </summary>
    public bool HasChildren => Children.Count > 0;

    /// <summary>
    /// 创建选择项
    /// </summary>
    /// <param name="value">值</param>
    /// <param name="label">标签</param>
    /// <param name="disabled">是否禁用</param>
    /// <param name="children">子选项</param>
    public static SelectionOutput<T> Create(T value, string label, bool disabled = false, List<SelectionOutput<T>>? children = null)
    {
        // A null children argument becomes an empty list, which makes the item a leaf.
        return new SelectionOutput<T>
        {
            Value = value,
            Label = label,
            Disabled = disabled,
            Children = children ?? []
        };
    }

    /// <summary>
    /// 从实体列表创建选择项列表
    /// </summary>
    /// <typeparam name="TEntity">实体类型</typeparam>
    /// <param name="entities">实体列表</param>
    /// <param name="valueSelector">值选择器</param>
    /// <param name="labelSelector">标签选择器</param>
    public static List<SelectionOutput<T>> FromEntities<TEntity>(
        IEnumerable<TEntity> entities,
        Func<TEntity, T> valueSelector,
        Func<TEntity, string> labelSelector)
    {
        if (entities == null)
            return [];

        // Items built here get no children and Disabled false, so every entry is a leaf. A null
        // source returns an empty list.
        return [.. entities.Select(e => new SelectionOutput<T>
        {
            Value = valueSelector(e),
            Label = labelSelector(e)
        })];
    }
}
