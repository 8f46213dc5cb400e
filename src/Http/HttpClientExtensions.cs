/*
 * Registers outgoing HTTP clients with IHttpClientFactory. Each client can be typed, named or
 * Refit, and is built from an HttpClientOptions that a caller's delegate fills in. Each entry
 * point validates the options and registers LoggingHandler. It then passes the builder to
 * ConfigureClient, which sets the base address and default headers, and to
 * ConfigurePoliciesAndHandlers, which sets up the handler pipeline. That pipeline wraps each
 * request in four layers, outermost first: an overall deadline, a circuit breaker shared by every
 * request of the registration, an exponential retry and a per-try timeout.
 */
using System.Net;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Polly;
using Polly.Extensions.Http;
using Refit;

namespace OBSAVIK.Http;

public static class HttpClientExtensions
{
    /// <summary>
    /// Registers a typed HttpClient (optionally named) + Polly + logging.
    /// </summary>
    public static IServiceCollection RegisterHttpClient<TService>(
        this IServiceCollection services,
        Action<HttpClientOptions> configure)
        where TService : class
    {
        // The delegate fills a fresh options object, and Validate throws before anything is
        // registered, so bad settings fail at startup rather than on first use.
        var options = new HttpClientOptions();
        configure(options);
        options.Validate(allowEmptyName: true);

        // AddHttpMessageHandler resolves this handler from the container when EnableLogging is
        // set, and handler instances must not be shared between pipelines, hence transient.
        services.AddTransient<LoggingHandler>();

        // A blank Name gives the typed client the default name the factory derives from TService.
        // A set Name lets several registrations of the same type coexist.
        var builder = string.IsNullOrWhiteSpace(options.Name)
            ? services.AddHttpClient<TService>((sp, client) =>
            {
                ConfigureClient(client, options);
            })
            : services.AddHttpClient<TService>(options.Name, (sp, client) =>
            {
                ConfigureClient(client, options);
            });

        ConfigurePoliciesAndHandlers(options, builder);

        return services;
    }

    /// <summary>
    /// Registers a named HttpClient (IHttpClientFactory) + Polly + logging.
    /// </summary>
    public static IServiceCollection RegisterHttpClient(
        this IServiceCollection services,
        Action<HttpClientOptions> configure)
    {
        var options = new HttpClientOptions();
        configure(options);
        // Named registrations must have a Name, because it is the key callers pass to
        // IHttpClientFactory.CreateClient.
        options.Validate(allowEmptyName: false);

        services.AddTransient<LoggingHandler>();

        var builder = services.AddHttpClient(options.Name, (sp, client) =>
        {
            ConfigureClient(client, options);
        });

        ConfigurePoliciesAndHandlers(options, builder);

        return services;
    }

    /// <summary>
    /// Registers a Refit client + Polly + logging.
    /// </summary>
    public static IServiceCollection RegisterRefitClient<TService>(
        this IServiceCollection services,
        Action<HttpClientOptions> configure,
        RefitSettings? refitSettings = null)
        where TService : class
    {
        var options = new HttpClientOptions();
        configure(options);
        options.Validate(allowEmptyName: true);

        services.AddTransient<LoggingHandler>();

        // Refit generates the TService implementation, and a null refitSettings leaves Refit's
        // defaults in place.
        var builder = services
            .AddRefitClient<TService>(refitSettings)
            .ConfigureHttpClient(client => { ConfigureClient(client, options); });

        ConfigurePoliciesAndHandlers(options, builder);

        return services;
    }

    /// <summary>
    /// Runs each time the factory creates a client, so the checks here, such as the ClientSecret
    /// one, throw at client creation, not at registration.
    /// </summary>
    private static void ConfigureClient(HttpClient client, HttpClientOptions options)
    {
        client.BaseAddress = new Uri(options.BaseAddress, UriKind.Absolute);
        // Disables HttpClient's own timeout (100 seconds by default) so that only the Polly
        // deadlines set in ConfigurePoliciesAndHandlers limit a call.
        client.Timeout = Timeout.InfiniteTimeSpan;

        if (options.PreferHttp2)
        {
            client.DefaultRequestVersion = HttpVersion.Version20;
            // Asks for HTTP/2 but falls back to HTTP/1.1 when the connection can't negotiate it.
            client.DefaultVersionPolicy = HttpVersionPolicy.RequestVersionOrLower;
        }

        // Cleared first so that Accept holds only the configured value; a malformed value makes
        // ParseAdd throw.
        client.DefaultRequestHeaders.Accept.Clear();
        if (!string.IsNullOrWhiteSpace(options.Accept))
            client.DefaultRequestHeaders.Accept.ParseAdd(options.Accept);

        if (!string.IsNullOrWhiteSpace(options.UserAgent))
            client.DefaultRequestHeaders.UserAgent.ParseAdd(options.UserAgent);

        if (!string.IsNullOrWhiteSpace(options.ClientID))
        {
            // A client ID without a secret throws here, when the client is created.
            ArgumentException.ThrowIfNullOrWhiteSpace(options.ClientSecret);

            client.DefaultRequestHeaders.TryAddWithoutValidation("X-Client-ID", options.ClientID);
            client.DefaultRequestHeaders.TryAddWithoutValidation("X-Client-Secret", options.ClientSecret);
        }

        if (options.DefaultHeaders is { Count: > 0 })
        {
            // Content-Type is skipped because it is a content header, not one of the default
            // request headers.
            foreach (var header in options.DefaultHeaders.Where(header => !header.Key.Equals("Content-Type", StringComparison.OrdinalIgnoreCase)))
            {
                client.DefaultRequestHeaders.TryAddWithoutValidation(header.Key, header.Value);
            }
        }
    }

