using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using OBSAVIK.Caches;

namespace OBSAVIK.Tests;

/// <summary>
/// Builds service providers the way a web app's Program.cs does, over in-memory settings.
/// </summary>
internal static class TestServices
{
    /// <summary>The Redis server the tests use; stubs/start.sh starts it at the default.</summary>
    public static string Redis => Environment.GetEnvironmentVariable("OBSAVIK_TEST_REDIS") ?? "127.0.0.1:6379";

    public static ServiceProvider Build(Dictionary<string, string?> settings, Action<IServiceCollection>? configure = null, TestLoggerProvider? logs = null)
    {
        var services = new ServiceCollection();
        services.AddSingleton<IConfiguration>(new ConfigurationBuilder().AddInMemoryCollection(settings).Build());
        services.AddLogging(builder =>
        {
            builder.SetMinimumLevel(LogLevel.Debug);
            if (logs is not null) builder.AddProvider(logs);
        });
        configure?.Invoke(services);
        return services.BuildServiceProvider();
    }

    /// <summary>Caching with Redis as the second tier, as the cache jobs need it.</summary>
    public static ServiceProvider BuildCache(Dictionary<string, string?> settings, TestLoggerProvider? logs = null, Action<IServiceCollection>? configure = null)
        => Build(settings, services =>
        {
            services.RegisterCacheServices(o =>
            {
                o.RedisIsEnabled = true;
                o.Configuration = Redis;
            });
            configure?.Invoke(services);
        }, logs);
}

/// <summary>
/// Keeps every formatted log message, so tests can check what was logged.
/// </summary>
internal sealed class TestLoggerProvider : ILoggerProvider, ILogger
{
    public List<string> Messages { get; } = [];

    public ILogger CreateLogger(string categoryName) => this;

    public IDisposable? BeginScope<TState>(TState state) where TState : notnull => null;

    public bool IsEnabled(LogLevel logLevel) => true;

    public void Log<TState>(LogLevel logLevel, EventId eventId, TState state, Exception? exception, Func<TState, Exception?, string> formatter)
    {
        lock (Messages) Messages.Add(formatter(state, exception));
    }

    public void Dispose()
    {
    }
}
