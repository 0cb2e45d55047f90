using Xunit;

// Library state is process-wide (Log, JSON provider, SnowflakeId, UnifyContext): run tests one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SyleZo.Core.Tests;

/// <summary>
/// Server addresses for tests, from environment variables; defaults are the local servers.
/// </summary>
public static class TestSettings
{
    public static string Redis => Environment.GetEnvironmentVariable("SYLEZO_TEST_REDIS") ?? "127.0.0.1:6379";

    public static string RabbitMq => Environment.GetEnvironmentVariable("SYLEZO_TEST_RABBITMQ") ?? "amqp://guest:guest@127.0.0.1:5672/";
}
