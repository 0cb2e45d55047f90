using System.ComponentModel.DataAnnotations;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Options;
using SyleZo.Core.Configuration;
using SyleZo.Core.Configuration.Extensions;
using SyleZo.Core.Configuration.Validators;
using Xunit;

namespace SyleZo.Core.Tests;

/// <summary>
/// The counters are static so tests can read them, since the framework creates the instances.
/// Interlocked is used because reload callbacks may run off the test thread.
/// </summary>
public class ShopOptions : IConfigurableOptionsListener<ShopOptions>
{
    public const string SectionName = "Shop";

    public static int Changes;
    public static int Listened;

    /// <summary>
    /// A value of 500 must fail validation when the host starts.
    /// </summary>
    [Range(1, 100)]
    public int MaxItems { get; set; } = 10;

    public string Name { get; set; } = "default";

    Type IConfigurableOptions<ShopOptions>.ValidatorType => typeof(ShopOptionsValidator);

    void IConfigurableOptions<ShopOptions>.OnChange(ShopOptions options) => Interlocked.Increment(ref Changes);

    void IConfigurableOptionsListener<ShopOptions>.OnListener(ShopOptions options) => Interlocked.Increment(ref Listened);
}

public class ShopOptionsValidator : OptionsValidator<ShopOptions>
{
    protected override void ValidateCore(ShopOptions options, List<string> errors)
    {
        if (options.Name == "bad") errors.Add("Name must not be 'bad'");
    }
}

public class SecretOptions : IConfigurableOptions
{
    public const string SectionName = "Secrets";

    public string Password { get; set; } = "";

    public Dictionary<string, string> Tokens { get; set; } = new();

    public HashSet<string> Hosts { get; set; } = new();
}

public class ConfigurationTests
{
    private static IConfiguration Memory(params (string Key, string Value)[] values) =>
        new ConfigurationBuilder().AddInMemoryCollection(values.Select(v => new KeyValuePair<string, string?>(v.Key, v.Value))).Build();

    private static IHost BuildHost(IConfiguration configuration, Action<IServiceCollection> register)
    {
        var builder = Host.CreateApplicationBuilder();
        // Drops the builder's default sources so only the given configuration is bound.
        builder.Configuration.Sources.Clear();
        builder.Configuration.AddConfiguration(configuration);
        register(builder.Services);
        return builder.Build();
    }

    [Fact]
    public async Task C1_OptionsBindFromTheContainersConfiguration_AndBadValuesFailHostStart()
    {
        using var host = BuildHost(Memory(("Shop:MaxItems", "42"), ("Shop:Name", "north")), s => s.AddConfigurableOptions<ShopOptions>());
        await host.StartAsync();
        var options = host.Services.GetRequiredService<IOptions<ShopOptions>>().Value;
        Assert.Equal(42, options.MaxItems);
        Assert.Equal("north", options.Name);
        await host.StopAsync();

        using var outOfRange = BuildHost(Memory(("Shop:MaxItems", "500")), s => s.AddConfigurableOptions<ShopOptions>());
        await Assert.ThrowsAsync<Microsoft.Extensions.Options.OptionsValidationException>(() => outOfRange.StartAsync());

        using var refused = BuildHost(Memory(("Shop:Name", "bad")), s => s.AddConfigurableOptions<ShopOptions>());
        var error = await Assert.ThrowsAsync<Microsoft.Extensions.Options.OptionsValidationException>(() => refused.StartAsync());
        Assert.Contains("Name must not be 'bad'", error.Message);
    }

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public async Task C1_EditingAReloadableFile_CallsOnChangeAndOnListenerOncePerReload(bool passConfiguration)
    {
        var dir = Directory.CreateTempSubdirectory().FullName;
        var file = Path.Combine(dir, "appsettings.json");
        await File.WriteAllTextAsync(file, """{"Shop":{"MaxItems":5}}""");
        var configuration = new ConfigurationBuilder().AddJsonFile(file, optional: false, reloadOnChange: true).Build();
        // Binding must follow the host's configuration whether or not the same instance is also
        // passed explicitly.
        using var host = BuildHost(configuration, s => s.AddConfigurableOptions<ShopOptions>(passConfiguration ? configuration : null));
        await host.StartAsync();
        // Zeroed after start so the initial bind is not counted as a change.
        ShopOptions.Changes = 0;
        ShopOptions.Listened = 0;
        // The file watcher may report one write as more than one reload: count them
        var reloads = 0;
        // OnChange re-registers after each reload, so this counts every reload, not just the
        // first.
        using var reloadCounter = Microsoft.Extensions.Primitives.ChangeToken.OnChange(configuration.GetReloadToken, () => Interlocked.Increment(ref reloads));

        await File.WriteAllTextAsync(file, """{"Shop":{"MaxItems":7}}""");
        var monitor = host.Services.GetRequiredService<IOptionsMonitor<ShopOptions>>();
        // Polls for up to 100 × 100 ms = 10 s. The extra second lets any trailing duplicate
        // reloads land before the counts are compared.
        for (var i = 0; i < 100 && monitor.CurrentValue.MaxItems != 7; i++) await Task.Delay(100);
        await Task.Delay(1000);

        Assert.Equal(7, monitor.CurrentValue.MaxItems);
        Assert.True(reloads >= 1);
        // Each reload must produce exactly one OnChange and one OnListener call.
        Assert.Equal(reloads, ShopOptions.Changes);
        Assert.Equal(reloads, ShopOptions.Listened);
        await host.StopAsync();
    }

