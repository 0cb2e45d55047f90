namespace SyleZo.Core.Security.DataMasking;

/// <summary>
/// 脱敏类型枚举
/// </summary>
public enum MaskType
{
    /// <summary>
    /// 完全脱敏（显示所有***）
    /// </summary>
    Full = 0,

    /// <summary>
    /// 手机号脱敏（保留前 3 位和后 4 位）
    /// </summary>
    Phone = 1,

    /// <summary>
    /// 身份证脱敏（保留前 6 位和后 4 位）
    /// </summary>
    IdCard = 2,

    /// <summary>
    /// 邮箱脱敏（保留用户名开头和域名）
    /// </summary>
    Email = 3,

    /// <summary>
    /// 银行卡脱敏（保留前 4 位和后 4 位）
    /// </summary>
    BankCard = 4,

    /// <summary>
    /// 姓名脱敏（保留姓氏）
    /// </summary>
    Name = 5,

    /// <summary>
    /// 地址脱敏（保留省市，脱敏区县以下）
    /// </summary>
    Address = 6,

    /// <summary>
    /// 密码脱敏（全部***）
    /// </summary>
    Password = 7,

    /// <summary>
    /// 自定义脱敏（保留前后指定数量字符）
    /// </summary>
    Custom = 8
}

/// <summary>
/// 数据脱敏服务接口
/// </summary>
/// <remarks>
/// 提供静态数据脱敏功能，用于日志、导出等场景
/// </remarks>
public interface IDataMasker
{
    /// <summary>
    /// 按指定类型脱敏
    /// </summary>
    /// <param name="value">原始值</param>
    /// <param name="maskType">脱敏类型</param>
    /// <returns>脱敏后的值</returns>
    String Mask(String? value, MaskType maskType);

    /// <summary>
    /// 脱敏对象（返回新对象，不修改原对象）
    /// </summary>
    /// <typeparam name="T">对象类型</typeparam>
    /// <param name="obj">原始对象</param>
    /// <returns>脱敏后的新对象</returns>
    /// <remarks>
    /// 仅处理字符串类型的敏感属性。非字符串类型的敏感属性（如 int、bool）不会被脱敏，
    /// 对象将被原样返回。请确保敏感属性都是 string 类型，或预先转换为字符串。
    /// </remarks>
    T MaskObject<T>(T obj) where T : class;

    /// <summary>
    /// 脱敏 JSON 字符串
    /// </summary>
    /// <param name="json">原始 JSON</param>
    /// <param name="sensitiveFields">敏感字段列表（为空时使用默认列表）</param>
    /// <returns>脱敏后的 JSON</returns>
    String MaskJson(String json, IEnumerable<String>? sensitiveFields = null);

    /// <summary>
    /// 脱敏字典
    /// </summary>
    /// <param name="dict">原始字典</param>
    /// <returns>脱敏后的字典（新对象）</returns>
    Dictionary<String, Object> MaskDictionary(Dictionary<String, Object?> dict);

    /// <summary>
    /// 检查字段名是否为敏感字段
    /// </summary>
    /// <param name="fieldName">字段名</param>
    /// <returns>是否敏感</returns>
    Boolean IsSensitiveField(String fieldName);
}
