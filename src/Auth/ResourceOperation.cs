namespace SyleZo.Core.Auth;

/// <summary>
/// 资源操作类型
/// </summary>
public enum ResourceOperation
{
    /// <summary>
    /// 读取/查看
    /// </summary>
    Read,

    /// <summary>
    /// 创建
    /// </summary>
    Create,

    /// <summary>
    /// 更新
    /// </summary>
    Update,

    /// <summary>
    /// 删除
    /// </summary>
    Delete,

    /// <summary>
    /// 导出
    /// </summary>
    Export,

    /// <summary>
    /// 导入
    /// </summary>
    Import
}
