using System.ComponentModel;
using System.ComponentModel.DataAnnotations;
using System.Diagnostics;
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using SyleZo.Core.Attributes;
using SyleZo.Core.Auth;
using SyleZo.Core.DomainEvents;
using SyleZo.Core.Extensions;
using SyleZo.Core.Features;
using SyleZo.Core.Http;
using SyleZo.Core.Logging;
using SyleZo.Core.MultiTenancy;
using SyleZo.Core.Observability;
using SyleZo.Core.RateLimiting;
using Xunit;
using AllowAnonymousAttribute = SyleZo.Core.Attributes.AllowAnonymousAttribute;

namespace SyleZo.Core.Tests;

/// <summary>
/// Tenants are keyed by the string form of their Guid. The inactive tenant has no Code, so it can
/// only be reached by id.
/// </summary>
public class TenantStore : ITenantStore
{
    public static readonly Guid Active = Guid.NewGuid();
    public static readonly Guid Inactive = Guid.NewGuid();

    private readonly Dictionary<string, TenantInfo> _tenants = new()
    {
        [Active.ToString()] = new TenantInfo { Id = Active, Name = "Green", Code = "green" },
        [Inactive.ToString()] = new TenantInfo { Id = Inactive, Name = "Grey", IsActive = false }
    };

    public Task<TenantInfo?> GetByIdAsync(string tenantId) => Task.FromResult(_tenants.GetValueOrDefault(tenantId));

    public Task<TenantInfo?> GetByCodeAsync(string code) => Task.FromResult(_tenants.Values.FirstOrDefault(t => t.Code == code));

    /// <summary>
    /// An unknown id counts as inactive.
    /// </summary>
    public Task<bool> IsActiveAsync(string tenantId) => Task.FromResult(_tenants.GetValueOrDefault(tenantId)?.IsActive == true);
}

public record Shipped(string Order) : IDomainEvent
{
    public DateTime OccurredAt { get; } = DateTime.UtcNow;
}

/// <summary>
/// This handler throws on purpose. PublishAsync must still run the second handler and must not
/// rethrow, or the test fails.
/// </summary>
public class FirstShippedHandler(List<string> log) : IDomainEventHandler<Shipped>
{
    public Task HandleAsync(Shipped domainEvent, CancellationToken cancellationToken = default)
    {
        log.Add("first");
        throw new InvalidOperationException("handler failed");
    }
}

public class SecondShippedHandler(List<string> log) : IDomainEventHandler<Shipped>
{
    public Task HandleAsync(Shipped domainEvent, CancellationToken cancellationToken = default)
    {
        log.Add("second:" + domainEvent.Order);
        return Task.CompletedTask;
    }
}

public enum Level
{
    [Description("低")]
    [Theme("green")]
    Low = 1,

    [Description("高")]
    High = 2
}

public class LevelInput
{
    [EnumValid(typeof(Level))]
    public int Level { get; set; }
}

public record Dept(int Id, int ParentId, string Name);

public class ListLogger(List<string> lines) : ILogger, ILoggerProvider
{
    public IDisposable? BeginScope<TState>(TState state) where TState : notnull
    {
        // Scope state is written as key=value pairs so W6 can look for "scope:Operation=checkout".
        lines.Add("scope:" + string.Join(",", (state as IEnumerable<KeyValuePair<string, object>>)?.Select(kv => $"{kv.Key}={kv.Value}") ?? []));
        return null;
    }

    public bool IsEnabled(LogLevel logLevel) => true;

    public void Log<TState>(LogLevel logLevel, EventId eventId, TState state, Exception? exception, Func<TState, Exception?, string> formatter) =>
        lines.Add(formatter(state, exception));

    public ILogger CreateLogger(string categoryName) => this;

    public void Dispose()
    {
    }
}

