// SyleZo.Core 的示例与启动入口：每个模块以其 AddXxx/UseXxx 调用和 appsettings.json 配置节接入
using Microsoft.AspNetCore.Authentication.JwtBearer;
using Microsoft.Extensions.Options;
using SyleZo.Core.Auth;
using SyleZo.Core.BackgroundJobs;
using SyleZo.Core.Caching;
using SyleZo.Core.Caching.Extensions;
using SyleZo.Core.DependencyInjection.Extensions;
using SyleZo.Core.EventBus;
using SyleZo.Core.Features;
using SyleZo.Core.Logging;
using SyleZo.Core.Mapping;
using SyleZo.Core.MultiTenancy;
using SyleZo.Core.RateLimiting;
using SyleZo.Core.Resilience;
using SyleZo.Core.Security;
using SyleZo.Core.Security.Encryption;
using SyleZo.Core.Serialization;

var builder = WebApplication.CreateBuilder(args);

// JSON（配置节 "JsonSerialization"）：JSON 静态类与最小 API 的序列化选项
builder.Services.AddJsonSerialization(builder.Configuration);
builder.Services.AddSyleZoJson();

// 按标记接口（ISingleton/IScoped/ITransient）扫描注册本程序集的服务；对象映射（配置节 "Mapping"）
builder.Services.AddSyleZoDependencies(typeof(Program).Assembly);
builder.Services.AddSyleZoObjectMapper();

// 缓存（配置节 "Cache"）
builder.Services.AddSyleZoCache();
builder.Services.AddHealthChecks().AddCacheHealthCheck();

// 事件总线（配置节 "EventBus"，需要 RabbitMQ）、弹性执行（"Resilience"）、后台任务（"BackgroundJobs"）
builder.Services.AddSyleZoEventBus();
builder.Services.AddSyleZoResilience();
builder.Services.AddSyleZoBackgroundJobs();

// 安全（配置节 "Security"、"DataMasking"、"PasswordHasher"）：数据脱敏、字段加密、密码哈希
builder.Services.AddSyleZoSecurity();

// 认证授权（配置节 "Jwt"、"TokenBlacklist"、"LoginLockout" 等）与应用自己的 JWT Bearer 认证
builder.Services.AddSyleZoAuthServices(builder.Configuration);
// Validation parameters are built once, here, from the same "Jwt" section the auth services read;
// a missing section falls back to default JwtOptions instead of null.
var jwtOptions = builder.Configuration.GetSection(JwtOptions.SectionName).Get<JwtOptions>() ?? new JwtOptions();
builder.Services.AddAuthentication(JwtBearerDefaults.AuthenticationScheme)
    .AddJwtBearer(o => o.TokenValidationParameters = JwtHelper.CreateValidationParameters(jwtOptions));

// 多租户（配置节 "MultiTenancy"，租户数据来自应用自己的 ITenantStore）、限流（"RateLimiting"）、功能开关（"Features"）
builder.Services.AddSyleZoMultiTenancy();
builder.Services.AddSingleton<ITenantStore, ExampleTenantStore>();
builder.Services.AddSyleZoRateLimiting();
builder.Services.AddSyleZoFeatures(builder.Configuration);

var app = builder.Build();
// The static Log writes through this factory, which exists only once the container is built.
Log.LoggerFactory = app.Services.GetRequiredService<ILoggerFactory>();

app.UseRateLimiter();
app.UseSyleZoAuth();
// UseAuthentication has to come before UseAuthorization, or the Permission checks see an anonymous
// user.
app.UseAuthentication();
app.UseMultiTenancy();
app.UseAuthorization();

// 演示用户：alice 有 orders:read 权限，bob 没有；密码哈希在启动时生成
var hasher = app.Services.GetRequiredService<IPasswordHasher>();
// Hashed once at startup and shared, so every demo user has the same password.
var demoHash = hasher.HashPassword("Passw0rd!");
var users = new Dictionary<string, (Guid Id, string[] Permissions)>
{
    ["alice"] = (Guid.Parse("8a3f1c52-0d4e-4b8e-9a57-1f2c3d4e5f60"), ["orders:read"]),
    ["bob"] = (Guid.Parse("5b6c7d8e-9f01-4a2b-8c3d-4e5f60718293"), [])
};

