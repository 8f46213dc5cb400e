/*
 * Tests RegisterHttpClient and RegisterRefitClient against a local server started by TestWeb. The
 * server answers each request with the next queued status, or 200 once the queue is empty, and
 * records every request's headers. It can also delay one request so that timeouts fire. Through
 * these, the tests check retries, the circuit breaker, per-try and overall timeouts, default
 * headers, base addresses, logging and option validation. Fast keeps the retry delay tiny so the
 * tests finish quickly.
 */
using System.Net;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using OBSAVIK.Http;
using Polly.CircuitBreaker;
using Polly.Timeout;
using Refit;

namespace OBSAVIK.Tests;

public class TypedClient(HttpClient client)
{
    public HttpClient Client { get; } = client;
}

public interface IEchoApi
{
    [Get("/echo")]
    Task<string> EchoAsync();
}

public class HttpClientTests
{
    /// <summary>The statuses the server answers in turn (200 once they run out), and the requests it saw.</summary>
    private readonly Queue<int> _statuses = new();
    private readonly List<IHeaderDictionary> _requests = [];
    /// <summary>
    /// Read and cleared in one step by Interlocked.Exchange, so only the first request after it is
    /// set is delayed.
    /// </summary>
    private int _delayFirstSeconds;

    private Task<WebApplication> StartServer() => TestWeb.StartAsync(app => app.Map("/{**path}", async context =>
    {
        int status;
        lock (_requests)
        {
            // Copies the headers, since the request's own collection does not outlive the request.
            _requests.Add(new HeaderDictionary(context.Request.Headers.ToDictionary()));
            // Under the same lock as the list, so concurrent requests take statuses in order and
            // each one is recorded.
            status = _statuses.TryDequeue(out var next) ? next : 200;
        }

        if (Interlocked.Exchange(ref _delayFirstSeconds, 0) is > 0 and var delay)
        {
            // Passes the request's abort token, so a client that times out ends the delay instead
            // of leaving it running.
            await Task.Delay(TimeSpan.FromSeconds(delay), context.RequestAborted);
        }

        context.Response.StatusCode = status;
        // Echoes the path, so tests can see which base address and relative URL the request
        // reached.
        await context.Response.WriteAsync(context.Request.Path);
    }));

    private static Action<HttpClientOptions> Fast(string baseAddress, Action<HttpClientOptions>? more = null) => o =>
    {
        o.BaseAddress = baseAddress;
        // A 0.01 s base delay keeps the retries of the tests short.
        o.BaseDelaySeconds = 0.01;
        o.PerTryTimeoutSeconds = 5;
        more?.Invoke(o);
    };

    [Fact]
    public async Task TypedClientRetriesUntilItSucceedsAndSendsItsHeaders()
    {
        await using var server = await StartServer();
        // A 500 and then a 408 both count as transient, so the client must try three times to get
        // a 200.
        _statuses.Enqueue(500);
        _statuses.Enqueue(408);
        using var services = TestServices.Build([], s => s.RegisterHttpClient<TypedClient>(Fast(server.Url(), o =>
        {
            o.Accept = "application/json";
            o.UserAgent = "obsavik-tests/1.0";
            o.ClientID = "id";
            o.ClientSecret = "secret";
            o.DefaultHeaders = new() { ["X-Tenant"] = "t1", ["Content-Type"] = "text/plain" };
        })));

        var response = await services.GetRequiredService<TypedClient>().Client.GetAsync("ping");

        Assert.Equal(HttpStatusCode.OK, response.StatusCode);
        Assert.Equal("/ping", await response.Content.ReadAsStringAsync());
        // Three requests: two failures and the final success.
        Assert.Equal(3, _requests.Count);
        var headers = _requests[^1];
        Assert.Equal("application/json", headers.Accept);
        Assert.Equal("obsavik-tests/1.0", headers.UserAgent);
        // ClientID and ClientSecret are sent as the X-Client-ID and X-Client-Secret headers.
        Assert.Equal("id", headers["X-Client-ID"]);
        Assert.Equal("secret", headers["X-Client-Secret"]);
        Assert.Equal("t1", headers["X-Tenant"]);
        // The Content-Type entry in DefaultHeaders does not appear on the GET request.
        Assert.False(headers.ContainsKey("Content-Type"));
    }

    [Fact]
    public async Task NamedAndRefitClientsReachTheirBaseAddress()
    {
        await using var server = await StartServer();
        using var services = TestServices.Build([], s => s
            .RegisterHttpClient(Fast(server.Url() + "/named/", o => o.Name = "named"))
            .RegisterHttpClient<TypedClient>(Fast(server.Url() + "/typed/", o => o.Name = "typed-name"))
            .RegisterRefitClient<IEchoApi>(Fast(server.Url())));

        var named = services.GetRequiredService<IHttpClientFactory>().CreateClient("named");
        // The base address ends in '/', so the relative "x" resolves below /named/ instead of
        // replacing its last segment.
        Assert.Equal("/named/x", await named.GetStringAsync("x"));
        Assert.Equal("/typed/y", await services.GetRequiredService<TypedClient>().Client.GetStringAsync("y"));
        Assert.Equal("/echo", await services.GetRequiredService<IEchoApi>().EchoAsync());
    }

