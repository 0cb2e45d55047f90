namespace SyleZo.Core.Auth;

/// <summary>
/// 权限验证逻辑
/// </summary>
public enum PermissionLogic
{
    /// <summary>
    /// 任意一个权限满足即可
    /// </summary>
    Any,

    /// <summary>
    /// 所有权限都必须满足
    /// </summary>
    All
}
