/*
 * Read-only request trace, user, tenant and client IP, each possibly null.
 */
namespace SyleZo.Core.Constants;

/// <summary>
/// 请求上下文信息接口（轻量级，仅含跨项目共享字段）
/// </summary>
public interface IRequestContextInfo
{
    string? TraceId { get; }
    string? UserId { get; }
    string? TenantId { get; }
    string? ClientIp { get; }
}
