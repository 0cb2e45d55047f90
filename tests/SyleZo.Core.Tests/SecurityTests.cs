/*
 * Tests the security services: bcrypt password hashing, field encryption with "enc:"-prefixed
 * ciphertext and the handler for [Encrypted] properties. It also covers AES encryption from
 * options or a password, data masking for strings, JSON, objects and dictionaries, and the static
 * hash, HMAC and random helpers. Customer supplies the attributes that the handler and masker act
 * on. The key is random per run, and each test builds its own provider from it.
 */
using System.Security.Cryptography;
using System.Text.Json;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using SyleZo.Core.Security;
using SyleZo.Core.Security.DataMasking;
using SyleZo.Core.Security.Encryption;
using Xunit;

namespace SyleZo.Core.Tests;

/// <summary>
/// IdNumber is marked for encryption and Phone for masking, while Name has no attribute and must
/// stay as it is.
/// </summary>
public class Customer
{
    [Encrypted]
    public string? IdNumber { get; set; }

    public string? Name { get; set; }

    [SensitiveData(MaskType.Phone)]
    public string? Phone { get; set; }
}

public class SecurityTests
{
    /// <summary>
    /// 32 random bytes in Base64, so no test relies on a fixed key.
    /// </summary>
    private static readonly string Key = Convert.ToBase64String(RandomNumberGenerator.GetBytes(32));

    [Fact]
    public void S1_BcryptPasswordHasher()
    {
        using var provider = new ServiceCollection().AddPasswordHasher(o => o.WorkFactor = 10).BuildServiceProvider();
        var hasher = provider.GetRequiredService<IPasswordHasher>();
        var hash = hasher.HashPassword("Passw0rd!");
        Assert.StartsWith("$2a$10$", hash);
        Assert.True(hasher.VerifyPassword("Passw0rd!", hash));
        Assert.False(hasher.VerifyPassword("other", hash));
        // The hash records its work factor. It matches 10 here, but a hasher set to 12 asks for a
        // rehash.
        Assert.False(hasher.NeedsRehash(hash));
        using var stricter = new ServiceCollection().AddPasswordHasher(o => o.WorkFactor = 12).BuildServiceProvider();
        Assert.True(stricter.GetRequiredService<IPasswordHasher>().NeedsRehash(hash));
    }

    [Fact]
    public void S2_FieldEncryption_AndTheHandlerOnBothRegistrationPaths()
    {
        // The same checks run for the dedicated registration and for the security bundle with
        // encryption switched on and the key set separately.
        foreach (var register in new Action<IServiceCollection>[]
                 {
                     s => s.AddFieldEncryption(o => o.Key = Key),
                     s => s.AddSyleZoSecurity(o => o.EnableEncryption = true).Configure<FieldEncryptionOptions>(o => o.Key = Key)
                 })
        {
            var services = new ServiceCollection();
            register(services);
            using var provider = services.BuildServiceProvider();
            var encryptor = provider.GetRequiredService<IFieldEncryptor>();
            var cipher = encryptor.Encrypt("110101199001011234");
            Assert.StartsWith("enc:", cipher);
            Assert.Equal("110101199001011234", encryptor.Decrypt(cipher));

            var customer = new Customer { IdNumber = "110101199001011234", Name = "Li" };
            var handler = provider.GetRequiredService<IEncryptedFieldHandler>();
            handler.EncryptEntity(customer);
            Assert.StartsWith("enc:", customer.IdNumber);
            // Only the [Encrypted] property is changed; Name is left untouched.
            Assert.Equal("Li", customer.Name);
            handler.DecryptEntity(customer);
            Assert.Equal("110101199001011234", customer.IdNumber);
        }
    }

    [Fact]
    public void S3_AesEncryptionFromTheOptions()
    {
        using var provider = new ServiceCollection().AddAesEncryption(o => o.Key = "0123456789abcdef0123456789abcdef").BuildServiceProvider();
        var aes = provider.GetRequiredService<AesEncryptionProvider>();
        var cipher = aes.Encrypt("hello");
        Assert.Equal("hello", aes.Decrypt(cipher));
        Assert.Equal([1, 2, 3], aes.Decrypt(aes.Encrypt(new byte[] { 1, 2, 3 })));

        var bytes = Convert.FromBase64String(cipher);
        bytes[^1] ^= 0x5A;
        // Flipping bits in the last byte of the ciphertext makes decryption fail with
        // EncryptionException instead of returning altered text.
        Assert.Throws<EncryptionException>(() => aes.Decrypt(Convert.ToBase64String(bytes)));

        var core = AesEncryptionCore.FromPassword("correct horse battery staple");
        Assert.Equal("text", core.DecryptString(core.EncryptString("text")));
    }

