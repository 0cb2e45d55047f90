namespace SyleZo.Core.Security.Encryption;

/// <summary>
/// 加密字段处理器接口
/// </summary>
/// <remarks>
/// 提供实体对象中敏感属性的加密加解密功能
/// 支持通过 [Encrypted] 特性标记的字符串属性
/// </remarks>
public interface IEncryptedFieldHandler
{
    /// <summary>
    /// 加密实体对象中标记 [Encrypted] 的字符串属性
    /// </summary>
    /// <typeparam name="T">实体类型</typeparam>
    /// <param name="entity">实体对象</param>
    void EncryptEntity<T>(T entity) where T : class;

    /// <summary>
    /// 解密实体对象中标记 [Encrypted] 的字符串属性
    /// </summary>
    /// <typeparam name="T">实体类型</typeparam>
    /// <param name="entity">实体对象</param>
    void DecryptEntity<T>(T entity) where T : class;

    /// <summary>
    /// 批量加密实体集合
    /// </summary>
    /// <typeparam name="T">实体类型</typeparam>
    /// <param name="entities">实体集合</param>
    void EncryptEntities<T>(IEnumerable<T> entities) where T : class;

    /// <summary>
    /// 批量解密实体集合
    /// </summary>
    /// <typeparam name="T">实体类型</typeparam>
    /// <param name="entities">实体集合</param>
    void DecryptEntities<T>(IEnumerable<T> entities) where T : class;
}
