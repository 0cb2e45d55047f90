using System.ComponentModel.DataAnnotations;

namespace SyleZo.Core.Dtos;

/// <summary>
/// 状态更新输入
/// </summary>
public class StatusInput : IdInput
{
    /// <summary>
    /// 目标状态值
    /// </summary>
    [Range(0, int.MaxValue, ErrorMessage = "状态值必须为非负整数")]
    public int Status { get; init; }

    /// <summary>
    /// 创建状态更新输入
    /// </summary>
    public static StatusInput Create(Guid id, int status) => new()
    {
        Id = id,
        Status = status
    };
}