// 登录：密码经 IPasswordHasher 校验，失败次数由 ILoginLockoutService 计数，成功后由 IJwtGenerator 签发 Token
app.MapPost("/auth/sign-in", [IpRateLimit] async (SignIn request, ILoginLockoutService lockout, IJwtGenerator jwt, IOptions<JwtOptions> options) =>
{
    var (locked, remaining) = await lockout.IsLockedAsync(request.UserName);
    if (locked)
    {
        // remaining may be null, which gives a null remainingSeconds; the cast drops fractions, so
        // 89.7 s becomes 89.
        return Results.Json(new { message = "账号已锁定", remainingSeconds = (int?)remaining?.TotalSeconds }, statusCode: StatusCodes.Status423Locked);
    }

    // An unknown name and a wrong password give the same 401, and both count a failure for that
    // name.
    if (!users.TryGetValue(request.UserName, out var user) || !hasher.VerifyPassword(request.Password, demoHash))
    {
        var failures = await lockout.RecordFailureAsync(request.UserName);
        return Results.Json(new { message = "用户名或密码错误", failures }, statusCode: StatusCodes.Status401Unauthorized);
    }

    // Clears earlier failures so they don't count towards a later lockout.
    await lockout.ResetAsync(request.UserName);
    var token = jwt.GenerateAccessToken(user.Id.ToString(), request.UserName, options.Value, permissions: user.Permissions);
    return Results.Ok(new { accessToken = token });
});

// 受保护端点：需要 orders:read 权限，返回当前用户
app.MapGet("/orders", [Permission("orders:read")] (ICurrentUser user) =>
    new { user.UserId, user.UserName, user.Permissions });

// 登出：撤销当前请求携带的 Token
app.MapPost("/auth/sign-out", async (HttpContext http, ITokenBlacklistService blacklist) =>
{
    var token = JwtHelper.ExtractTokenFromHeader(http.Request.Headers.Authorization);
    // Also reached when the Authorization header has no extractable token.
    if (string.IsNullOrEmpty(token))
    {
        return Results.Unauthorized();
    }

    await blacklist.RevokeAsync(token);
    return Results.NoContent();
}).RequireAuthorization();

// 通过 ICache.GetOrSetAsync 读取一个值（首次调用时由工厂生成并缓存）
app.MapGet("/", async (ICache cache) =>
    new { startedAt = await cache.GetOrSetAsync("example:started-at", () => Task.FromResult(DateTimeOffset.UtcNow), TimeSpan.FromMinutes(10)) });

app.MapHealthChecks("/health");

app.Run();

/// <summary>登录请求</summary>
internal record SignIn(string UserName, string Password);

/// <summary>示例租户存储（应用自己的租户数据，这里只有一个内存中的演示租户）</summary>
internal sealed class ExampleTenantStore : ITenantStore
{
    private static readonly TenantInfo Demo = new() { Id = Guid.Parse("3f2b8c1d-6e4a-4f7b-9c0d-1a2b3c4d5e6f"), Name = "Demo", Code = "demo" };

    /// <summary>
    /// Compares against the default lowercase Guid format; an uppercase or braced id finds nothing.
    /// </summary>
    public Task<TenantInfo?> GetByIdAsync(string tenantId) => Task.FromResult(tenantId == Demo.Id.ToString() ? Demo : null);

    public Task<TenantInfo?> GetByCodeAsync(string code) => Task.FromResult(code == Demo.Code ? Demo : null);

    /// <summary>
    /// Only the demo tenant counts as active; any other id is inactive.
    /// </summary>
    public Task<bool> IsActiveAsync(string tenantId) => Task.FromResult(tenantId == Demo.Id.ToString());
}
