/*
 * Holds a ClaimsPrincipal in AsyncLocal storage, so code further down the same async flow can read
 * it without it being passed along. SetPrincipal swaps the value in and returns a scope whose
 * disposal puts the earlier value back.
 */
using System.Security.Claims;

namespace SyleZo.Core.Auth;

/// <summary>
/// 环境用户上下文 - 通过环境容器访问当前用户
/// </summary>
public static class AmbientUserContext
{
    private static readonly AsyncLocal<ClaimsPrincipal?> _currentPrincipal = new();

    /// <summary>
    /// 获取当前用户
    /// </summary>
    public static ClaimsPrincipal? CurrentPrincipal => _currentPrincipal.Value;

    /// <summary>
    /// 设置当前用户
    /// </summary>
    public static IDisposable SetPrincipal(ClaimsPrincipal? principal)
    {
        var previous = _currentPrincipal.Value;
        _currentPrincipal.Value = principal;
        return new AmbientUserContextScope(() => _currentPrincipal.Value = previous);
    }

    private sealed class AmbientUserContextScope : IDisposable
    {
        private readonly Action _restore;
        private int _disposed;

        public AmbientUserContextScope(Action restore)
        {
            _restore = restore;
        }

        public void Dispose()
        {
            // Exchange makes the restore run only once, even if Dispose is called twice or from
            // two threads.
            if (Interlocked.Exchange(ref _disposed, 1) == 0)
            {
                _restore();
            }
        }
    }
}
