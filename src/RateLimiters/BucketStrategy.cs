namespace OBSAVIK.RateLimiters;

/// <summary>
/// Defines the strategy used to segment rate-limiting buckets.
/// </summary>
/// <remarks>
/// The rate-limiting bucket strategy provides flexibility for applications
/// to choose the grouping mechanism for enforcing rate limits. For example,
/// a policy could rate limit based on individual user identity or client IP address.
/// Different strategies are appropriate depending on application and operational requirements.
/// </remarks>
public enum BucketStrategy
{
    /// <summary>
    /// The <see cref="User"/> strategy for rate-limiting in the application is designed
    /// to apply rate limits on a per-user basis. It ensures that request limits are enforced
    /// at the individual user level rather than globally or based on other criteria such as IP address.
    /// This strategy is particularly useful in scenarios like API access, security enforcement, or fair usage
    /// management for authenticated users.
    /// </summary>
    User,

    /// <summary>
    /// Represents the IP Address strategy for segmenting rate-limiting buckets.
    /// This strategy utilizes the IP address associated with a request to determine
    /// the rate-limiting bucket. It ensures that requests from different IP addresses
    /// are subject to distinct rate limits while requests from the same IP are grouped together.
    /// </summary>
    IpAddress
}
