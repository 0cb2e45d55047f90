/*
 * Integration tests for the SyleZo auth library, most of them run against a real Kestrel host on a
 * loopback port. `Settings` builds the in-memory configuration, `StartApp` wires the memory cache,
 * the auth services and JWT bearer authentication from that configuration, and `Client` and
 * `Token` produce HTTP clients and access tokens that the host will accept. Tests that need no
 * HTTP pipeline build a bare `ServiceCollection` instead. Everything shares the static
 * `SecretKey`, so all hosts started in one run sign and verify user tokens and app tokens with the
 * same key.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text.Json;
using Microsoft.AspNetCore.Authentication.JwtBearer;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Options;
using SyleZo.Core.Auth;
using SyleZo.Core.Caching.Extensions;
using SyleZo.Core.Exceptions;
using Xunit;
using AppContext = SyleZo.Core.Auth.AppContext;

namespace SyleZo.Core.Tests;

public class AuthTests
{
    /// <summary>
    /// Sixty-four random bytes, Base64-encoded, regenerated on each test run. Because the field is
    /// static, every host and every `JwtOptions` built in the same process uses this same key, so a
    /// token issued by one of them validates in the others.
    /// </summary>
    public static readonly string SecretKey = Convert.ToBase64String(RandomNumberGenerator.GetBytes(64));

    /// <summary>
    /// Returns the baseline configuration with JWT, blacklist, token-version, auto-refresh with
    /// rotation, app-token HMAC signing and the app-token IP whitelist all switched on. Each
    /// `extra` pair is written through the indexer, so it replaces a default of the same key or
    /// adds a new one. For example, `("Jwt:SecretKey", "my-secret-key")` overrides only the key.
    /// </summary>
    public static Dictionary<string, string?> Settings(params (string Key, string Value)[] extra)
    {
        var settings = new Dictionary<string, string?>
        {
            ["Jwt:SecretKey"] = SecretKey,
            ["Jwt:Issuer"] = "tests",
            ["Jwt:Audience"] = "tests",
            ["TokenBlacklist:Enabled"] = "true",
            ["TokenBlacklist:EnableUserTokenVersion"] = "true",
            ["TokenAutoRefresh:Enabled"] = "true",
            ["TokenAutoRefresh:RotateRefreshToken"] = "true",
            ["AppToken:SigningAlgorithm"] = "HmacSha256",
            ["AppToken:SecretKey"] = SecretKey,
            ["AppTokenMiddleware:ValidateIpWhitelist"] = "true",
            ["AuthServices:EnableAppToken"] = "true"
        };
        // Indexer assignment, not `Add`, so an override of an existing key does not throw.
        foreach (var (key, value) in extra) settings[key] = value;
        return settings;
    }

    /// <summary>A user's app: memory cache, the library's auth services, its own JWT bearer authentication.</summary>
    public static async Task<WebApplication> StartApp(Action<WebApplication> map, Dictionary<string, string?>? settings = null, Action<IServiceCollection>? services = null)
    {
        // `CreateBuilder` with no arguments, so the only test-specific configuration is the
        // in-memory collection added below.
        var builder = WebApplication.CreateBuilder();
        // Port 0 lets the OS pick a free port. The bound address is known only after `StartAsync`,
        // which is why `Client` reads `app.Urls` from a started app.
        builder.WebHost.UseUrls("http://127.0.0.1:0");
        // Added before the library's registration so that `AddSyleZoAuthServices` and the `Jwt`
        // section read below see these values.
        builder.Configuration.AddInMemoryCollection(settings ?? Settings());
        builder.Services.AddSyleZoMemoryCache();
        builder.Services.AddSyleZoAuthServices(builder.Configuration, o => o.EnableAppToken = true);
        // Bearer validation is built from the same `Jwt` section the library's generator uses, so
        // tokens from `IJwtGenerator` pass this host's authentication.
        var jwt = builder.Configuration.GetSection(JwtOptions.SectionName).Get<JwtOptions>()!;
        builder.Services.AddAuthentication(JwtBearerDefaults.AuthenticationScheme)
            .AddJwtBearer(o => o.TokenValidationParameters = JwtHelper.CreateValidationParameters(jwt));
        // Runs after the library's registrations, so registrations made by a test come later in
        // the collection.
        services?.Invoke(builder.Services);

        var app = builder.Build();
        // Middleware and endpoints are mapped after `Build` and before `StartAsync`, the only
        // window in which a `WebApplication` accepts them.
        map(app);
        await app.StartAsync();
        return app;
    }

    /// <summary>
    /// Points at the first bound URL of a started app, and adds a Bearer header only when a token
    /// is given. With no token, the requests are anonymous.
    /// </summary>
    public static HttpClient Client(WebApplication app, string? token = null)
    {
        var client = new HttpClient { BaseAddress = new Uri(app.Urls.First()) };
        if (token != null) client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", token);
        return client;
    }

    /// <summary>
    /// Issues an access token through the host's own registered generator and options. The user
    /// name is "user-" plus the first four characters of `userId`, so an id shorter than four
    /// characters makes the range throw. For example, a Guid starting "3f2a" gives "user-3f2a".
    /// </summary>
    private static string Token(IServiceProvider services, string userId, string[]? roles = null, string[]? permissions = null, string? tenantId = null) =>
        services.GetRequiredService<IJwtGenerator>().GenerateAccessToken(userId, "user-" + userId[..4],
            services.GetRequiredService<IOptions<JwtOptions>>().Value, tenantId, roles, permissions);

    [Fact]
    public void A1_IssueAndValidateUserTokens()
    {
        var options = new JwtOptions { SecretKey = SecretKey, Issuer = "i", Audience = "a" };
        var userId = Guid.NewGuid().ToString();
        var token = JwtHelper.GenerateAccessToken(userId, "alice", options, roles: ["admin"], permissions: ["orders:read"]);

        // A round trip with the same options: validation succeeds, and the user id and token kind
        // can be read back from the token.
        var result = JwtHelper.ValidateTokenWithResult(token, options);
        Assert.True(result.IsValid);
        Assert.Equal(userId, JwtHelper.GetUserId(token));
        Assert.True(JwtHelper.IsAccessToken(token));
        Assert.False(JwtHelper.IsRefreshToken(token));

        // Swaps the second-to-last character, which lies in the signature segment, between 'A' and
        // another letter, and keeps the last character. The last Base64url character of a
        // signature can carry unused padding bits, so changing it might leave the decoded bytes
        // the same. The second-to-last character always changes them.
        var flipped = token[..^2] + (token[^2] == 'A' ? 'B' : 'A') + token[^1];
        Assert.Equal("INVALID_SIGNATURE", JwtHelper.ValidateTokenWithResult(flipped, options).Error);
        // Same key and issuer, different audience, so the failure can only come from the audience
        // check.
        var otherAudience = new JwtOptions { SecretKey = SecretKey, Issuer = "i", Audience = "elsewhere" };
        Assert.Equal("INVALID_AUDIENCE", JwtHelper.ValidateTokenWithResult(token, otherAudience).Error);

        using var rsa = RSA.Create(2048);
        var rsaOptions = new JwtOptions
        {
            SigningAlgorithm = JwtSigningAlgorithm.RS256,
            RsaPrivateKey = rsa.ExportRSAPrivateKeyPem(),
            RsaPublicKey = rsa.ExportSubjectPublicKeyInfoPem()
        };
        // PEM-encoded RSA keys pass key validation.
        Assert.True(rsaOptions.ValidateKey().IsValid);
        var bareRsa = new JwtOptions
        {
            SigningAlgorithm = JwtSigningAlgorithm.RS256,
            RsaPrivateKey = Convert.ToBase64String(rsa.ExportRSAPrivateKey()),
            RsaPublicKey = Convert.ToBase64String(rsa.ExportSubjectPublicKeyInfo())
        };
        // The same key material as bare Base64 DER, without PEM armour, is expected to fail
        // validation.
        Assert.False(bareRsa.ValidateKey().IsValid);
        // An RS256 token signed with the private key and verified with the public key, issued
        // through the overload that takes no user name.
        Assert.True(JwtHelper.ValidateTokenWithResult(JwtHelper.GenerateAccessToken(userId, rsaOptions), rsaOptions).IsValid);

        // A short readable passphrase rates Weak, 64 random bytes rate Strong, and options holding
        // the weak key fail `ValidateKey`.
        Assert.Equal(KeyStrength.Weak, JwtKeyValidator.AnalyzeStrength("my-secret-key").Strength);
        Assert.Equal(KeyStrength.Strong, JwtKeyValidator.AnalyzeStrength(Convert.ToBase64String(RandomNumberGenerator.GetBytes(64))).Strength);
        Assert.False(new JwtOptions { SecretKey = "my-secret-key" }.ValidateKey().IsValid);
    }

    [Fact]
    public async Task A1_HostStartsWithDefaultSettings_AndRejectsABadJwtSection()
    {
        // The block disposes the first host before the second is attempted, so they never run at
        // the same time.
        await using (var app = await StartApp(_ => { }))
        {
            Assert.NotNull(app.Services.GetRequiredService<IJwtGenerator>());
        }

        // A weak `Jwt:SecretKey` is expected to make host startup throw an options validation
        // error, not to fail later on the first request.
        await Assert.ThrowsAsync<Microsoft.Extensions.Options.OptionsValidationException>(() =>
            StartApp(_ => { }, Settings(("Jwt:SecretKey", "my-secret-key"))));
    }

    [Fact]
    public async Task A2_CurrentUserComesFromTheBearerToken()
    {
        // Only `UseAuthentication` is added, with no authorization middleware. `/me` therefore
        // answers anonymous callers too, and shows what `ICurrentUser` derives from the bearer
        // principal.
        await using var app = await StartApp(a =>
        {
            a.UseAuthentication();
            a.MapGet("/me", (ICurrentUser user) => new
            {
                user.IsAuthenticated,
                user.UserId,
                user.Roles,
                user.Permissions,
                user.TenantId,
                IsAdmin = user.IsInRole("admin")
            });
        });
        var userId = Guid.NewGuid();
        var tenantId = Guid.NewGuid();
        var token = Token(app.Services, userId.ToString(), ["admin"], ["orders:read"], tenantId.ToString());

        // Minimal APIs serialise with camelCase names, hence the lower-case property names below.
        var me = await Client(app, token).GetFromJsonAsync<JsonElement>("/me");
        Assert.True(me.GetProperty("isAuthenticated").GetBoolean());
        Assert.Equal(userId, me.GetProperty("userId").GetGuid());
        Assert.Equal(tenantId, me.GetProperty("tenantId").GetGuid());
        Assert.Equal(["admin"], me.GetProperty("roles").EnumerateArray().Select(r => r.GetString()));
        Assert.Equal("orders:read", me.GetProperty("permissions")[0].GetString());
        Assert.True(me.GetProperty("isAdmin").GetBoolean());

        // Without a token the endpoint still returns 200, and the expected `isAuthenticated` is
        // false.
        var anonymous = await Client(app).GetFromJsonAsync<JsonElement>("/me");
        Assert.False(anonymous.GetProperty("isAuthenticated").GetBoolean());
    }

    [Fact]
    public void A2_IsInRoleReadsTheLibrarysRoleClaim()
    {
        // The claim type is written out literally, so this test pins the exact claim name that
        // `IsInRole` reads.
        var identity = new System.Security.Claims.ClaimsIdentity([new System.Security.Claims.Claim("etur:role", "auditor")], "test");
        // There is no `HttpContext` here. The principal is set through the ambient context for as
        // long as the `using` lives, and `ICurrentUser` is expected to read it from there.
        using var ambient = AmbientUserContext.SetPrincipal(new System.Security.Claims.ClaimsPrincipal(identity));
        var services = new ServiceCollection().AddSyleZoMemoryCache().AddSyleZoAuthServices();
        using var provider = services.BuildServiceProvider();
        using var scope = provider.CreateScope();
        Assert.True(scope.ServiceProvider.GetRequiredService<ICurrentUser>().IsInRole("auditor"));
    }

    [Fact]
    public async Task A3_AttributesOnEndpointsBecomeAuthorizationChecks()
    {
        // Each endpoint carries one kind of authorization attribute. `reader` (role "manager",
        // permission "orders:read") must pass all four checked paths, and `nobody` (role "guest",
        // "orders:delete") must fail them. `/define` passes `reader` only through the "manager"
        // role required by the registered `SecurityDefinition`.
        await using var app = await StartApp(a =>
        {
            a.UseAuthentication();
            a.UseAuthorization();
            a.MapGet("/orders", [Permission("orders:read")] () => "orders");
            a.MapGet("/resource", [ResourceAuthorize("orders", ResourceOperation.Read)] () => "resource");
            a.MapGet("/define", [SecurityDefine("orders.export")] () => "define");
            a.MapGet("/admin", [Role("admin")] () => "admin");
            // `reader` holds only one of the two listed permissions and still gets 200, so the
            // test expects any one listed permission to suffice.
            a.MapGet("/app-authorize", [AppAuthorize(Permissions = "orders:write, orders:read")] () => "any");
        }, services: s => s.AddSecurityDefinitions(p => p.AddDefinition(new SecurityDefinition
        {
            DefineId = "orders.export",
            RequiredRoles = ["manager"]
        })));

        var reader = Client(app, Token(app.Services, Guid.NewGuid().ToString(), ["manager"], ["orders:read"]));
        var nobody = Client(app, Token(app.Services, Guid.NewGuid().ToString(), ["guest"], ["orders:delete"]));
        var admin = Client(app, Token(app.Services, Guid.NewGuid().ToString(), ["admin"]));

        foreach (var path in new[] { "/orders", "/resource", "/define", "/app-authorize" })
        {
            Assert.Equal(HttpStatusCode.OK, (await reader.GetAsync(path)).StatusCode);
            Assert.Equal(HttpStatusCode.Forbidden, (await nobody.GetAsync(path)).StatusCode);
        }

        // With no token the request is expected to get 401, not 403.
        Assert.Equal(HttpStatusCode.Unauthorized, (await Client(app).GetAsync("/orders")).StatusCode);
        Assert.Equal(HttpStatusCode.OK, (await admin.GetAsync("/admin")).StatusCode);
        Assert.Equal(HttpStatusCode.Forbidden, (await reader.GetAsync("/admin")).StatusCode);

        // With the bypass switched off, a super administrator needs the resource permission too
        await using var strict = await StartApp(a =>
        {
            a.UseAuthentication();
            a.UseAuthorization();
            a.MapGet("/resource", [ResourceAuthorize("orders", ResourceOperation.Read)] () => "resource");
        }, Settings(("Authorization:EnableSuperAdminBypass", "false")));
        // This token carries only the super-admin claim, with no roles or permissions.
        var superAdmin = Client(strict, strict.Services.GetRequiredService<IJwtGenerator>().GenerateAccessToken(Guid.NewGuid().ToString(),
            strict.Services.GetRequiredService<IOptions<JwtOptions>>().Value, [new System.Security.Claims.Claim(SyleZoClaimTypes.IsSuperAdmin, "true")]));
        Assert.Equal(HttpStatusCode.Forbidden, (await superAdmin.GetAsync("/resource")).StatusCode);
    }

    [Fact]
    public async Task A4_RevokedTokensAreRefusedByTheBlacklistMiddleware()
    {
        await using var app = await StartApp(a =>
        {
            // `UseSyleZoAuth` is the only middleware call here, so it is expected to include
            // authentication and the token-blacklist check.
            a.UseSyleZoAuth();
            a.MapGet("/ping", () => "pong");
        });
        // The scope is created directly on the root provider, so the blacklist service shares the
        // host's singleton memory cache.
        var blacklist = app.Services.CreateScope().ServiceProvider.GetRequiredService<ITokenBlacklistService>();
        var userId = Guid.NewGuid().ToString();

        var revoked = Token(app.Services, userId);
        // Revoking a single token is expected to produce 401 with a JSON body of code 2003 and
        // `error` set to true.
        await blacklist.RevokeAsync(revoked);
        var response = await Client(app, revoked).GetAsync("/ping");
        Assert.Equal(HttpStatusCode.Unauthorized, response.StatusCode);
        var body = await response.Content.ReadFromJsonAsync<JsonElement>();
        Assert.Equal((2003, true), (body.GetProperty("code").GetInt32(), body.GetProperty("error").GetBoolean()));

        var older = Token(app.Services, userId); // issued in the revoke's own second
        // User-wide revocation is expected to refuse every token issued up to the revocation time,
        // at one-second resolution. `older` falls in that second, and the 1100 ms wait guarantees
        // that `newer` is issued in a later second and passes.
        await blacklist.RevokeAllUserTokensAsync(userId);
        await Task.Delay(1100);
        var newer = Token(app.Services, userId);

        response = await Client(app, older).GetAsync("/ping");
        Assert.Equal(HttpStatusCode.Unauthorized, response.StatusCode);
        // A user-wide revocation reports code 2004, which tells it apart from the 2003 of a single
        // revoked token.
        Assert.Equal(2004, (await response.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("code").GetInt32());
        Assert.Equal(HttpStatusCode.OK, (await Client(app, newer).GetAsync("/ping")).StatusCode);
    }

    [Fact]
    public async Task A5_RefreshTokensRotateAndAutoRefreshSetsANewAccessToken()
    {
        await using var app = await StartApp(a =>
        {
            a.UseSyleZoAuth();
            a.MapGet("/ping", () => "pong");
        }, Settings(("Jwt:AccessTokenLifetimeSeconds", "120")));
        var scope = app.Services.CreateScope().ServiceProvider;
        var refresh = scope.GetRequiredService<ITokenRefreshService>();
        var userId = Guid.NewGuid().ToString();

        // Registers "rt-1" for the user with a five-minute lifetime. The first refresh returns a
        // new access token for the same user plus a new refresh token, and because rotation is on,
        // "rt-1" is refused afterwards.
        await refresh.StoreAsync("rt-1", userId, TimeSpan.FromMinutes(5));
        var first = await refresh.RefreshAsync("rt-1");
        Assert.True(first.Success);
        Assert.Equal(userId, JwtHelper.GetUserId(first.AccessToken!));
        Assert.False(string.IsNullOrEmpty(first.RefreshToken));
        Assert.False((await refresh.RefreshAsync("rt-1")).Success);

        var request = new HttpRequestMessage(HttpMethod.Get, "/ping");
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", first.AccessToken);
        // The auto-refresh middleware is expected to read the refresh token from this header and
        // return a new access token, and a rotated refresh token, in response headers.
        request.Headers.Add(TokenAutoRefreshMiddleware.RefreshTokenHeader, first.RefreshToken);
        var response = await Client(app).SendAsync(request);
        Assert.True(response.Headers.TryGetValues(TokenAutoRefreshMiddleware.NewAccessTokenHeader, out var newAccess));
        Assert.True(JwtHelper.IsAccessToken(newAccess!.Single()));
        var rotated = response.Headers.GetValues(TokenAutoRefreshMiddleware.NewRefreshTokenHeader).Single();

        // Revoking all of the user's refresh tokens also covers the one issued by the middleware,
        // so it neither validates nor refreshes.
        await refresh.RevokeAllUserTokensAsync(userId);
        Assert.False((await refresh.ValidateAsync(rotated)).IsValid);
        Assert.False((await refresh.RefreshAsync(rotated)).Success);
    }

    [Fact]
    public async Task A6_AppTokensPassUseAppTokenAndSetTheAppContext()
    {
        await using var app = await StartApp(a =>
        {
            a.UseAppToken();
            // Reads the calling app three ways: the static `AppContext`, the injected accessor,
            // and `HttpContext.Items["AppId"]`. The expected "billing|Billing|billing|True" shows
            // that the middleware fills all three and that the token's scopes reach `HasScope`.
            a.MapGet("/app", (HttpContext http, IAppContextAccessor accessor) =>
                $"{AppContext.AppId}|{accessor.Current?.AppName}|{http.Items["AppId"]}|{AppContext.HasScope("orders")}");
            a.MapGet("/open", [AppAllowAnonymous] () => "open");
        });
        var options = app.Services.GetRequiredService<IOptions<AppTokenOptions>>().Value;
        var token = app.Services.GetRequiredService<IAppTokenGenerator>().GenerateToken(
            new AppInfo { AppId = "billing", AppName = "Billing", Scopes = ["orders"], AllowedIps = ["127.0.0.1"] }, options);

        var client = Client(app);
        client.DefaultRequestHeaders.Add("x-app-token", token);
        Assert.Equal("billing|Billing|billing|True", await client.GetStringAsync("/app"));

        // With no `x-app-token` header the expected result is 401 with code 2001.
        var none = await Client(app).GetAsync("/app");
        Assert.Equal(HttpStatusCode.Unauthorized, none.StatusCode);
        var noneBody = await none.Content.ReadFromJsonAsync<JsonElement>();
        Assert.Equal((2001, true), (noneBody.GetProperty("code").GetInt32(), noneBody.GetProperty("error").GetBoolean()));

        var bad = Client(app);
        // The last three characters are replaced, breaking the signature. The expected code is
        // 2003.
        bad.DefaultRequestHeaders.Add("x-app-token", token[..^3] + "abc");
        var badResponse = await bad.GetAsync("/app");
        Assert.Equal(2003, (await badResponse.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("code").GetInt32());

        var elsewhere = Client(app);
        elsewhere.DefaultRequestHeaders.Add("x-app-token", AppTokenHelper.GenerateToken(new AppInfo { AppId = "x", AllowedIps = ["10.9.9.9"] }, options));
        Assert.Equal(HttpStatusCode.Forbidden, (await elsewhere.GetAsync("/app")).StatusCode);

        // `[AppAllowAnonymous]` lets the request through with no app token.
        Assert.Equal("open", await Client(app).GetStringAsync("/open"));
    }

    [Fact]
    public async Task A7_LoginLockout()
    {
        var services = new ServiceCollection().AddSyleZoMemoryCache().AddSyleZoAuthServices();
        await using var provider = services.BuildServiceProvider();
        var lockout = provider.GetRequiredService<ILoginLockoutService>();
        // Five failures are enough to lock the account under the default options, and
        // `UnlockAsync` clears the lock at once.
        for (var i = 0; i < 5; i++) await lockout.RecordFailureAsync("alice");
        Assert.True((await lockout.IsLockedAsync("alice")).IsLocked);
        await lockout.UnlockAsync("alice");
        Assert.False((await lockout.IsLockedAsync("alice")).IsLocked);

        var redis = new ServiceCollection().AddSyleZoRedisCache(o =>
        {
            o.Type = "Redis";
            o.ConnectionString = TestSettings.Redis;
            // A random key prefix keeps this run's lockout keys apart from other runs on the same
            // Redis.
            o.KeyPrefix = "t" + Guid.NewGuid().ToString("N")[..8];
        }).AddSyleZoAuthServices();
        await using var redisProvider = redis.BuildServiceProvider();
        var redisLockout = redisProvider.GetRequiredService<ILoginLockoutService>();
        for (var i = 0; i < 5; i++) await redisLockout.RecordFailureAsync("bob");
        var (locked, remaining) = await redisLockout.IsLockedAsync("bob");
        Assert.True(locked);
        Assert.InRange(remaining!.Value.TotalMinutes, 13, 17); // 15 minutes with the cache's expiry jitter
    }

    /// <summary>
    /// Test double that records every (target, code) pair instead of delivering it. Email and SMS
    /// both append to the same list, so tests can read the generated code back.
    /// </summary>
    public class RecordingSender : IVerificationCodeSender
    {
        public readonly List<(string Target, string Code)> Sent = [];

        public Task SendEmailCodeAsync(string email, string code, string? templateId = null, CancellationToken cancellationToken = default)
        {
            Sent.Add((email, code));
            return Task.CompletedTask;
        }

        public Task SendSmsCodeAsync(string phone, string code, string? templateId = null, CancellationToken cancellationToken = default)
        {
            Sent.Add((phone, code));
            return Task.CompletedTask;
        }
    }

    [Fact]
    public async Task A8_VerificationCodes()
    {
        var sender = new RecordingSender();
        var services = new ServiceCollection().AddSyleZoMemoryCache().AddSyleZoAuthServices().AddSingleton<IVerificationCodeSender>(sender);
        await using var provider = services.BuildServiceProvider();
        var codes = provider.CreateScope().ServiceProvider.GetRequiredService<IVerificationCodeService>();

        // `SendAsync` returns the code it generated and hands the same code to the sender once.
        var code = await codes.SendAsync("sms", "13800000000");
        Assert.Equal(("13800000000", code), sender.Sent.Single());
        Assert.True(await codes.ValidateAsync("sms", "13800000000", code));
        // A code is accepted once. The second check of the same code fails.
        Assert.False(await codes.ValidateAsync("sms", "13800000000", code));
        // A resend to the same target straight after a send is expected to be rate-limited.
        await Assert.ThrowsAsync<RateLimitException>(() => codes.SendAsync("sms", "13800000000"));

        var second = await codes.GenerateAsync("email", "a@b.c", TimeSpan.FromSeconds(2));
        // After five wrong tries, even the correct code is refused.
        for (var i = 0; i < 5; i++) Assert.False(await codes.ValidateAsync("email", "a@b.c", "wrong!"));
        Assert.False(await codes.ValidateAsync("email", "a@b.c", second));

        // A wrong try keeps the code's own lifetime
        var third = await codes.GenerateAsync("email", "c@d.e", TimeSpan.FromSeconds(1));
        // The code lives 1 s, and the wait is 1.3 s. A wrong try must not extend the code's
        // lifetime, so by then the code no longer exists.
        Assert.False(await codes.ValidateAsync("email", "c@d.e", "wrong!"));
        await Task.Delay(1300);
        Assert.False(await codes.ExistsAsync("email", "c@d.e"));
    }

    [Fact]
    public async Task A9_PasswordPolicy()
    {
        var services = new ServiceCollection().AddSyleZoMemoryCache().AddSyleZoAuthServices();
        await using var provider = services.BuildServiceProvider();
        var validator = provider.GetRequiredService<IPasswordValidator>();

        var weak = validator.Validate("abc");
        Assert.False(weak.IsValid);
        // "abc" is expected to fail with an error that contains the given substring.
        Assert.Contains(weak.Errors, e => e.Contains("长度"));
        var strong = await validator.ValidateAsync("Tr0ub4dor&3x!");
        Assert.True(strong.IsValid);
        // The score of a strong password is expected to lie between 1 and 100.
        Assert.InRange(strong.Score, 1, 100);

        // Builds a registry from the four rule classes directly, outside DI, with a context built
        // from the configured validator options.
        var registry = new PasswordRuleRegistry();
        registry.RegisterRange([new PasswordLengthRule(), new PasswordCharacterTypeRule(), new PasswordUniqueCharsRule(), new PasswordBlacklistRule()]);
        var context = new PasswordValidationContext(provider.GetRequiredService<IOptions<PasswordValidatorOptions>>().Value);
        // At least one rule rejects "abc", and every rule accepts the strong password.
        Assert.Contains(registry.GetRules(), r => !r.Validate("abc", context).IsValid);
        Assert.All(registry.GetRules(), r => Assert.True(r.Validate("Tr0ub4dor&3x!", context).IsValid));
    }
}
