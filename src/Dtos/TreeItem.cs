using System.ComponentModel.DataAnnotations;

namespace SyleZo.Core.Dtos;

/// <summary>
/// 树形结构项（Guid 类型）
/// </summary>
public class TreeItem : TreeItem<Guid>
{
    // 继承自基类
}

/// <summary>
/// 树形结构项（泛型版本）
/// </summary>
/// <typeparam name="T">ID类型（值类型）</typeparam>
public class TreeItem<T> where T : struct
{
    /// <summary>
    /// 节点 ID
    /// </summary>
    [Required(ErrorMessage = "ID不能为空")]
    public T Id { get; init; }

    /// <summary>
    /// 显示名称
    /// </summary>
    public string Name { get; init; } = string.Empty;

    /// <summary>
    /// 父级 ID
    /// </summary>
    public T? ParentId { get; init; }

    /// <summary>
    /// 创建树形结构项
    /// </summary>
    public static TreeItem<T> Create(T id, string name, T? parentId = null) => new()
    {
        Id = id,
        Name = name,
        ParentId = parentId
    };
}