    [Fact]
    public void S4_DataMasking()
    {
        using var provider = new ServiceCollection().AddDataMasking().BuildServiceProvider();
        var masker = provider.GetRequiredService<IDataMasker>();
        Assert.Equal("138****5678", masker.Mask("13812345678", MaskType.Phone));
        Assert.DoesNotContain("alice", masker.Mask("alice@example.com", MaskType.Email));
        Assert.EndsWith("5678", masker.Mask("6222021234565678", MaskType.BankCard));
        Assert.DoesNotContain("hunter2", masker.MaskJson("""{"user":"a","password":"hunter2"}"""));
        // Every string in an array under "password" is masked. The long number keeps its exact
        // digits, which a round trip through double would lose.
        var masked = masker.MaskJson("""{"password":["hunter2","hunter3"],"amount":12345678901234567.89}""");
        Assert.DoesNotContain("hunter", masked);
        Assert.Contains("12345678901234567.89", masked);
        Assert.Equal("138****5678", masker.MaskObject(new Customer { Phone = "13812345678" }).Phone);
        Assert.Equal("138****5678", "13812345678".MaskPhone());
        // A seven-digit number does not get the 3-4-4 phone pattern and is masked completely.
        Assert.Equal("*******", "5551234".MaskPhone());
        Assert.DoesNotContain("hunter2", SensitiveDataMasker.Mask("""{"password":"hunter2","x":1}"""));

        using var disabled = new ServiceCollection().AddDataMasking(o => o.Enabled = false).BuildServiceProvider();
        var data = new Dictionary<string, object?> { ["password"] = "hunter2" };
        // With masking disabled the value comes back unmasked. Writing to the result leaves the
        // source dictionary unchanged, so it is a separate dictionary.
        var copy = disabled.GetRequiredService<IDataMasker>().MaskDictionary(data);
        Assert.Equal("hunter2", copy["password"]);
        copy["password"] = "changed";
        Assert.Equal("hunter2", data["password"]);
    }

    [Fact]
    public void S5_HashesHmacAndRandom()
    {
        Assert.Equal("900150983cd24fb0d6963f7d28e17f72", Md5Encryption.Compute("abc").ToLowerInvariant());
        Assert.Equal("ba7816bf8f01cfea414140de5dae2223b00361a396177a9cb410ff61f20015ad", Sha256Encryption.Compute("abc").ToLowerInvariant());
        var signature = HmacSigning.SignSha256("payload", "key");
        Assert.True(HmacSigning.VerifySha256("payload", "key", signature));
        Assert.False(HmacSigning.VerifySha256("payload!", "key", signature));
        Assert.Matches("^[0-9]{6}$", SecureRandom.GenerateCode(6));
        // The hex output is lowercase.
        Assert.Equal(HashHelper.ConvertToHexString([0xAB, 0x01]), "ab01");
    }

    [Fact]
    public void S6_SecurityBundleFollowsTheSecuritySection()
    {
        var configuration = new ConfigurationBuilder().AddInMemoryCollection(new Dictionary<string, string?>
        {
            ["Security:EnableEncryption"] = "true",
            ["FieldEncryption:Key"] = Key
        }).Build();
        // The bundle reads the Security section to switch encryption on and the FieldEncryption
        // section for the key, then registers the masker, hasher, encryptor and handler.
        var services = new ServiceCollection().AddSingleton<IConfiguration>(configuration).AddSyleZoSecurity();
        using var provider = services.BuildServiceProvider();
        Assert.True(provider.GetRequiredService<ISecurityService>().IsEnabled("encryption"));
        // A feature name the service does not know reports as disabled.
        Assert.False(provider.GetRequiredService<ISecurityService>().IsEnabled("unknown"));
        Assert.NotNull(provider.GetRequiredService<IDataMasker>());
        Assert.NotNull(provider.GetRequiredService<IPasswordHasher>());
        Assert.StartsWith("enc:", provider.GetRequiredService<IFieldEncryptor>().Encrypt("x"));
        Assert.NotNull(provider.GetRequiredService<IEncryptedFieldHandler>());
    }
}
