namespace SyleZo.Core.Constants;

/// <summary>
/// JWT Claim 类型常量
/// </summary>
public static class ClaimConstants
{
    /// <summary>用户 ID</summary>
    public const string UserId = "sub";

    /// <summary>用户名</summary>
    public const string UserName = "name";

    /// <summary>显示名</summary>
    public const string DisplayName = "displayName";

    /// <summary>邮箱</summary>
    public const string Email = "email";

    /// <summary>手机号</summary>
    public const string Phone = "phone";

    /// <summary>租户 ID</summary>
    public const string TenantId = "tenant_id";

    /// <summary>组织 ID</summary>
    public const string OrgId = "org_id";

    /// <summary>角色</summary>
    public const string Role = "role";

    /// <summary>权限</summary>
    public const string Permission = "permission";

    /// <summary>Token 类型（access_token / refresh_token）</summary>
    public const string TokenType = "token_type";

    /// <summary>登录模式（frame / direct）</summary>
    public const string LoginMode = "login_mode";
}