public class WebAndHelperTests
{
    [Fact]
    public async Task W1_MultiTenancyResolvesAndChecksTenants()
    {
        Task<WebApplication> Start(params (string, string)[] settings) => AuthTests.StartApp(a =>
        {
            a.UseAuthentication();
            // This runs after UseAuthentication so the tenant claim of a bearer token is visible
            // when the tenant is resolved.
            a.UseMultiTenancy();
            a.MapGet("/tenant", (ITenantContext tenant) => tenant.IsHost ? "host" : tenant.TenantName!);
        }, AuthTests.Settings(settings), s => s.AddSyleZoMultiTenancy().AddSingleton<ITenantStore, TenantStore>());
        await using var app = await Start();

        var header = AuthTests.Client(app);
        header.DefaultRequestHeaders.Add("X-Tenant-Id", TenantStore.Active.ToString());
        Assert.Equal("Green", await header.GetStringAsync("/tenant"));

        var subdomain = AuthTests.Client(app);
        // The first host label, "green", is matched against the tenant Code.
        subdomain.DefaultRequestHeaders.Host = "green.example.test";
        Assert.Equal("Green", await subdomain.GetStringAsync("/tenant"));

        var inactive = AuthTests.Client(app);
        inactive.DefaultRequestHeaders.Add("X-Tenant-Id", TenantStore.Inactive.ToString());
        // A known but inactive tenant is refused with 403 rather than falling back to the host.
        Assert.Equal(HttpStatusCode.Forbidden, (await inactive.GetAsync("/tenant")).StatusCode);
        await using (var off = await Start(("MultiTenancy:Enabled", "false")))
        {
            inactive = AuthTests.Client(off);
            inactive.DefaultRequestHeaders.Add("X-Tenant-Id", TenantStore.Inactive.ToString());
            // With MultiTenancy:Enabled false the header is ignored and every request runs as the
            // host.
            Assert.Equal("host", await inactive.GetStringAsync("/tenant"));
        }

        var token = app.Services.GetRequiredService<IJwtGenerator>().GenerateAccessToken(Guid.NewGuid().ToString(), "u",
            app.Services.GetRequiredService<IOptions<JwtOptions>>().Value, TenantStore.Active.ToString());
        Assert.Equal("Green", await AuthTests.Client(app, token).GetStringAsync("/tenant"));
        Assert.Equal("host", await AuthTests.Client(app).GetStringAsync("/tenant"));

        using var scope = app.Services.CreateScope();
        var context = scope.ServiceProvider.GetRequiredService<ITenantContext>();
        // ChangeTenant lasts only until disposal; afterwards TenantAccessor reports the host
        // again.
        using (context.ChangeTenant(TenantStore.Active.ToString()))
        {
            Assert.Equal(TenantStore.Active, TenantAccessor.TenantGuid);
            // Cache keys get a "tenant:{id}:" prefix only inside a tenant; on the host they stay
            // as given.
            Assert.Equal($"tenant:{TenantStore.Active}:user:1", TenantCacheKey.For(context, "user:1"));
        }

        Assert.True(TenantAccessor.IsHost);
        Assert.Equal("user:1", TenantCacheKey.For(context, "user:1"));
    }

    [Fact]
    public async Task W2_RateLimitedEndpointsAnswerWithTheRejectionBody()
    {
        async Task<WebApplication> Start(params (string, string)[] settings) => await AuthTests.StartApp(a =>
        {
            a.UseRateLimiter();
            a.MapGet("/strict", [RateLimit(RateLimitPolicies.Strict)] () => "ok");
            a.MapGet("/free", [RateLimit(RateLimitPolicies.Strict)] [DisableRateLimiting] () => "ok");
        }, AuthTests.Settings(settings), s => s.AddSyleZoRateLimiting(o => o.StrictPolicy.PermitLimit = 2));

        await using (var app = await Start())
        {
            var client = AuthTests.Client(app);
            Assert.Equal(HttpStatusCode.OK, (await client.GetAsync("/strict")).StatusCode);
            Assert.Equal(HttpStatusCode.OK, (await client.GetAsync("/strict")).StatusCode);
            var rejected = await client.GetAsync("/strict");
            Assert.Equal(HttpStatusCode.TooManyRequests, rejected.StatusCode);
            // The rejection body carries code 429 and the policy name in lower case.
            var body = await rejected.Content.ReadFromJsonAsync<JsonElement>();
            Assert.Equal(429, body.GetProperty("code").GetInt32());
            Assert.Equal("strict", body.GetProperty("policy").GetString());

            // DisableRateLimiting overrides the RateLimit attribute on the same endpoint.
            for (var i = 0; i < 4; i++) Assert.Equal(HttpStatusCode.OK, (await client.GetAsync("/free")).StatusCode);
        }

        // The exact address and the /8 range must both exempt the client, so 4 requests pass where
        // the limit is 2.
        foreach (var entry in new[] { "127.0.0.1", "127.0.0.0/8" })
        {
            await using var app = await Start(("RateLimiting:IpWhitelist:0", entry));
            var client = AuthTests.Client(app);
            for (var i = 0; i < 4; i++) Assert.Equal(HttpStatusCode.OK, (await client.GetAsync("/strict")).StatusCode);
        }
    }

