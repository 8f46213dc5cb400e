/*
 * Starts a real Kestrel app for each test, registers rate-limit policies through
 * RegisterRateLimiter or RegisterRateLimiters, and maps one GET endpoint per policy that requires
 * it. The tests then count the status codes that come back. Middleware placed ahead of
 * UseRateLimiter turns an X-User header into the signed-in user, so per-user buckets can be told
 * apart. Each policy has no queue and refills one token per 60 seconds, so once TokenLimit
 * requests are spent the next one is rejected before any refill.
 */
using System.Net;
using System.Security.Claims;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.DependencyInjection;
using OBSAVIK.RateLimiters;

namespace OBSAVIK.Tests;

public class RateLimiterTests
{
    /// <summary>
    /// QueueLimit 0 rejects at once instead of making the request wait. The 60-second period means
    /// no token comes back while the test runs.
    /// </summary>
    private static void Limit(RateLimiterOptions o, string name, BucketStrategy strategy, int tokens)
    {
        o.Name = name;
        o.BucketStrategy = strategy;
        o.TokenLimit = tokens;
        o.TokensPerPeriod = 1;
        o.QueueLimit = 0;
        o.ReplenishmentPeriodInSeconds = 60;
    }

    /// <summary>
    /// The user middleware is registered before UseRateLimiter; the other way round, a per-user
    /// policy would see no user. Each policy is served at "/" plus its name.
    /// </summary>
    private static Task<WebApplication> Start(Action<IServiceCollection> register, params string[] policies)
        => TestWeb.StartAsync(app =>
        {
            // A test sign-in: the X-User header names the user.
            app.Use((context, next) =>
            {
                if (context.Request.Headers.TryGetValue("X-User", out var user))
                {
                    context.User = new ClaimsPrincipal(new ClaimsIdentity([new Claim(ClaimTypes.NameIdentifier, user.ToString())], "Test"));
                }

                return next(context);
            });
            app.UseRateLimiter();
            foreach (var policy in policies)
            {
                app.MapGet("/" + policy, () => "ok").RequireRateLimiting(policy);
            }
        }, register);

    private static async Task<HttpStatusCode> Get(HttpClient client, string path, string? user = null)
    {
        using var request = new HttpRequestMessage(HttpMethod.Get, path);
        if (user is not null) request.Headers.Add("X-User", user);
        return (await client.SendAsync(request)).StatusCode;
    }

    [Fact]
    public async Task RequestsPastTheLimitGet429WithRetryAfterAndBody()
    {
        // TokenLimit 2: two requests pass, and the third gets 429.
        await using var app = await Start(s => s.RegisterRateLimiter(o => Limit(o, "ip", BucketStrategy.IpAddress, 2)), "ip");
        using var client = new HttpClient { BaseAddress = new Uri(app.Url()) };

        Assert.Equal(HttpStatusCode.OK, await Get(client, "/ip"));
        Assert.Equal(HttpStatusCode.OK, await Get(client, "/ip"));
        var rejected = await client.GetAsync("/ip");

        Assert.Equal(HttpStatusCode.TooManyRequests, rejected.StatusCode);
        // The Retry-After delta must lie within the 60-second period. The JSON body repeats the
        // same number of seconds.
        var retryAfter = (int)rejected.Headers.RetryAfter!.Delta!.Value.TotalSeconds;
        Assert.InRange(retryAfter, 1, 60);
        Assert.Equal($"{{\"Message\":\"Too many requests\",\"RetryAfter\":{retryAfter}}}", await rejected.Content.ReadAsStringAsync());
    }

    [Fact]
    public async Task EachPolicyAndEachUserHasItsOwnBucket()
    {
        var logs = new TestLoggerProvider();
        // The logger is added as an ILoggerProvider service. StartAsync invokes this configure
        // callback after ClearProviders, so the provider survives.
        await using var limited = await Start(s => s.RegisterRateLimiters(o => o.RateLimiters =
        [
            new RateLimiterOptions { Name = "users", BucketStrategy = BucketStrategy.User, TokenLimit = 1, TokensPerPeriod = 1, QueueLimit = 0, ReplenishmentPeriodInSeconds = 60 },
            new RateLimiterOptions { Name = "addresses", BucketStrategy = BucketStrategy.IpAddress, TokenLimit = 1, TokensPerPeriod = 1, QueueLimit = 0, ReplenishmentPeriodInSeconds = 60 },
        ]).AddSingleton<Microsoft.Extensions.Logging.ILoggerProvider>(logs), "users", "addresses");
        using var client = new HttpClient { BaseAddress = new Uri(limited.Url()) };

        // ann's single token is spent, so her second request gets 429. bob has a bucket of his own
        // and still gets 200.
        Assert.Equal(HttpStatusCode.OK, await Get(client, "/users", "ann"));
        Assert.Equal(HttpStatusCode.TooManyRequests, await Get(client, "/users", "ann"));
        Assert.Equal(HttpStatusCode.OK, await Get(client, "/users", "bob"));
        // Anonymous requests share one bucket under a per-user policy.
        Assert.Equal(HttpStatusCode.OK, await Get(client, "/users"));
        Assert.Equal(HttpStatusCode.TooManyRequests, await Get(client, "/users"));
        // The warning is logged when the per-user policy meets a request with no user.
        Assert.Contains("Attempted user-based rate limiting without authentication.", logs.Messages);

        // The addresses policy keeps its own bucket, so the /users requests above have not spent
        // its token. All requests here come from the loopback address, so the second one gets 429.
        Assert.Equal(HttpStatusCode.OK, await Get(client, "/addresses"));
        Assert.Equal(HttpStatusCode.TooManyRequests, await Get(client, "/addresses"));
    }

    [Fact]
    public void InvalidPoliciesAreRefusedAtRegistration()
    {
        // Each change breaks one rule: a blank Name, or a zero TokenLimit, TokensPerPeriod or
        // ReplenishmentPeriodInSeconds. ThrowsAny also accepts types derived from
        // ArgumentException.
        var invalid = new Action<RateLimiterOptions>[]
        {
            o => o.Name = " ",
            o => o.TokenLimit = 0,
            o => o.TokensPerPeriod = 0,
            o => o.ReplenishmentPeriodInSeconds = 0,
        };
        foreach (var change in invalid)
        {
            Assert.ThrowsAny<ArgumentException>(() => new ServiceCollection().RegisterRateLimiter(o =>
            {
                o.Name = "policy";
                // The change runs after Name is set, so the blank-name case overwrites the valid
                // name.
                change(o);
            }));
        }
    }
}
