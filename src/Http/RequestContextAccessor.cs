/*
 * Holds the current RequestContext in a static AsyncLocal. Every accessor instance therefore
 * shares one value per async flow, and a value set in a child flow does not reach its parent.
 */
using System.Threading;

namespace SyleZo.Core.Http;

/// <summary>
/// RequestContext 访问器
/// 使用 AsyncLocal 在作用域内持有请求上下文，支持异步/多线程场景
/// </summary>
public class RequestContextAccessor : IRequestContextAccessor
{
    private static readonly AsyncLocal<RequestContextHolder?> _requestContextCurrent = new();

    /// <summary>
    /// 获取当前请求上下文
    /// </summary>
    public RequestContext? Current
    {
        get => _requestContextCurrent.Value?.Context;
        set
        {
            if (value != null)
            {
                // A fresh holder is created on each set, so flows that captured an earlier holder
                // keep the context they had.
                _requestContextCurrent.Value = new RequestContextHolder { Context = value };
            }
            else
            {
                // Clearing blanks the context inside the shared holder first, so async flows that
                // already captured this holder also read null instead of a stale context.
                if (_requestContextCurrent.Value != null)
                {
                    _requestContextCurrent.Value.Context = null;
                }
                _requestContextCurrent.Value = null;
            }
        }
    }

    private class RequestContextHolder
    {
        public RequestContext? Context;
    }
}