    [Fact]
    public async Task W3_RequestContextFromTheRequest()
    {
        await using var app = await AuthTests.StartApp(a =>
        {
            a.UseAuthentication();
            a.MapGet("/context", (HttpContext http) =>
            {
                var context = RequestContext.FromHttpContext(http);
                http.SetRequestContext(context);
                var headers = http.GetRequestContext()!.ToHeaders();
                return new { context.ClientIp, context.RealIp, context.TenantId, context.UserId, Headers = headers };
            });
        });
        var userId = Guid.NewGuid();
        var tenantId = Guid.NewGuid();
        var token = app.Services.GetRequiredService<IJwtGenerator>().GenerateAccessToken(userId.ToString(), "u",
            app.Services.GetRequiredService<IOptions<JwtOptions>>().Value, tenantId.ToString());
        var client = AuthTests.Client(app, token);
        client.DefaultRequestHeaders.Add("X-Forwarded-For", "203.0.113.7, 10.0.0.2");

        var result = await client.GetFromJsonAsync<JsonElement>("/context");
        Assert.Equal("203.0.113.7", result.GetProperty("realIp").GetString());
        Assert.Equal("10.0.0.2", result.GetProperty("clientIp").GetString());
        Assert.Equal(userId, result.GetProperty("userId").GetGuid());
        Assert.Equal(tenantId, result.GetProperty("tenantId").GetGuid());
        // ToHeaders uses lower-case header names.
        Assert.Equal(userId.ToString(), result.GetProperty("headers").GetProperty("x-user-id").GetString());

        var headerOnly = AuthTests.Client(app);
        headerOnly.DefaultRequestHeaders.Add("x-tenant-id", tenantId.ToString());
        // Without a token, the tenant comes from the x-tenant-id header.
        Assert.Equal(tenantId, (await headerOnly.GetFromJsonAsync<JsonElement>("/context")).GetProperty("tenantId").GetGuid());

        // A value set through one accessor is seen by a new instance, so Current is shared; it is
        // cleared so it does not leak into other tests.
        var accessor = new RequestContextAccessor { Current = new RequestContext { CallerService = "billing" } };
        Assert.Equal("billing", new RequestContextAccessor().Current!.CallerService);
        accessor.Current = null;
    }

    [Fact]
    public void W4_FeatureFlagsFromTheFeaturesSection()
    {
        var configuration = new ConfigurationBuilder().AddInMemoryCollection(new Dictionary<string, string?> { ["Features:Items:NewCheckout"] = "true" }).Build();
        using var provider = new ServiceCollection().AddSyleZoFeatures(configuration).BuildServiceProvider();
        var features = provider.GetRequiredService<IFeatureManager>();
        Assert.True(features.IsEnabled("NewCheckout"));
        Assert.False(features.IsEnabled("Unknown"));
    }

    [Fact]
    public async Task W5_DomainEventsReachEveryHandlerInOrder()
    {
        var log = new List<string>();
        using var provider = new ServiceCollection().AddSingleton(log)
            .AddTransient<IDomainEventHandler<Shipped>, FirstShippedHandler>()
            .AddTransient<IDomainEventHandler<Shipped>, SecondShippedHandler>()
            .BuildServiceProvider();
        // Handlers run in registration order, which the asserted log depends on.
        DomainEvents.DomainEvents.Configure(provider);
        await DomainEvents.DomainEvents.PublishAsync(new Shipped("S-1"));
        Assert.Equal(["first", "second:S-1"], log);
    }

