namespace SyleZo.Core.Auth;

/// <summary>
/// 登录失败锁定服务接口
/// </summary>
public interface ILoginLockoutService
{
    /// <summary>
    /// 记录失败尝试
    /// </summary>
    Task<int> RecordFailureAsync(string identifier, CancellationToken cancellationToken = default);

    /// <summary>
    /// 检查是否被锁定
    /// </summary>
    Task<(bool IsLocked, TimeSpan? Remaining)> IsLockedAsync(string identifier, CancellationToken cancellationToken = default);

    /// <summary>
    /// 获取失败次数
    /// </summary>
    Task<int> GetFailureCountAsync(string identifier, CancellationToken cancellationToken = default);

    /// <summary>
    /// 重置失败次数（登录成功后调用）
    /// </summary>
    Task ResetAsync(string identifier, CancellationToken cancellationToken = default);

    /// <summary>
    /// 手动解锁
    /// </summary>
    Task UnlockAsync(string identifier, CancellationToken cancellationToken = default);
}
