/*
 * Reports dependency-injection scan, registration and validation work in two ways at once: as
 * Activity spans from a shared ActivitySource and as named events on a shared DiagnosticListener.
 * Each Start method opens an activity, which is null when nothing listens to the source, tags it
 * and writes a start event. The matching End method tags and disposes the activity it is handed
 * back and writes an end event, so callers must pass along the activity they received. Decorator
 * and conditional-skip records are events only and create no span.
 */
using System.Diagnostics;

namespace SyleZo.Core.DependencyInjection.Diagnostics;

/// <summary>
/// 依赖注入诊断和监控
/// 
/// 使用 ActivitySource 实现跟踪
/// 支持 OpenTelemetry 集成
/// 
/// 通过 DiagnosticListener 发布多种事件类型
/// </summary>
public static class DependencyInjectionDiagnostics
{
    /// <summary>
    /// DI 事件名称常量（用于订阅）
    /// </summary>
    public static class EventNames
    {
        /// <summary>
        /// Subscribers match on these exact strings through IsEnabled, so changing a value silently
        /// stops delivery to existing observers.
        /// </summary>
        public const string ScanStart = "Scan.Start";
        public const string ScanEnd = "Scan.End";
        public const string RegistrationStart = "Registration.Start";
        public const string RegistrationEnd = "Registration.End";
        public const string ValidationStart = "Validation.Start";
        public const string ValidationEnd = "Validation.End";
        public const string DecoratorRegistration = "Decorator.Registration";
        public const string ConditionalSkip = "Conditional.Skip";
    }

    /// <summary>
    /// DiagnosticListener 名称（与 DiagnosticSource 名称一致）
    /// </summary>
    public const string DiagnosticSourceName = ActivitySourceName;

    /// <summary>
    /// 进程级共享的 DiagnosticListener，订阅方通过
    /// DependencyInjectionDiagnostics.Listener.Subscribe(...) 或
    /// DiagnosticListener.AllListeners.Subscribe(...) 发现它。
    /// </summary>
    public static DiagnosticListener Listener { get; } =
        new DiagnosticListener(ActivitySourceName);

    /// <summary>
    /// 活动源，用于追踪服务注册过程
    /// 可以与 OpenTelemetry 集成来追踪性能
    /// </summary>
    public static ActivitySource ActivitySource { get; } =
        new("SyleZo.DependencyInjection", "1.0.0");

    /// <summary>
    /// As a const, this is available to the Listener initializer above regardless of declaration
    /// order; the ActivitySource literal repeats the same text, so both must change together.
    /// </summary>
    public const string ActivitySourceName = "SyleZo.DependencyInjection";

    /// <summary>
    /// 开始注册过程的活动
    /// </summary>
    public static Activity? StartScanActivity(string[] assemblies, string environment)
    {
        // StartActivity returns null when no ActivityListener samples this source, and then tags
        // are skipped while the event is still written.
        var activity = ActivitySource.StartActivity("Scan", ActivityKind.Internal);
        if (activity != null)
        {
            // Assembly names are joined with commas into one tag value, for example "A,B".
            activity.SetTag("assemblies", string.Join(",", assemblies));
            // The tag falls back to "Unknown" for a null environment, but the event payload
            // carries the raw null.
            activity.SetTag("environment", environment ?? "Unknown");
        }
        // Payloads are anonymous objects that subscribers read by property name, so renaming a
        // parameter renames the field they see.
        WriteEvent(EventNames.ScanStart, new { assemblies, environment });
        return activity;
    }

    /// <summary>
    /// 标记扫描活动完成
    /// </summary>
    public static void EndScanActivity(Activity? activity, int normalCount, int genericCount, int decoratorCount)
    {
        if (activity != null)
        {
            activity.SetTag("normal_count", normalCount);
            activity.SetTag("generic_count", genericCount);
            activity.SetTag("decorator_count", decoratorCount);
            // The total is the sum of the three counts, for example 10 + 2 + 3 gives total_count
            // 15.
            activity.SetTag("total_count", normalCount + genericCount + decoratorCount);
            // Disposing stops the activity and ends its duration, so tags must be set before this
            // call to be recorded.
            activity.Dispose();
        }
        WriteEvent(EventNames.ScanEnd, new { normalCount, genericCount, decoratorCount });
    }

    /// <summary>
    /// 开始注册单个服务的活动
    /// </summary>
    public static Activity? StartRegistrationActivity(string serviceType, string implementationType, string lifetime)
    {
        var activity = ActivitySource.StartActivity("Register", ActivityKind.Internal);
        if (activity != null)
        {
            activity.SetTag("service_type", serviceType);
            activity.SetTag("implementation_type", implementationType);
            activity.SetTag("lifetime", lifetime);
        }
        WriteEvent(EventNames.RegistrationStart, new { serviceType, implementationType, lifetime });
        return activity;
    }

    /// <summary>
    /// 标记注册成功或失败
    /// </summary>
    public static void EndRegistrationActivity(Activity? activity, bool success, string action)
    {
        if (activity != null)
        {
            activity.SetTag("success", success);
            activity.SetTag("action", action);
            activity.Dispose();
        }
        // The end event is written even when no activity was started, so event subscribers see
        // every start and end pair independently of tracing.
        WriteEvent(EventNames.RegistrationEnd, new { success, action });
    }

    /// <summary>
    /// 开始验证过程的活动
    /// </summary>
    public static Activity? StartValidationActivity(string validationType)
    {
        var activity = ActivitySource.StartActivity("Validate", ActivityKind.Internal);
        if (activity != null)
        {
            activity.SetTag("validation_type", validationType);
        }
        WriteEvent(EventNames.ValidationStart, new { validationType });
        return activity;
    }

    /// <summary>
    /// 标记验证成功或失败
    /// </summary>
    public static void EndValidationActivity(Activity? activity, bool isValid, int errorCount)
    {
        if (activity != null)
        {
            activity.SetTag("is_valid", isValid);
            activity.SetTag("error_count", errorCount);
            activity.Dispose();
        }
        WriteEvent(EventNames.ValidationEnd, new { isValid, errorCount });
    }

    /// <summary>
    /// 记录装饰器注册
    /// </summary>
    public static void RecordDecoratorRegistration(string serviceType, string decoratorType, int order)
    {
        // Decorator order is forwarded as given; this record has no activity and carries no
        // duration.
        WriteEvent(EventNames.DecoratorRegistration, new { serviceType, decoratorType, order });
    }

    /// <summary>
    /// 记录条件注册被跳过
    /// </summary>
    public static void RecordConditionalSkip(string type, string reason)
    {
        WriteEvent(EventNames.ConditionalSkip, new { type, reason });
    }

    /// <summary>
    /// 写入诊断事件
    /// </summary>
    private static void WriteEvent(string eventName, object payload)
    {
        // The payload object is already built by the caller before this check, so only the Write
        // itself is skipped when nobody subscribes.
        if (Listener.IsEnabled(eventName))
        {
            Listener.Write(eventName, payload);
        }
    }
}
