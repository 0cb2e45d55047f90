/*
 * Registers the DataMasker service and provides the string masking routines it calls, one per
 * MaskType. Each public routine returns null or empty input unchanged. Most keep a few leading or
 * trailing characters and fill the rest with the mask character, and inputs that are too short are
 * masked completely.
 */
using SyleZo.Core.Configuration.Extensions;
using SyleZo.Core.Logging;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;

namespace SyleZo.Core.Security.DataMasking;

/// <summary>
/// 敏感数据脱敏扩展方法
/// </summary>
public static class DataMaskingExtensions
{
    /// <summary>
    /// 添加数据脱敏服务
    /// </summary>
    public static IServiceCollection AddDataMasking(
        this IServiceCollection services,
        Action<DataMaskingOptions>? configure = null)
    {
        // Options are registered first and the optional delegate is applied afterwards, so it runs
        // on top of whatever AddConfigurableOptions sets up.
        services.AddConfigurableOptions<DataMaskingOptions>();
        if (configure != null)
            services.Configure(configure);

        // TryAdd keeps any IDataMasker that was already registered.
        services.TryAddSingleton<IDataMasker, DataMasker>();

        Log.Debug("[Security] 数据脱敏服务已注册");
        return services;
    }

    #region Individual Masking Methods

    /// <summary>
    /// 脱敏字符串值
    /// </summary>
    /// <param name="value">原始值</param>
    /// <param name="maskType">脱敏类型</param>
    /// <param name="maskChar">脱敏字符</param>
    public static string Mask(this string value, MaskType maskType, char maskChar = '*')
    {
        if (string.IsNullOrEmpty(value))
            return value;

        // Password ignores both the input and maskChar and always returns six asterisks, which
        // hides the length. Custom here keeps two characters at each end.
        return maskType switch
        {
            MaskType.Full => MaskFull(value, maskChar),
            MaskType.Phone => value.MaskPhone(maskChar),
            MaskType.IdCard => value.MaskIdCard(maskChar),
            MaskType.Email => value.MaskEmail(maskChar),
            MaskType.BankCard => value.MaskBankCard(maskChar),
            MaskType.Name => value.MaskName(maskChar),
            MaskType.Address => value.MaskAddress(maskChar),
            MaskType.Password => "******",
            MaskType.Custom => value.MaskCustom(2, 2, maskChar),
            _ => MaskFull(value, maskChar)
        };
    }

    /// <summary>
    /// 手机号脱敏
    /// </summary>
    public static string MaskPhone(this string phone, char maskChar = '*')
    {
        if (string.IsNullOrEmpty(phone))
            return phone;

        if (phone.Length <= 7)
            return new string(maskChar, phone.Length);

        // More than seven characters keep the first 3 and last 4 with exactly four mask characters,
        // e.g. "13812345678" becomes "138****5678"; longer inputs lose middle length.
        return phone[..3] + new string(maskChar, 4) + phone[^4..];
    }

    /// <summary>
    /// 身份证号脱敏
    /// </summary>
    public static string MaskIdCard(this string idCard, char maskChar = '*')
    {
        if (string.IsNullOrEmpty(idCard))
            return idCard;

        if (idCard.Length < 8)
            return new string(maskChar, idCard.Length);

        // The first 3 and last 4 characters are kept and the middle is masked at full length; 18
        // characters give 3 + 11 mask characters + 4.
        return idCard[..3] + new string(maskChar, idCard.Length - 7) + idCard[^4..];
    }

    /// <summary>
    /// 邮箱脱敏
    /// </summary>
    public static string MaskEmail(this string email, char maskChar = '*')
    {
        if (string.IsNullOrEmpty(email))
            return email;

        var atIndex = email.IndexOf('@');
        if (atIndex < 0)
            return new string(maskChar, email.Length);

        // An address that starts with @ gets four mask characters before the domain.
        if (atIndex == 0)
            return $"{maskChar}{new string(maskChar, 3)}{email[atIndex..]}";

        return $"{email[0]}{new string(maskChar, 3)}{email[atIndex..]}";
    }

    /// <summary>
    /// 银行卡号脱敏
    /// </summary>
    public static string MaskBankCard(this string card, char maskChar = '*')
    {
        if (string.IsNullOrEmpty(card))
            return card;

        if (card.Length < 8)
            return new string(maskChar, card.Length);

        // The middle is always exactly four mask characters, so "6222021234567890" gives
        // "6222****7890".
        return card[..4] + new string(maskChar, 4) + card[^4..];
    }

    /// <summary>
    /// 姓名脱敏
    /// </summary>
    public static string MaskName(this string name, char maskChar = '*')
    {
        if (string.IsNullOrEmpty(name))
            return name;

        if (name.Length <= 1)
            return new string(maskChar, 1);

        // Only the first character is kept, so "Alice" becomes "A****".
        return $"{name[0]}{new string(maskChar, name.Length - 1)}";
    }

    /// <summary>
    /// 地址脱敏（保留前 6 个字符，其余以固定长度掩码替换）
    /// </summary>
    public static string MaskAddress(this string address, char maskChar = '*')
    {
        if (string.IsNullOrEmpty(address))
            return address;

        if (address.Length <= 6)
            return new string(maskChar, address.Length);

        // Everything after the sixth character becomes exactly three mask characters, so the
        // output does not reveal the address length.
        return address[..6] + new string(maskChar, 3);
    }

    /// <summary>
    /// 自定义脱敏（保留前后指定长度）
    /// </summary>
    public static string MaskCustom(this string value, int prefixKeep, int suffixKeep, char maskChar = '*')
    {
        if (string.IsNullOrEmpty(value))
            return value;

        // When the kept parts would cover the whole value, it is masked completely, for example
        // "abc" with 2 and 2.
        if (value.Length <= prefixKeep + suffixKeep)
            return new string(maskChar, value.Length);

        var maskLength = value.Length - prefixKeep - suffixKeep;
        // For example, "abcdefgh" with 2 and 2 gives "ab****gh".
        return value[..prefixKeep] + new string(maskChar, maskLength) + value[^suffixKeep..];
    }

    #endregion

    #region Private Methods

    /// <summary>
    /// The output is capped at six mask characters, so "abc" gives "***" and a ten-character value
    /// gives "******".
    /// </summary>
    private static string MaskFull(string value, char maskChar, int length = 6) =>
        new(maskChar, Math.Min(value.Length, length));

    #endregion
}