    [Fact]
    public void C1_AssemblyScanRegistersOptionsWithConstSectionName()
    {
        var services = new ServiceCollection();
        // The scan finds ShopOptions through its const SectionName "Shop".
        services.AddConfigurableOptions(Memory(("Shop:Name", "scanned")), typeof(ShopOptions).Assembly);
        using var provider = services.BuildServiceProvider();
        Assert.Equal("scanned", provider.GetRequiredService<IOptions<ShopOptions>>().Value.Name);
        Assert.Equal("Shop", ConfigurationHelper.GetSectionName<ShopOptions>());
    }

    [Fact]
    public void C2_EncryptedValuesBindAndDecrypt()
    {
        using var encryptor = AesConfigurationEncryptor.FromBase64Key(AesConfigurationEncryptor.GenerateKey());
        // The "ENC:" prefix marks a value to decrypt. Unmarked values such as "visible" must pass
        // through unchanged.
        var cipher = "ENC:" + encryptor.Encrypt("s3cret");
        var configuration = Memory(
            ("Secrets:Password", cipher),
            ("Secrets:Tokens:github", cipher),
            ("Secrets:Tokens:plain", "visible"),
            ("Secrets:Hosts:0", "a.example"),
            ("Secrets:Hosts:1", "b.example"));

        var services = new ServiceCollection();
        services.AddConfigurableOptionsWithDecryption<SecretOptions>(configuration, encryptor);
        using var provider = services.BuildServiceProvider();
        var options = provider.GetRequiredService<IOptions<SecretOptions>>().Value;

        Assert.Equal("s3cret", options.Password);
        Assert.Equal("s3cret", options.Tokens["github"]);
        Assert.Equal("visible", options.Tokens["plain"]);
        // HashSet order is unspecified, so the hosts are sorted before comparing.
        Assert.Equal(["a.example", "b.example"], options.Hosts.OrderBy(h => h));

        Assert.Equal("s3cret", configuration.DecryptValue("Secrets:Password", encryptor));
        Assert.Equal("s3cret", configuration.DecryptSection("Secrets", encryptor)["Password"]);
        Assert.Equal("s3cret", configuration.CreateDecryptionProvider(encryptor).GetDecryptedValue("Secrets:Password"));
    }

    [Fact]
    public void C2_DecryptValue_HonoursTheConfiguredPrefix()
    {
        using var encryptor = AesConfigurationEncryptor.FromBase64Key(AesConfigurationEncryptor.GenerateKey());
        // Configuration:EncryptedPrefix replaces the default marker with "SEC:".
        var configuration = Memory(("Configuration:EncryptedPrefix", "SEC:"), ("Db:Password", "SEC:" + encryptor.Encrypt("pw")));
        // The prefix is cached statically, so it is cleared before and after to keep "SEC:" from
        // leaking into other tests.
        ConfigurationEncryptionExtensions.ClearEncryptedPrefixCache();
        try
        {
            Assert.Equal("pw", configuration.DecryptValue("Db:Password", encryptor));
        }
        finally
        {
            ConfigurationEncryptionExtensions.ClearEncryptedPrefixCache();
        }
    }