    [Fact]
    public void W6_LogWritesThroughTheConfiguredFactory()
    {
        var lines = new List<string>();
        // Log.LoggerFactory is static, so the previous factory is restored in finally.
        var previous = Log.LoggerFactory;
        Log.LoggerFactory = LoggerFactory.Create(b => b.AddProvider(new ListLogger(lines)).SetMinimumLevel(LogLevel.Trace));
        try
        {
            Log.Information("paid {Order}", "O-1");
            using (LogExtensions.BeginOperation<WebAndHelperTests>("checkout"))
            {
            }

            Assert.Contains("paid O-1", lines);
            Assert.Contains("scope:Operation=checkout", lines);
        }
        finally
        {
            Log.LoggerFactory = previous;
        }
    }

    [Fact]
    public void W7_TracingSpansCarryTheirTags()
    {
        // Without a listener that samples, ActivitySource creates no activity and the span helpers
        // return null.
        using var listener = new ActivityListener
        {
            ShouldListenTo = _ => true,
            Sample = (ref ActivityCreationOptions<ActivityContext> _) => ActivitySamplingResult.AllDataAndRecorded
        };
        ActivitySource.AddActivityListener(listener);

        using var span = TracingSpans.StartRedisSpan("GET", "user:1");
        Assert.Equal("redis", span!.GetTagItem("db.system"));
        Assert.Equal("user:1", span.GetTagItem("db.redis.key"));
        TracingSpans.RecordException(span, new InvalidOperationException("boom"));
        Assert.Equal(ActivityStatusCode.Error, span.Status);
        Assert.Contains(span.Events, e => e.Name == "exception");

        using var count = TracingSpans.StartDatabaseSpan("CountOrders");
        // Without a table argument db.table stays unset, while db.system defaults to "postgresql".
        Assert.Equal(("CountOrders", "postgresql", null), (count!.GetTagItem("db.operation"), count.GetTagItem("db.system"), count.GetTagItem("db.table")));
        using var get = TracingSpans.StartDatabaseSpan("GetOrder", "orders");
        Assert.Equal("orders", get!.GetTagItem("db.table"));
    }

    [Fact]
    public async Task W8_Helpers()
    {
        var utc = new DateTime(2024, 3, 15, 10, 0, 0, DateTimeKind.Utc);
        // 2024-03-15 is a Friday; the expected Monday the 11th shows weeks start on Monday.
        Assert.Equal(new DateTime(2024, 3, 11), utc.StartOfWeek());
        Assert.Equal(DateTimeKind.Utc, utc.EndOfMonth().Kind);
        // StartOfMonth keeps UTC, so its Unix time equals 2024-03-01T00:00Z.
        Assert.Equal(new DateTimeOffset(2024, 3, 1, 0, 0, 0, TimeSpan.Zero).ToUnixTimeSeconds(), utc.StartOfMonth().ToUnixTimestamp());

        var levels = typeof(Level).GetEnumList();
        Assert.Equal(("Low", 1, "低", "green"), (levels[0].Name, levels[0].Value, levels[0].Description, levels[0].Theme));
        Assert.Equal("高", Level.High.GetDescription());

        var tree = new[] { new Dept(1, 0, "root"), new Dept(2, 1, "child"), new Dept(3, 2, "leaf") }.ToTree(d => d.Id, d => d.ParentId);
        // Levels count from 0 at the root, so in root → child → leaf the last flattened node is at
        // level 2.
        Assert.Equal(2, tree.Flatten().Last().Level);
        // Division by zero gives 0 instead of throwing.
        Assert.Equal(0, SafeMath.Div(1, 0));

        var unknown = new LevelInput { Level = 9 };
        // 9 is not a defined Level value, so EnumValid fails; 2 is High and passes.
        Assert.False(Validator.TryValidateObject(unknown, new ValidationContext(unknown), [], true));
        var known = new LevelInput { Level = 2 };
        Assert.True(Validator.TryValidateObject(known, new ValidationContext(known), [], true));

        await using var app = await AuthTests.StartApp(a =>
        {
            a.UseAuthentication();
            a.UseAuthorization();
            // The project's own AllowAnonymous, aliased in the usings, must override [Authorize]
            // on the same endpoint.
            a.MapGet("/open", [Authorize] [AllowAnonymous] () => "open");
        });
        Assert.Equal("open", await AuthTests.Client(app).GetStringAsync("/open"));
    }
}
