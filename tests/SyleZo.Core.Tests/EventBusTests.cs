using System.Collections.Concurrent;
using System.Text;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Options;
using RabbitMQ.Client;
using SyleZo.Core.Caching;
using SyleZo.Core.Caching.Extensions;
using SyleZo.Core.EventBus;
using Xunit;

namespace SyleZo.Core.Tests;

public record OrderCreated(string OrderNo) : IIntegrationEvent
{
    public string EventId { get; init; } = Guid.NewGuid().ToString("N");
    public DateTime OccurredAt { get; init; } = DateTime.UtcNow;
    public string Source { get; init; } = "tests";
}

public record FlakyEvent(string Name) : IIntegrationEvent
{
    public string EventId { get; init; } = Guid.NewGuid().ToString("N");
    public DateTime OccurredAt { get; init; } = DateTime.UtcNow;
    public string Source { get; init; } = "tests";
}

public record PoisonEvent(string Name) : IIntegrationEvent
{
    public string EventId { get; init; } = Guid.NewGuid().ToString("N");
    public DateTime OccurredAt { get; init; } = DateTime.UtcNow;
    public string Source { get; init; } = "tests";
}

public record InterruptedEvent(string Name) : IIntegrationEvent
{
    public string EventId { get; init; } = Guid.NewGuid().ToString("N");
    public DateTime OccurredAt { get; init; } = DateTime.UtcNow;
    public string Source { get; init; } = "tests";
}

public class EventRecorder
{
    public readonly ConcurrentQueue<(string Event, object Handler)> Calls = new();

    public int Count(string name) => Calls.Count(c => c.Event == name);
}

public class OrderCreatedHandler(EventRecorder recorder) : IIntegrationEventHandler<OrderCreated>
{
    public Task HandleAsync(OrderCreated @event, CancellationToken cancellationToken = default)
    {
        recorder.Calls.Enqueue((@event.OrderNo, this));
        return Task.CompletedTask;
    }
}

public class FlakyHandler(EventRecorder recorder) : IIntegrationEventHandler<FlakyEvent>
{
    public Task HandleAsync(FlakyEvent @event, CancellationToken cancellationToken = default)
    {
        recorder.Calls.Enqueue((@event.Name, this));
        return recorder.Count(@event.Name) <= 2 ? throw new InvalidOperationException("flaky") : Task.CompletedTask;
    }
}

public class PoisonHandler(EventRecorder recorder) : IIntegrationEventHandler<PoisonEvent>
{
    public Task HandleAsync(PoisonEvent @event, CancellationToken cancellationToken = default)
    {
        recorder.Calls.Enqueue((@event.Name, this));
        throw new InvalidOperationException("poison");
    }
}

public class InterruptedHandler(EventRecorder recorder) : IIntegrationEventHandler<InterruptedEvent>
{
    public async Task HandleAsync(InterruptedEvent @event, CancellationToken cancellationToken = default)
    {
        recorder.Calls.Enqueue((@event.Name, this));
        // The first delivery stops as at shutdown, so its message is left unacked
        await Task.Yield();
        if (recorder.Count(@event.Name) == 1) throw new OperationCanceledException();
    }
}

public class EventBusTests
{
    private static string Unique(string name) => $"t.{name}.{Guid.NewGuid():N}"[..30];

    private static async Task<(IConnection Connection, IChannel Channel)> Broker()
    {
        var connection = await new ConnectionFactory { Uri = new Uri(TestSettings.RabbitMq) }.CreateConnectionAsync();
        return (connection, await connection.CreateChannelAsync());
    }

    private static async Task<BasicGetResult?> WaitForMessage(IChannel channel, string queue)
    {
        for (var i = 0; i < 100; i++)
        {
            var message = await channel.BasicGetAsync(queue, autoAck: true);
            if (message != null) return message;
            await Task.Delay(100);
        }

        return null;
    }

    private static async Task WaitUntil(Func<bool> condition)
    {
        for (var i = 0; i < 150 && !condition(); i++) await Task.Delay(100);
    }

