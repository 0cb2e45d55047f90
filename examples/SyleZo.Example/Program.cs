// SyleZo.Core 的示例与启动入口：每个模块以其 AddXxx/UseXxx 调用和 appsettings.json 配置节接入
using SyleZo.Core.Caching;
using SyleZo.Core.Caching.Extensions;
using SyleZo.Core.Logging;
using SyleZo.Core.Serialization;

var builder = WebApplication.CreateBuilder(args);

// JSON（配置节 "JsonSerialization"）：JSON 静态类与最小 API 的序列化选项
builder.Services.AddJsonSerialization(builder.Configuration);
builder.Services.AddSyleZoJson();

// 缓存（配置节 "Cache"）
builder.Services.AddSyleZoCache();
builder.Services.AddHealthChecks().AddCacheHealthCheck();

var app = builder.Build();
Log.LoggerFactory = app.Services.GetRequiredService<ILoggerFactory>();

// 通过 ICache.GetOrSetAsync 读取一个值（首次调用时由工厂生成并缓存）
app.MapGet("/", async (ICache cache) =>
    new { startedAt = await cache.GetOrSetAsync("example:started-at", () => Task.FromResult(DateTimeOffset.UtcNow), TimeSpan.FromMinutes(10)) });

app.MapHealthChecks("/health");

app.Run();
