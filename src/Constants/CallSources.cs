namespace SyleZo.Core.Constants;

/// <summary>
/// 调用来源常量
/// 用于标识请求的来源类型
/// </summary>
public static class CallSources
{
    /// <summary>
    /// Web端
    /// 表示来自浏览器的请求
    /// </summary>
    public const string Web = "web";

    /// <summary>
    /// 移动端
    /// 表示来自iOS/Android应用的请求
    /// </summary>
    public const string Mobile = "mobile";

    /// <summary>
    /// 管理后台
    /// 表示来自管理系统的请求
    /// </summary>
    public const string Admin = "admin";

    /// <summary>
    /// 定时任务
    /// 表示来自Cron定时任务的请求
    /// </summary>
    public const string Cron = "cron";

    /// <summary>
    /// 服务调用
    /// 表示来自其他微服务的请求
    /// </summary>
    public const string Service = "service";

    /// <summary>
    /// 内部调用
    /// 表示来自系统内部的请求
    /// </summary>
    public const string Internal = "internal";

    /// <summary>
    /// 判断是否为用户操作
    /// </summary>
    public static bool IsUserAction(string source) =>
        source is Web or Mobile or Admin;

    /// <summary>
    /// 判断是否为服务调用
    /// </summary>
    public static bool IsServiceCall(string source) =>
        source is Service or Cron;
}
