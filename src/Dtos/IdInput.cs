using System.ComponentModel.DataAnnotations;

namespace SyleZo.Core.Dtos;

/// <summary>
/// 单个ID输入（泛型版本）
/// </summary>
/// <typeparam name="T">ID类型（值类型）</typeparam>
public class IdInput<T> where T : struct
{
    /// <summary>
    /// 单号 ID
    /// </summary>
    [Required(ErrorMessage = "ID不能为空")]
    public T Id { get; init; }

    /// <summary>
    /// 创建 ID 输入
    /// </summary>
    public static IdInput<T> Create(T id) => new() { Id = id };
}

/// <summary>
/// 单个 ID 输入（GUID 类型）
/// </summary>
public class IdInput : IdInput<Guid>
{
    // 继承自基类
}