    [Fact]
    public void C3_DefaultBuilderLayersFilesInOrder()
    {
        var dir = Directory.CreateTempSubdirectory().FullName;
        Directory.CreateDirectory(Path.Combine(dir, "Configuration", "Staging"));
        var secrets = Directory.CreateDirectory(Path.Combine(dir, "secrets")).FullName;
        File.WriteAllText(Path.Combine(dir, "appsettings.json"), """{"A":"base","B":"base","C":"base","D":"base"}""");
        File.WriteAllText(Path.Combine(dir, "appsettings.Staging.json"), """{"B":"env"}""");
        File.WriteAllText(Path.Combine(dir, "Configuration", "extra.json"), """{"C":"dir"}""");
        File.WriteAllText(Path.Combine(dir, "Configuration", "Staging", "extra.json"), """{"D":"dir-env"}""");
        // Each file name is a key and its content the value. The secrets source is added last, so
        // it overrides the base "A".
        File.WriteAllText(Path.Combine(secrets, "A"), "secret");

        var configuration = ConfigurationBuilderFactory.CreateDefaultBuilder(dir, "Staging", ["--E=cli"])
            .AddKubernetesSecrets(secrets)
            .Build();

        // Each key is won by the most specific layer that sets it: secret, environment file,
        // Configuration folder, environment subfolder, then the command line for E.
        Assert.Equal(("secret", "env", "dir", "dir-env", "cli"), (configuration["A"], configuration["B"], configuration["C"], configuration["D"], configuration["E"]));

        Environment.SetEnvironmentVariable("SYLEZOTEST_Svc__Feature", "on");
        // "__" becomes ":" and the prefix is stripped by default.
        Assert.Equal("on", new ConfigurationBuilder().AddEnvironmentVariablesFiltered("SYLEZOTEST_").Build()["Svc:Feature"]);
        var kept = new ConfigurationBuilder().AddEnvironmentVariablesFiltered("SYLEZOTEST_", stripPrefix: false).Build();
        // With stripPrefix false, the key keeps its full name and the short path stays unset.
        Assert.Equal(("on", null), (kept["SYLEZOTEST_Svc:Feature"], kept["Svc:Feature"]));
    }

    [Fact]
    public void C4_ValidatorsReportBadPortsMissingKeysAndHttpOutsideDevelopment()
    {
        // 70000 is above the highest TCP port, 65535.
        var configuration = Memory(("Server:Port", "70000"), ("Api:Url", "http://api.example"));
        Assert.False(new PortConfigValidator("Server:Port").Validate(new ConfigValidationContext(configuration)).IsValid);

        var required = new RequiredConfigValidator(["Db:Host"], "Db").Validate(new ConfigValidationContext(configuration));
        Assert.False(required.IsValid);
        Assert.Contains(required.Errors, e => e.Contains("Db:Host"));

        var url = new UrlConfigValidator("Api:Url");
        // An http URL is warned about only outside Development.
        Assert.DoesNotContain(url.Validate(new ConfigValidationContext(configuration) { EnvironmentName = "Development" }).Warnings, w => w.Contains("HTTPS"));
        Assert.Contains(url.Validate(new ConfigValidationContext(configuration) { EnvironmentName = "Production" }).Warnings, w => w.Contains("HTTPS"));
    }

    [Fact]
    public void C5_DiagnosticsMaskSecretsByTheirFullPath_AndValuesConvert()
    {
        // "Default" does not look secret by itself. The value must be masked because of its
        // ConnectionStrings path, as "Db:Password" is by its name.
        var configuration = Memory(("ConnectionStrings:Default", "Server=db;Password=hunter22"), ("Db:Password", "hunter22"), ("App:Name", "shop"));

        var exported = ConfigurationDiagnostics.ExportAsDictionary(configuration);
        Assert.DoesNotContain("hunter22", exported["ConnectionStrings:Default"]);
        Assert.DoesNotContain("hunter22", exported["Db:Password"]);
        Assert.Equal("shop", exported["App:Name"]);
        // Diffing against an empty configuration lists every value, which must still be masked.
        Assert.DoesNotContain("hunter22", ConfigurationDiagnostics.GenerateDiffReport(configuration, Memory()));

        Assert.DoesNotContain("hunter22", SensitiveValueMasker.MaskConnectionString("Server=db;Password=hunter22"));
        var nested = SensitiveValueMasker.MaskNestedSensitiveValues(new Dictionary<string, object?>
        {
            ["ConnectionStrings"] = new Dictionary<string, object?> { ["Default"] = "Server=db;Password=hunter22" }
        });
        Assert.DoesNotContain("hunter22", (string)((Dictionary<string, object?>)nested["ConnectionStrings"]!)["Default"]!);

        // A list parses from a comma-separated string, and "01:30:00" is 1 h 30 min = 90 minutes.
        Assert.Equal(["a", "b"], ConfigurationValueConverter.ConvertValue<List<string>>("a,b"));
        Assert.Equal(TimeSpan.FromMinutes(90), ConfigurationValueConverter.ConvertValue<TimeSpan>("01:30:00"));
        Assert.Equal(DayOfWeek.Friday, ConfigurationValueConverter.ConvertValue<DayOfWeek>("Friday"));
    }
}
