using System.Threading.RateLimiting;

namespace OBSAVIK.RateLimiters;
/// <summary>  
/// These settings define how a rate limiter policy should determine whether a client's requests should be limited based on their user or IP address  
/// </summary>  
public class RateLimiterOptions
{
    /// <summary>  
    /// Gets or sets the name of the rate limiter policy.  
    /// </summary>  
    public string Name { get; set; }
    /// <summary>  
    /// Gets or sets the queue processing order.  
    /// </summary>        
    public QueueProcessingOrder QueueProcessingOrder { get; set; }
    /// <summary>  
    /// Gets or sets the BucketStrategy
    /// </summary>  
    public BucketStrategy BucketStrategy { get; set; }
    /// <summary>  
    /// Gets or sets the maximum number of tokens in the bucket.  
    /// Default is 10.  
    /// </summary>  
    public int TokenLimit { get; set; } = 10;
    /// <summary>  
    /// Gets or sets the number of tokens to refill per period.  
    /// Default is 4.  
    /// </summary>  
    public int TokensPerPeriod { get; set; } = 4;
    /// <summary>  
    /// Gets or sets the replenishment period in seconds.  
    /// Default is 60 seconds.  
    /// </summary>  
    public int ReplenishmentPeriodInSeconds { get; set; } = 60;
    /// <summary>  
    /// Gets or sets the maximum number of requests that can be queued.  
    /// Default is 3  
    /// </summary>  
    public int QueueLimit { get; set; } = 3;
    /// <summary>  
    /// Gets or sets a value indicating whether to automatically replenish tokens.  
    /// Default is true.  
    /// </summary>  
    public bool AutoReplenishment { get; set; } = true;
    /// <summary>  
    /// Gets or sets the status code to return when a request is rejected due to rate limiting.  
    /// Default is 429 (Too Many Requests).  
    /// </summary>  
    public int RejectStatusCode { get; set; } = 429;
}
