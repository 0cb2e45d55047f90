/*
 * Exercises the static JSON facade and its extensions: enum naming, omitting nulls, deep merge,
 * dotted path lookup and element property helpers. It also checks that AddJsonSerialization binds
 * a single JsonSerialization section into both the options and the serializer used by JSON. It
 * covers the DateTime and Guid converters and the registry that applies converters to serializer
 * options.
 */
using System.Text.Json;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Options;
using SyleZo.Core.Serialization;
using SyleZo.Core.Serialization.Converters;
using Xunit;

namespace SyleZo.Core.Tests;

public class JsonTests
{
    /// <summary>
    /// Inside this class, Order means this nested record, not the namespace-level Order class used
    /// by the mapping tests.
    /// </summary>
    public enum OrderState { PendingPayment }

    public record Order(string? Note, OrderState State, Guid Id);

    [Fact]
    public void C6_JsonDefaultsMergeAndPaths()
    {
        var id = Guid.NewGuid();
        // The serialized text should have a camelCase enum value, a camelCase property name and no
        // entry for the null Note.
        var json = JSON.Serialize(new Order(null, OrderState.PendingPayment, id));
        Assert.Contains("\"state\":\"pendingPayment\"", json);
        Assert.DoesNotContain("note", json);
        Assert.Equal(id, json.FromJson<Order>()!.Id);
        Assert.Equal(json, new Order(null, OrderState.PendingPayment, id).ToJson());

        // Merging is deep: the second document only replaces "y" inside "a", so "x" survives with
        // 1 and "y" becomes 3.
        var merged = JSON.Parse(JSON.Merge("""{"a":{"x":1,"y":2}}""", """{"a":{"y":3}}""")!);
        Assert.Equal(1, merged!["a"]!["x"]!.GetValue<int>());
        Assert.Equal(3, merged["a"]!["y"]!.GetValue<int>());

        var node = JSON.Parse("""{"User":{"Tags":["a","b"]}}""");
        // Path segments are separated by dots, and a numeric segment indexes into an array, so
        // "User.Tags.1" yields the second tag.
        Assert.Equal("b", node.GetPathValue<string>("User.Tags.1"));
        var element = new { Name = "n", Count = 3 }.ToJsonElement();
        // The anonymous object is written with camelCase names, which is why the lookups use
        // "name" and "count".
        Assert.Equal(("n", 3), (element.GetStringProperty("name"), element.GetIntProperty("count")));
    }

    [Fact]
    public void C6_AddJsonSerializationReadsOneSectionForSerializerAndOptions()
    {
        var configuration = new ConfigurationBuilder()
            .AddInMemoryCollection(new Dictionary<string, string?> { ["JsonSerialization:GuidFormat"] = "D" })
            .Build();
        var services = new ServiceCollection();
        services.AddJsonSerialization(configuration);
        using var provider = services.BuildServiceProvider();

        Assert.Equal("D", provider.GetRequiredService<IOptions<JsonSerializerSettings>>().Value.GuidFormat);
        var id = Guid.NewGuid();
        Assert.Equal($"\"{id:D}\"", JSON.Serialize(id));

        // JSON is static, and registering the service changed its GUID format, so a fresh default
        // provider is installed for the tests that follow.
        JSON.SetProvider(new SystemTextJsonSerializerProvider());
    }

    [Fact]
    public void C6_DateTimeConverterRoundTripsKind()
    {
        var options = new JsonSerializerOptions { Converters = { new JsonDateTimeConverter() } };
        var utc = new DateTime(2024, 1, 15, 10, 30, 0, 123, DateTimeKind.Utc);
        var json = JsonSerializer.Serialize(utc, options);
        // A UTC value is written with millisecond precision and a Z suffix, and reading it back
        // restores the Utc kind.
        Assert.Equal("\"2024-01-15T10:30:00.123Z\"", json);
        var back = JsonSerializer.Deserialize<DateTime>(json, options);
        Assert.Equal(utc, back);
        Assert.Equal(DateTimeKind.Utc, back.Kind);
        // A bare JSON number is read as Unix seconds.
        Assert.Equal(DateTimeOffset.FromUnixTimeSeconds(1700000000).UtcDateTime, JsonSerializer.Deserialize<DateTime>("1700000000", options));
    }

    [Fact]
    public void C6_ConverterRegistryAppliesItsConverters()
    {
        var registry = new ConverterRegistry();
        registry.Register(new JsonGuidConverter("D"));
        Assert.Contains(registry.GetConverterTypes(), t => t.Type == typeof(Guid));
        var options = new JsonSerializerOptions();
        // ApplyTo copies the registered converters into the options, so the Guid converter's "D"
        // format takes effect in plain JsonSerializer calls.
        registry.ApplyTo(options);
        var id = Guid.NewGuid();
        Assert.Equal($"\"{id:D}\"", JsonSerializer.Serialize(id, options));
    }
}
