/*
 * Derives long IDs from the first eight bytes of a fresh random GUID and also hands out plain
 * GUIDs.
 */
namespace SyleZo.Core.IdGenerator;

/// <summary>
/// ID 生成器
/// </summary>
public static class IdGen
{
    public static long NextId()
    {
        var bytes = Guid.NewGuid().ToByteArray();
        return Math.Abs(BitConverter.ToInt64(bytes, 0));
    }

    public static Guid NewGuid() => Guid.NewGuid();
}
