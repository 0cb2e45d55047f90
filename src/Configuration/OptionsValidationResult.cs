using SyleZo.Core.Exceptions;

namespace SyleZo.Core.Configuration;

/// <summary>
/// 配置验证结果。
/// </summary>
public class OptionsValidationResult
{
    /// <summary>
    /// 表示成功的验证结果。
    /// </summary>
    public static OptionsValidationResult Success { get; } = new() {Succeeded = true};

    /// <summary>
    /// 验证是否成功。
    /// </summary>
    public bool Succeeded { get; protected set; }

    /// <summary>
    /// 验证是否失败（<see cref="Succeeded"/> 为 <see langword="false"/>）。
    /// </summary>
    public bool Failed => !Succeeded;

    /// <summary>
    /// 验证失败时的消息。
    /// </summary>
    public string? FailureMessage { get; protected set; }

    /// <summary>
    /// 创建一个表示验证失败的结果。
    /// </summary>
    /// <param name="failureMessage">失败原因。</param>
    /// <returns>一个包含失败信息的结果实例。</returns>
    public static OptionsValidationResult Fail(string failureMessage)
    {
        // A blank message is rejected, so a failed result made here always carries a non-blank
        // FailureMessage.
        Ensure.NotNullOrWhiteSpace(failureMessage, nameof(failureMessage));
        // Succeeded is left at its default of false, and that is what marks this result as failed.
        return new OptionsValidationResult { FailureMessage = failureMessage };
    }
}
