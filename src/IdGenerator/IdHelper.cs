namespace SyleZo.Core.IdGenerator;

/// <summary>
/// ID 生成辅助类
/// <para>
/// 使用框架统一的 ID 生成工具。
/// </para>
/// </summary>
public static class IdHelper
{
    /// <summary>
    /// 生成短 ID（字符串）
    /// <para>
    /// 生成指定长度的十六进制字符串（最多 32 位，不含连字符）。
    /// </para>
    /// </summary>
    /// <param name="length">ID 字符串长度(默认 16)</param>
    /// <returns>短 ID 字符串</returns>
    public static string NewShortId(int length = 16)
    {
        // Length is capped at 32, the digits in an "N" GUID; a negative length makes the range
        // throw. Example: 16 gives the first 16 hex digits.
        return Guid.NewGuid().ToString("N")[..Math.Min(length, 32)];
    }

    /// <summary>
    /// 生成 GUID
    /// <para>
    /// 生成标准 GUID（128 位）。
    /// </para>
    /// </summary>
    /// <returns>新的 GUID</returns>
    public static Guid NewGuid() => Guid.NewGuid();
}