    [Fact]
    public async Task NotFoundIsRetriedOnlyWhenTreatedAsTransient()
    {
        await using var server = await StartServer();
        using var services = TestServices.Build([], s => s
            .RegisterHttpClient(Fast(server.Url(), o => o.Name = "retrying"))
            .RegisterHttpClient(Fast(server.Url(), o => { o.Name = "plain"; o.TreatNotFoundAsTransient = false; })));
        var factory = services.GetRequiredService<IHttpClientFactory>();

        _statuses.Enqueue(404);
        // The retrying client keeps the default and retries the 404, getting a 200 next.
        Assert.Equal(HttpStatusCode.OK, (await factory.CreateClient("retrying").GetAsync("a")).StatusCode);
        _statuses.Enqueue(404);
        Assert.Equal(HttpStatusCode.NotFound, (await factory.CreateClient("plain").GetAsync("b")).StatusCode);
        // Three requests: two for the retrying client and one for the plain client, which gave up
        // at the 404.
        Assert.Equal(3, _requests.Count);
    }

    [Fact]
    public async Task CircuitOpensAfterTheConfiguredFailures()
    {
        await using var server = await StartServer();
        // Five failures are queued, more than the test will ever use.
        for (var i = 0; i < 5; i++) _statuses.Enqueue(500);
        using var services = TestServices.Build([], s => s.RegisterHttpClient(Fast(server.Url(), o =>
        {
            o.Name = "breaking";
            // With no retries, each call makes exactly one request, so the failures count one per
            // call.
            o.RetryCount = 0;
            o.CircuitBreakerFailureCount = 2;
        })));
        var factory = services.GetRequiredService<IHttpClientFactory>();

        Assert.Equal(HttpStatusCode.InternalServerError, (await factory.CreateClient("breaking").GetAsync("1")).StatusCode);
        Assert.Equal(HttpStatusCode.InternalServerError, (await factory.CreateClient("breaking").GetAsync("2")).StatusCode);
        // The second failure opens the circuit, so the third call throws without sending.
        await Assert.ThrowsAsync<BrokenCircuitException<HttpResponseMessage>>(() => factory.CreateClient("breaking").GetAsync("3"));
        // Only two requests reached the server; the remaining queued 500s stay unused.
        Assert.Equal(2, _requests.Count);
    }

    [Fact]
    public async Task SlowTriesAreRetriedAndTheOverallDeadlineEndsTheCall()
    {
        await using var server = await StartServer();
        using var services = TestServices.Build([], s => s
            .RegisterHttpClient(Fast(server.Url(), o => { o.Name = "per-try"; o.PerTryTimeoutSeconds = 1; }))
            .RegisterHttpClient(Fast(server.Url(), o => { o.Name = "overall"; o.OverallTimeoutSeconds = 1; })));
        var factory = services.GetRequiredService<IHttpClientFactory>();

        // The first request waits 10 s, longer than the 1 s per-try limit, so it times out and the
        // retry is answered at once.
        _delayFirstSeconds = 10;
        Assert.Equal(HttpStatusCode.OK, (await factory.CreateClient("per-try").GetAsync("slow")).StatusCode);
        // Two requests: the timed-out try and the successful retry.
        Assert.Equal(2, _requests.Count);

        _delayFirstSeconds = 10;
        // The whole call is limited to 1 s, and the 10 s delay uses all of it, so the call throws
        // instead of retrying.
        await Assert.ThrowsAsync<TimeoutRejectedException>(() => factory.CreateClient("overall").GetAsync("slower"));
    }

    [Fact]
    public async Task LoggingHandlerLogsRequestsAndResponses()
    {
        await using var server = await StartServer();
        var logs = new TestLoggerProvider();
        using var services = TestServices.Build([], s => s.RegisterHttpClient(Fast(server.Url(), o => { o.Name = "logged"; o.EnableLogging = true; })), logs);

        await services.GetRequiredService<IHttpClientFactory>().CreateClient("logged").GetAsync("logged");

        // The first message names the method and the full URL before the response arrives.
        Assert.Contains($"HTTP GET {server.Url()}/logged", logs.Messages);
        // The elapsed time varies, so only the start of the response message is checked.
        Assert.Contains(logs.Messages, m => m.StartsWith($"HTTP GET {server.Url()}/logged responded 200 in "));
    }

    [Fact]
    public void OptionsOutsideTheirRangesAreRefused()
    {
        var invalid = new Action<HttpClientOptions>[]
        {
            o => o.Name = " ",
            o => o.BaseAddress = "relative/path",
            o => o.RetryCount = -1,
            o => o.BaseDelaySeconds = 0,
            o => o.CircuitBreakerFailureCount = 0,
            o => o.CircuitBreakerDurationSeconds = 0,
            o => o.PerTryTimeoutSeconds = 0,
            o => o.OverallTimeoutSeconds = 0,
        };
        foreach (var change in invalid)
        {
            // Each invalid value must be refused when the client is registered, not later when it
            // is used.
            Assert.ThrowsAny<ArgumentException>(() => new ServiceCollection().RegisterHttpClient(o =>
            {
                // A valid name and an absolute base address are set first, so only the change
                // under test can make the options invalid.
                o.Name = "n";
                o.BaseAddress = "http://127.0.0.1/";
                change(o);
            }));
        }

        // A client ID without a secret registers without error.
        using var services = TestServices.Build([], s => s.RegisterHttpClient(Fast("http://127.0.0.1/", o => { o.Name = "half"; o.ClientID = "id"; })));
        // The missing secret only shows when the client is created.
        Assert.Throws<ArgumentNullException>(() => services.GetRequiredService<IHttpClientFactory>().CreateClient("half"));
    }
}
