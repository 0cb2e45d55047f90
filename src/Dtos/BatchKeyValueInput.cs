using System.ComponentModel.DataAnnotations;

namespace SyleZo.Core.Dtos;

/// <summary>
/// 批量键值对输入
/// </summary>
public class BatchKeyValueInput
{
    /// <summary>
    /// 键值对列表
    /// </summary>
    [Required(ErrorMessage = "键值对列表不能为空")]
    [MinLength(1, ErrorMessage = "至少需要一项")]
    public List<KeyValueInput> Items { get; init; } = [];

    /// <summary>
    /// 创建批量操作
    /// </summary>
    public static BatchKeyValueInput Create(List<KeyValueInput> items) => new()
    {
        Items = items
    };

    /// <summary>
    /// 创建批量操作
    /// </summary>
    public static BatchKeyValueInput Create(params KeyValueInput[] items) => new()
    {
        Items = [.. items]
    };

    /// <summary>
    /// 从字典创建批量操作
    /// </summary>
    public static BatchKeyValueInput FromDictionary(Dictionary<string, string> dictionary) => new()
    {
        Items = dictionary.Select(kv => KeyValueInput.Create(kv.Key, kv.Value)).ToList()
    };
}

/// <summary>
/// 删除操作输入
/// </summary>
public class DeleteInput : IdInput
{
    // 继承自 IdInput
}

/// <summary>
/// 批量删除输入
/// </summary>
/// <typeparam name="T">ID类型（值类型）</typeparam>
public class BatchDeleteInput<T> where T : struct
{
    /// <summary>
    /// ID 列表
    /// </summary>
    [Required(ErrorMessage = "ID列表不能为空")]
    [MinLength(1, ErrorMessage = "至少需要选择一项")]
    public List<T> Ids { get; init; } = [];

    /// <summary>
    /// 创建批量删除
    /// </summary>
    public static BatchDeleteInput<T> Create(List<T> ids) => new()
    {
        Ids = ids
    };

    /// <summary>
    /// 创建批量删除
    /// </summary>
    public static BatchDeleteInput<T> Create(params T[] ids) => new()
    {
        Ids = [.. ids]
    };
}

/// <summary>
/// 批量删除输入（GUID 类型）
/// </summary>
public class BatchDeleteInput : BatchDeleteInput<Guid>
{
    // 继承自基类
}

/// <summary>
/// 启用/禁用操作输入
/// </summary>
public class EnableInput : IdInput
{
    /// <summary>
    /// 是否启用
    /// </summary>
    public bool IsEnabled { get; init; }

    /// <summary>
    /// 创建启用/禁用操作
    /// </summary>
    public static EnableInput Create(Guid id, bool isEnabled) => new()
    {
        Id = id,
        IsEnabled = isEnabled
    };
}
