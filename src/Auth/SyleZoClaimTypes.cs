namespace SyleZo.Core.Auth;

/// <summary>
/// SyleZo 声明类型常量
/// </summary>
public static class SyleZoClaimTypes
{
    /// <summary>
    /// 用户ID
    /// </summary>
    public const string UserId = "sub";

    /// <summary>
    /// 用户名
    /// </summary>
    public const string UserName = "preferred_username";

    /// <summary>
    /// 显示名称
    /// </summary>
    public const string DisplayName = "name";

    /// <summary>
    /// 租户ID
    /// </summary>
    public const string TenantId = "etur:tenant_id";

    /// <summary>
    /// 组织ID
    /// </summary>
    public const string OrgId = "etur:org_id";

    /// <summary>
    /// 部门ID
    /// </summary>
    public const string DeptId = "etur:dept_id";

    /// <summary>
    /// 角色
    /// </summary>
    public const string Role = "etur:role";

    /// <summary>
    /// 权限
    /// </summary>
    public const string Permission = "etur:permission";

    /// <summary>
    /// 数据权限范围
    /// </summary>
    public const string DataScope = "etur:data_scope";

    /// <summary>
    /// 客户端ID
    /// </summary>
    public const string ClientId = "etur:client_id";

    /// <summary>
    /// 是否超级管理员
    /// </summary>
    public const string IsSuperAdmin = "etur:is_super_admin";

    /// <summary>
    /// 登录类型
    /// </summary>
    public const string LoginType = "etur:login_type";

    /// <summary>
    /// 会话ID
    /// </summary>
    public const string SessionId = "etur:session_id";
}