    [Fact]
    public async Task B1_PublishReachesTheExchangeWithTheEventsFullName()
    {
        var exchange = Unique("ex");
        var (connection, channel) = await Broker();
        await using var _ = connection;
        await channel.ExchangeDeclareAsync(exchange, "topic", durable: true);
        var queue = (await channel.QueueDeclareAsync(exclusive: true)).QueueName;
        await channel.QueueBindAsync(queue, exchange, typeof(OrderCreated).FullName!);

        var services = new ServiceCollection().AddSyleZoEventBus(o =>
        {
            o.ConnectionString = TestSettings.RabbitMq;
            o.ExchangeName = exchange;
        });
        await using var provider = services.BuildServiceProvider();
        var bus = provider.GetRequiredService<IEventBus>();

        var single = new OrderCreated("A-1");
        await bus.PublishAsync(single);
        var received = await WaitForMessage(channel, queue);
        Assert.Equal(single.EventId, received!.BasicProperties.MessageId);
        Assert.Contains("A-1", Encoding.UTF8.GetString(received.Body.Span));

        await bus.PublishAsync(new[] { new OrderCreated("B-1"), new OrderCreated("B-2") });
        Assert.NotNull(await WaitForMessage(channel, queue));
        Assert.NotNull(await WaitForMessage(channel, queue));

        var unreachable = new ServiceCollection().AddSyleZoEventBus(o => o.ConnectionString = "amqp://probeuser:S3cretPw9@127.0.0.1:1/");
        await using var unreachableProvider = unreachable.BuildServiceProvider();
        var failed = Assert.Throws<EventBusException>(() => unreachableProvider.GetRequiredService<IEventBus>());
        Assert.Contains("probeuser", failed.Message);
        Assert.DoesNotContain("S3cretPw9", failed.Message);

        await using var secure = new ServiceCollection().AddSyleZoEventBus(o => o.ConnectionString = "amqps://probeuser:S3cretPw9@127.0.0.1:1/").BuildServiceProvider();
        Assert.StartsWith("amqps://", secure.GetRequiredService<IOptions<EventBusOptions>>().Value.ConnectionString);
    }

    [Fact]
    public async Task B2_ConsumerRunsHandlersRetriesDeadLettersAndDeduplicates()
    {
        var exchange = Unique("ex");
        var deadLetters = Unique("dlx");
        var (connection, channel) = await Broker();
        await using var _ = connection;
        await channel.ExchangeDeclareAsync(deadLetters, "topic", durable: true);
        var deadQueue = (await channel.QueueDeclareAsync(exclusive: true)).QueueName;
        await channel.QueueBindAsync(deadQueue, deadLetters, "#");

        var recorder = new EventRecorder();
        // One idempotency store for both instances of the service
        var cache = new ServiceCollection().AddSyleZoMemoryCache().BuildServiceProvider().GetRequiredService<ICache>();
        var queuePrefix = Unique("q");
        IHost Build()
        {
            var builder = Host.CreateApplicationBuilder();
            builder.Services.AddSingleton(recorder)
                .AddScoped<IIntegrationEventHandler<OrderCreated>, OrderCreatedHandler>()
                .AddScoped<IIntegrationEventHandler<FlakyEvent>, FlakyHandler>()
                .AddScoped<IIntegrationEventHandler<PoisonEvent>, PoisonHandler>()
                .AddScoped<IIntegrationEventHandler<InterruptedEvent>, InterruptedHandler>()
                .AddSingleton(cache)
                .AddSyleZoEventBus(o =>
                {
                    o.ConnectionString = TestSettings.RabbitMq;
                    o.ExchangeName = exchange;
                    o.QueuePrefix = queuePrefix;
                    o.DeadLetterExchange = deadLetters;
                    o.EnablePersistence = false;
                    o.MaxConsumerRetries = 3;
                    o.RetryBackoffMs = 100;
                    o.EnableIdempotency = true;
                });
            return builder.Build();
        }

        var host = Build();
        await host.StartAsync();
        var bus = host.Services.GetRequiredService<IEventBus>();

        var duplicate = new OrderCreated("dup");
        await bus.PublishAsync(new OrderCreated("first"));
        await bus.PublishAsync(new OrderCreated("second"));
        await bus.PublishAsync(duplicate);
        await bus.PublishAsync(duplicate);
        await bus.PublishAsync(new FlakyEvent("flaky"));
        await bus.PublishAsync(new PoisonEvent("poison"));
        await bus.PublishAsync(new InterruptedEvent("interrupted"));

        await WaitUntil(() => recorder.Count("flaky") >= 3 && recorder.Count("poison") >= 4 && recorder.Count("interrupted") >= 1);
        var dead = await WaitForMessage(channel, deadQueue);
        await Task.Delay(500);

        Assert.Equal(1, recorder.Count("first"));
        Assert.NotSame(recorder.Calls.First(c => c.Event == "first").Handler, recorder.Calls.First(c => c.Event == "second").Handler);
        Assert.Equal(1, recorder.Count("dup"));
        Assert.Equal(3, recorder.Count("flaky"));
        Assert.Equal(4, recorder.Count("poison"));
        Assert.Contains("poison", Encoding.UTF8.GetString(dead!.Body.Span));
        await host.StopAsync();
        host.Dispose();

        // The unacked message comes back redelivered to the next instance and is handled, not
        // taken for a duplicate
        using var next = Build();
        await next.StartAsync();
        await WaitUntil(() => recorder.Count("interrupted") >= 2);
        Assert.Equal(2, recorder.Count("interrupted"));
        await next.StopAsync();
    }
}
