using System.Diagnostics;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using SyleZo.Core.DependencyInjection.Attributes;
using SyleZo.Core.DependencyInjection.Diagnostics;
using SyleZo.Core.DependencyInjection.Extensions;
using SyleZo.Core.DependencyInjection.Interfaces;
using SyleZo.Core.DependencyInjection.Validation;
using Xunit;

namespace SyleZo.Core.Tests.Di
{
    public interface IGreeter { string Greet(); }

    public class Greeter : IGreeter, ISingleton
    {
        public string Greet() => "hello";
    }

    public interface IPricing { string Price(); }

    public class Pricing : IPricing, ITransient
    {
        public string Price() => "base";
    }

    [Injection(Named = "special")]
    public class SpecialPricing : IPricing, ITransient, IDisposable
    {
        public static int Disposed;

        public string Price() => "special";

        public void Dispose() => Disposed++;
    }

    [Decorator(typeof(IPricing), Order = 10)]
    public class LoggingPricing(IPricing inner) : IPricing, ITransient
    {
        public string Price() => $"log({inner.Price()})";
    }

    [Decorator(typeof(IPricing), Order = 150)]
    public class CachingPricing(IPricing inner) : IPricing, ITransient
    {
        public string Price() => $"cache({inner.Price()})";
    }

    public interface IRepo<T> { Type Of { get; } }

    public class Repo<T> : IRepo<T>, IScoped
    {
        public Type Of => typeof(T);
    }

    public interface ISmsSender;

    [ConditionalRegister(ConfigSwitch = "Features:Sms")]
    public class SmsSender : ISmsSender, ISingleton;

    public interface IProductionOnly;

    [ConditionalRegister(Environments = ["Production"])]
    public class ProductionOnly : IProductionOnly, ISingleton;

    // Not marked: registered by hand in the validation tests only
    public class ScopedThing;

    public class SingletonOverScoped(ScopedThing thing)
    {
        public ScopedThing Thing { get; } = thing;
    }

    public class ChickenService(EggService egg) { public EggService Egg { get; } = egg; }

    public class EggService(ChickenService chicken) { public ChickenService Chicken { get; } = chicken; }

    public interface ICycA;

    public interface ICycB;

    public class CycA(ICycB b) : ICycA, IScoped { public ICycB B { get; } = b; }

    public class CycB(ICycA a) : ICycB, IScoped { public ICycA A { get; } = a; }
}

namespace SyleZo.Core.Tests
{
    using SyleZo.Core.Tests.Di;

    public class DependencyInjectionTests
    {
        private static ServiceProvider Scan(Action<SyleZo.Core.DependencyInjection.DependencyInjectionOptions>? configure = null,
            IConfiguration? configuration = null)
        {
            var services = new ServiceCollection();
            services.AddSyleZoDependencies(configure, configuration, null, typeof(DependencyInjectionTests).Assembly);
            return services.BuildServiceProvider(new ServiceProviderOptions { ValidateScopes = true });
        }

        [Fact]
        public void D1_MarkerInterfacesRegisterServices()
        {
            var configuration = new ConfigurationBuilder().AddInMemoryCollection(new Dictionary<string, string?> { ["Features:Sms"] = "false" }).Build();
            using var provider = Scan(o => o.Environment = "Development", configuration);

            Assert.Same(provider.GetRequiredService<Greeter>(), provider.GetRequiredService<IGreeter>());
            Assert.Equal("log(cache(base))", provider.GetRequiredService<IPricing>().Price());
            Assert.Equal("log(cache(special))", provider.GetRequiredKeyedService<IPricing>("special").Price());
            var disposed = SpecialPricing.Disposed;
            using (var pricingScope = provider.CreateScope()) pricingScope.ServiceProvider.GetRequiredKeyedService<IPricing>("special");
            Assert.Equal(disposed + 1, SpecialPricing.Disposed);

            using var scope = provider.CreateScope();
            Assert.Equal(typeof(int), scope.ServiceProvider.GetRequiredService<IRepo<int>>().Of);

            Assert.Null(provider.GetService<ISmsSender>());
            Assert.Null(provider.GetService<IProductionOnly>());

            var enabled = new ConfigurationBuilder().AddInMemoryCollection(new Dictionary<string, string?> { ["Features:Sms"] = "true" }).Build();
            using var production = Scan(o => o.Environment = "Production", enabled);
            Assert.NotNull(production.GetService<ISmsSender>());
            Assert.NotNull(production.GetService<IProductionOnly>());
        }

        [Fact]
        public void D2_StartupChecksAndDiagnostics()
        {
            Assert.Throws<InvalidOperationException>(() => Scan(o =>
            {
                o.EnableStartupValidation = true;
                o.RequiredServices = [typeof(IAsyncDisposable)];
            }));

            using (Scan(o => o.EnableLifetimeCompatibilityValidation = true))
            {
            }

            var bad = new ServiceCollection().AddScoped<ScopedThing>().AddSingleton<SingletonOverScoped>();
            var lifetime = DependencyInjectionValidator.ValidateLifetimeCompatibility(bad);
            Assert.False(lifetime.IsValid);
            Assert.Contains(lifetime.Errors, e => e.Message.Contains(nameof(ScopedThing)));

            var circular = new ServiceCollection().AddScoped<ChickenService>().AddScoped<EggService>();
            Assert.NotEmpty(DependencyInjectionValidator.DetectCircularDependencies(circular));
            var throughInterfaces = Assert.Throws<InvalidOperationException>(() => Scan(o => o.EnableCircularDependencyDetection = true));
            Assert.Contains(nameof(CycA), throughInterfaces.Message);
            Assert.DoesNotContain(nameof(IPricing), throughInterfaces.Message);

            Activity? scan = null;
            using var listener = new ActivityListener
            {
                ShouldListenTo = s => s.Name == DependencyInjectionDiagnostics.ActivitySourceName,
                Sample = (ref ActivityCreationOptions<ActivityContext> _) => ActivitySamplingResult.AllDataAndRecorded,
                ActivityStopped = a => { if (a.OperationName == "Scan") scan = a; }
            };
            ActivitySource.AddActivityListener(listener);
            using (Scan())
            {
            }

            Assert.NotNull(scan);
            Assert.True((int)scan!.GetTagItem("normal_count")! >= 3);
            Assert.Equal(1, scan.GetTagItem("generic_count"));
            Assert.Equal(2, scan.GetTagItem("decorator_count"));
        }
    }
}
