using System.Globalization;

namespace SyleZo.Core.Locking;

public static partial class LockKeys
{
    /// <summary>
    /// 将 ID 格式化为锁键片段（IFormattable 按不变区域性格式化，其余类型用 ToString()）
    /// </summary>
    /// <typeparam name="TId">ID 类型</typeparam>
    /// <param name="id">ID</param>
    /// <returns>ID 文本</returns>
    public static string FormatId<TId>(TId id)
    {
        ArgumentNullException.ThrowIfNull(id);
        return id is IFormattable formattable
            ? formattable.ToString(null, CultureInfo.InvariantCulture)
            : id.ToString() ?? string.Empty;
    }
}
