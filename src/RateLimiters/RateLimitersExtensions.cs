using OBSAVIK.Helpers;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.RateLimiting;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using System;
using System.Globalization;
using System.Security.Claims;
using System.Text.Json;
using System.Threading.RateLimiting;

namespace OBSAVIK.RateLimiters;

public static class RateLimitersExtensions
{
    /// <summary>
    /// This runs when the policy is registered, so a bad setting fails during service registration
    /// rather than on the first request.
    /// </summary>
    private static void ValidateOptions(RateLimiterOptions options)
    {
        if (string.IsNullOrWhiteSpace(options.Name))
        {
            throw new ArgumentException("Rate limiter policy name is required.");
        }

        if (options.TokenLimit <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(options.TokenLimit), "Token limit must be greater than 0.");
        }

        if (options.TokensPerPeriod <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(options.TokensPerPeriod), "Tokens per period must be greater than 0.");
        }

        if (options.ReplenishmentPeriodInSeconds <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(options.ReplenishmentPeriodInSeconds), "Replenishment period must be greater than 0.");
        }
    }


    /// <summary>
    /// Resolves a stable partition key from the authenticated user for same-user bypass behavior.
    /// </summary>
    private static string ResolveUserKey(HttpContext context, ILogger logger)
    {
        // A null identity also lands here, and the caller then falls back to the shared bucket.
        if (context.User.Identity is not { IsAuthenticated: true })
        {
            RateLimitersLog.AttemptedWithoutAuth(logger);
            return null;
        }

        // The name identifier claim is preferred. If neither it nor a name is present, the result
        // is null.
        return context.User.FindFirstValue(ClaimTypes.NameIdentifier)
            ?? context.User.Identity?.Name;
    }

    /// <summary>
    /// Resolves a stable partition key from the connection's remote address
    /// (which the forwarded headers middleware sets from known proxies when configured).
    /// </summary>
    private static string ResolveIpKey(HttpContext context, ILogger logger)
    {
        // A missing remote address gives null, which the caller maps to the shared bucket.
        string ip = context.Connection.RemoteIpAddress?.ToString();

        if (string.IsNullOrWhiteSpace(ip))
        {
            RateLimitersLog.IpResolveFailed(logger);
        }

        return ip;
    }

    /// <summary>  
    /// Configures the rate limiter options to handle rejected requests by setting the appropriate HTTP status code and optionally adding a "Retry-After" header.  
    /// </summary>  
    /// <param name="limiterOptions">The rate limiter options to configure.</param>  
    /// <param name="options">The rate limiter options  ( RateLimiterOptions ).</param>  
    /// <returns>The updated rate limiter options.</returns>  
    public static Microsoft.AspNetCore.RateLimiting.RateLimiterOptions ConfigureOnRejected(this Microsoft.AspNetCore.RateLimiting.RateLimiterOptions limiterOptions, RateLimiterOptions options)
    {
        // A rejection by another registered policy is handed to the handler set before this one.
        var previous = limiterOptions.OnRejected;
        // Every registered policy wraps the handler set before it. With policies A then B, B's
        // check runs first and hands other names on to A's.
        limiterOptions.OnRejected = async (context, cancellationToken) =>
        {
            // Only an endpoint whose EnableRateLimiting attribute names a different policy goes to
            // the earlier handler. With no attribute, no policy name or no earlier handler, this
            // policy answers. The name comparison is ordinal and case-sensitive.
            if (previous is not null && context.HttpContext.GetEndpoint()?.Metadata.GetMetadata<EnableRateLimitingAttribute>()?.PolicyName is { } policyName && policyName != options.Name)
            {
                await previous(context, cancellationToken);
                return;
            }

            // The status code is set on every rejection, with or without retry metadata.
            context.HttpContext.Response.StatusCode = options.RejectStatusCode;

            // The JSON body is written only when the lease carries retry metadata. Otherwise the
            // response has the status code and no body.
            if (context.Lease.TryGetMetadata(MetadataName.RetryAfter, out var retryAfter))
            {
                // Seconds are truncated and written with invariant digits, so a wait of 59.8 s is
                // sent as "59".
                context.HttpContext.Response.Headers.RetryAfter =
                    ((int)retryAfter.TotalSeconds).ToString(NumberFormatInfo.InvariantInfo);

                context.HttpContext.Response.ContentType = "application/json";

                await context.HttpContext.Response.WriteAsync(
                    JsonSerializer.Serialize(new
                    {
                        Message = "Too many requests",
                        RetryAfter = (int)retryAfter.TotalSeconds
                    }),
                    cancellationToken);
            }
            var logger = context.HttpContext.RequestServices.GetRequiredService<ILoggerFactory>()
                      .CreateLogger("Microsoft.AspNetCore.RateLimitingMiddleware");
            RateLimitersLog.RateLimitExceeded(
                logger,
                context.HttpContext.Request.Path);
        };

        return limiterOptions;
    }

    /// <summary>
    /// Add the Rate Limiter service with single policy defenition
    /// </summary>
    /// <param name="services">Your web application services collection</param>
    /// <param name="options">Policy definition which includes policy name, token limit and other settings.</param>
    /// <returns>IServiceCollection</returns>
    private static IServiceCollection RegisterRateLimiter(this IServiceCollection services, RateLimiterOptions options)
    {
        ValidateOptions(options);

        // Each call adds another configure delegate to the same options, so several policies
        // accumulate in registration order.
        services.AddRateLimiter(limiterOptions =>
        {
            limiterOptions
                .ConfigureOnRejected(options)
                .AddPolicy<string>(options.Name, httpContext =>
                {
                    var logger = httpContext.RequestServices.GetRequiredService<ILoggerFactory>()
                        .CreateLogger("RateLimitPartitionKey");

                    var partitionKey = options.BucketStrategy switch
                    {
                        BucketStrategy.User => ResolveUserKey(httpContext, logger),
                        BucketStrategy.IpAddress => ResolveIpKey(httpContext, logger),
                        _ => throw new ArgumentOutOfRangeException(nameof(options.BucketStrategy)),
                    };

                    // Never throw when identity/IP is missing: such requests share one bucket.
                    if (string.IsNullOrWhiteSpace(partitionKey))
                    {
                        // All requests without a usable key share the one "unknown" bucket, so
                        // they draw on a single token budget.
                        RateLimitersLog.PartitionKeyResolveFailed(logger, options.BucketStrategy);
                        partitionKey = "unknown";
                    }

                    // The factory runs once per new partition key. With the defaults a client may
                    // burst 10 requests, then gains 4 tokens every 60 s. Up to 3 more requests
                    // wait in the queue instead of being rejected at once.
                    return RateLimitPartition.GetTokenBucketLimiter(partitionKey, _ =>
                        new TokenBucketRateLimiterOptions
                        {
                            TokenLimit = options.TokenLimit,
                            QueueLimit = options.QueueLimit,
                            QueueProcessingOrder = options.QueueProcessingOrder,
                            ReplenishmentPeriod = TimeSpan.FromSeconds(options.ReplenishmentPeriodInSeconds),
                            TokensPerPeriod = options.TokensPerPeriod,
                            AutoReplenishment = options.AutoReplenishment
                        });
                });
        });

        return services;
    }

    /// <summary>
    /// Add the Rate Limiter service with single policy defenition
    /// </summary>
    /// <param name="services">Your web application services collection</param>
    /// <param name="configure">Policy definition delegate which includes policy name, token limit and other settings ( and populates "options" object ).</param>
    /// <returns>IServiceCollection</returns>
    public static IServiceCollection RegisterRateLimiter(this IServiceCollection services, Action<RateLimiterOptions> configure)
    {
        // Properties the delegate leaves unset keep their defaults: 10 tokens, 4 per 60 s, a queue
        // of 3 and status 429.
        var options = new RateLimiterOptions();
        configure(options);
        return services.RegisterRateLimiter(options);
    }

    /// <summary>
    /// Add the Rate Limiter service with single or more policy defenition
    /// </summary>
    /// <param name="services">Your web application services collection</param>
    /// <param name="configure">Policies definition delegate which includes policies name, token limit and other settings ( and populates "options.Policies" object ).</param>
    /// <returns>IServiceCollection</returns>
    public static IServiceCollection RegisterRateLimiters(this IServiceCollection services, Action<RateLimitersOptions> configure)
    {
        var options = new RateLimitersOptions();
        configure(options);
        // Each policy is registered separately. A repeated name makes AddPolicy throw when the
        // rate limiter options are built.
        foreach (var policy in options.RateLimiters)
        {
            services.RegisterRateLimiter(policy);
        }

        return services;
    }
}