    /// <summary>
    /// Handlers added earlier sit further out. LoggingHandler therefore wraps the policy handler
    /// and logs once per call, not once per retry.
    /// </summary>
    private static void ConfigurePoliciesAndHandlers(HttpClientOptions options, IHttpClientBuilder builder)
    {
        // The factory recycles pooled primary handlers every five minutes.
        builder.SetHandlerLifetime(TimeSpan.FromMinutes(5));

        if (options.EnableLogging)
        {
            builder.AddHttpMessageHandler<LoggingHandler>();
        }

        // Replaces the factory's default primary handler only when one of these settings needs a
        // SocketsHttpHandler. A PooledConnectionLifetimeSeconds of null or 0 fails the first test.
        if (options.PooledConnectionLifetimeSeconds > 0 || options.EnableAutomaticDecompression)
        {
            builder.ConfigurePrimaryHttpMessageHandler(() =>
            {
                var handler = new SocketsHttpHandler();

                if (options.PooledConnectionLifetimeSeconds > 0)
                {
                    handler.PooledConnectionLifetime = TimeSpan.FromSeconds(options.PooledConnectionLifetimeSeconds.Value);
                }

                handler.AutomaticDecompression = options.EnableAutomaticDecompression
                    ? DecompressionMethods.GZip | DecompressionMethods.Deflate | DecompressionMethods.Brotli
                    : DecompressionMethods.None;

                // Lets the pool open further HTTP/2 connections once one reaches the server's
                // stream limit.
                handler.EnableMultipleHttp2Connections = true;

                return handler;
            });
        }
        // Reintentos con backoff exponencial
        Func<int, TimeSpan> retryDelayProvider = attempt =>
            TimeSpan.FromSeconds(Math.Pow(options.BaseDelaySeconds, attempt));

        // The selector below runs once per request; the breaker keeps state, so one is made for this
        // client on its first request and shared by all of them.
        IAsyncPolicy<HttpResponseMessage>? sharedCircuitBreakerPolicy = null;

        // Every policy except the breaker is built anew for each request, so its callbacks can log
        // that request's URL.
        builder.AddPolicyHandler((sp, request) =>
        {
            // Loggers por etiqueta
            var loggerRetry = sp.GetRequiredService<ILoggerFactory>().CreateLogger("RetryPolicy");
            var loggerBreaker = sp.GetRequiredService<ILoggerFactory>().CreateLogger("CircuitBreakerPolicy");
            var loggerTimeout = sp.GetRequiredService<ILoggerFactory>().CreateLogger("TimeoutPolicy");

            // Estrategia (optimista o pesimista) del TIMEOUT POR INTENTO
            var timeoutStrategy = options.UseOptimisticTimeout
                ? Polly.Timeout.TimeoutStrategy.Optimistic
                : Polly.Timeout.TimeoutStrategy.Pessimistic;

            // This policy is innermost, so each attempt gets its own PerTryTimeoutSeconds. Its
            // TimeoutRejectedException reaches the retry policy, which treats it as transient. The
            // optimistic strategy relies on the cancellation token being honoured; the pessimistic
            // one stops waiting even when the call ignores it.
            var perTryTimeout = Policy.TimeoutAsync<HttpResponseMessage>(
                timeout: TimeSpan.FromSeconds(options.PerTryTimeoutSeconds),
                timeoutStrategy: timeoutStrategy,
                onTimeoutAsync: (ctx, ts, task, ex) =>
                {
                    var url = request?.RequestUri?.ToString() ?? "unknown";
                    HttpClientExtensionsLog.PerTryTimeoutWarn(loggerTimeout, ts.TotalSeconds, url, ex);
                    return Task.CompletedTask;
                });

            // Condición base de reintento (transitorios HTTP y timeouts por intento)
            var isTransientHttp = HttpPolicyExtensions
                .HandleTransientHttpError()
                .Or<Polly.Timeout.TimeoutRejectedException>();

            // With the default true, a 404 is retried like a 5xx or 408, but the breaker below
            // still doesn't count 404s.
            if (options.TreatNotFoundAsTransient)
                isTransientHttp = isTransientHttp.OrResult(static r => r.StatusCode == HttpStatusCode.NotFound);

            // With BaseDelaySeconds 2 and RetryCount 3, the waits are 2, 4 and 8 seconds. A base
            // below 1, such as 0.5, makes them shrink to 0.5, 0.25 and 0.125. RetryCount 0 lets
            // every outcome straight through.
            var retryPolicy = isTransientHttp
                .WaitAndRetryAsync(
                    retryCount: options.RetryCount,
                    sleepDurationProvider: retryDelayProvider,
                    onRetry: (outcome, delay, attempt, ctx) =>
                    {
                        var url = request?.RequestUri?.ToString() ?? "unknown";
                        var reason = outcome.Exception?.Message ?? outcome.Result?.StatusCode.ToString();
                        HttpClientExtensionsLog.RetryWarn(loggerRetry, attempt, url, delay.TotalSeconds, reason!);
                    });

            // Placed outside the retry, the breaker sees only each call's final outcome. With the
            // defaults, two calls in a row that still fail after their retries open it for 30
            // seconds, and during that time calls throw BrokenCircuitException without reaching
            // the server. A TimeoutRejectedException isn't counted, because the breaker handles
            // only transient HTTP errors. Its callbacks keep the logger from the request that
            // created it.
            var circuitBreakerPolicy = LazyInitializer.EnsureInitialized(ref sharedCircuitBreakerPolicy, () => HttpPolicyExtensions
                .HandleTransientHttpError()
                .CircuitBreakerAsync(
                    handledEventsAllowedBeforeBreaking: options.CircuitBreakerFailureCount,
                    durationOfBreak: TimeSpan.FromSeconds(options.CircuitBreakerDurationSeconds),
                    onBreak: (outcome, breakDelay) =>
                    {
                        var reason = outcome.Exception?.Message ?? outcome.Result?.StatusCode.ToString();
                        HttpClientExtensionsLog.CircuitBrokenError(loggerBreaker, breakDelay.TotalSeconds, reason!);
                    },
                    onReset: () =>
                    {
                        HttpClientExtensionsLog.CircuitResetInfo(loggerBreaker);
                    },
                    onHalfOpen: () =>
                    {
                        HttpClientExtensionsLog.CircuitHalfOpenInfo(loggerBreaker);
                    }));

            // TIMEOUT TOTAL (WALL CLOCK): deadline absoluto para todos los intentos
            var totalTimeout = CalculateOverallTimeoutSeconds(options);

            // This policy is outermost, so it bounds the whole sequence, waits included. When it
            // fires, the attempt in progress is cancelled, or abandoned under the pessimistic
            // strategy, and no further retry runs.
            var totalDeadlineTimeout = Policy.TimeoutAsync<HttpResponseMessage>(
                timeout: TimeSpan.FromSeconds(totalTimeout),
                timeoutStrategy: timeoutStrategy,
                onTimeoutAsync: (ctx, ts, task, ex) =>
                {
                    var url = request?.RequestUri?.ToString() ?? "unknown";
                    HttpClientExtensionsLog.OverallTimeoutError(loggerTimeout, ts.TotalSeconds, url);
                    return Task.CompletedTask;
                });

            // Envoltura total (de afuera hacia adentro)
            return Policy.WrapAsync(totalDeadlineTimeout, circuitBreakerPolicy, retryPolicy, perTryTimeout);
        });
    }

    // ---------- Helpers ----------

    private static int CalculateOverallTimeoutSeconds(HttpClientOptions options)
    {
        // A null override falls through to the derived value; Validate already rejects
        // non-positive ones.
        if (options.OverallTimeoutSeconds is > 0)
            return options.OverallTimeoutSeconds.Value;

        // The waits grow as the retry policy's do (BaseDelaySeconds ^ attempt), so with defaults
        // this is 30s × (3 + 1) attempts + (2 + 4 + 8)s of waits = 134 seconds.
        var calculatedTimeout = TimeSpan.FromSeconds(options.PerTryTimeoutSeconds) * (options.RetryCount + 1) +
                                TimeSpan.FromSeconds(Enumerable.Range(1, options.RetryCount).Sum(attempt => Math.Pow(options.BaseDelaySeconds, attempt)));

        // Rounded up so that fractional waits aren't cut short. For example, BaseDelaySeconds 1.5
        // gives 120 + 1.5 + 2.25 + 3.375 = 127.125, returned as 128. RetryCount 0 leaves the range
        // empty, so the result is just PerTryTimeoutSeconds.
        return (int)Math.Ceiling(calculatedTimeout.TotalSeconds);
    }
}
