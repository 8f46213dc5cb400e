/*
 * Holds the settings that one client registration is built from: the target address, default
 * headers, retry and timeout figures, breaker thresholds and primary handler options. Validate
 * checks them after the configuring delegate has run and throws for values the policy code can't
 * use, such as a non-positive delay or timeout or a relative BaseAddress.
 */
namespace OBSAVIK.Http;

public class HttpClientOptions
{
    public bool EnableLogging { get; set; } = false;
    /// <summary>
    /// Null means the overall deadline is derived from the per-try timeout, the retry count and the
    /// waits; a set value must be positive.
    /// </summary>
    public int? OverallTimeoutSeconds { get; set; }
    public bool UseOptimisticTimeout { get; set; }

    /// <summary>
    /// Obsoleto: usá PerTryTimeoutSeconds.
    /// </summary>
    [Obsolete("Use PerTryTimeoutSeconds instead.")]
    public int TimeoutSeconds
    {
        // Both accessors map onto PerTryTimeoutSeconds, so setting TimeoutSeconds limits each
        // attempt, not the whole call.
        get => PerTryTimeoutSeconds; set => PerTryTimeoutSeconds = value;
        // backward-compat: mapea a PerTry por defecto
    }

    public string Name { get; set; } = string.Empty;

    public string BaseAddress { get; set; } = string.Empty;

    public int RetryCount { get; set; } = 3;

    /// <summary>
    /// The base of the exponential wait: attempt n waits BaseDelaySeconds raised to the power n, in
    /// seconds.
    /// </summary>
    public double BaseDelaySeconds { get; set; } = 2;

    /// <summary>
    /// Counts calls that still fail after all their retries, not single attempts.
    /// </summary>
    public int CircuitBreakerFailureCount { get; set; } = 2;

    public int CircuitBreakerDurationSeconds { get; set; } = 30;

    public int PerTryTimeoutSeconds { get; set; } = 30;

    public bool TreatNotFoundAsTransient { get; set; } = true;

    public bool PreferHttp2 { get; set; } = true;

    /// <summary>
    /// Tiempo en segundos para rotar conexiones/cookies pooled. 0 = sin rotación.
    /// </summary>
    public int? PooledConnectionLifetimeSeconds { get; set; } = 120;

    /// <summary>
    /// Habilita descompresión automática (gzip, brotli).
    /// </summary>
    public bool EnableAutomaticDecompression { get; set; } = true;

    public string? Accept { get; set; }

    public string? ClientID { get; set; }

    public string? ClientSecret { get; set; }

    public string? UserAgent { get; set; }

    public Dictionary<string, string>? DefaultHeaders { get; set; }


    #region Helpers

    /// <summary>
    /// Typed and Refit registrations pass allowEmptyName as true because they fall back to a
    /// default name; only named registrations require Name. IsWellFormedUriString with
    /// UriKind.Absolute also rejects relative paths, so ConfigureClient always receives an absolute
    /// address.
    /// </summary>
    internal void Validate(bool allowEmptyName = false)
    {
        if (!allowEmptyName)
            ArgumentException.ThrowIfNullOrWhiteSpace(Name);

        ArgumentException.ThrowIfNullOrWhiteSpace(BaseAddress);

        if (!Uri.IsWellFormedUriString(BaseAddress, UriKind.Absolute))
            throw new ArgumentException("BaseAddress must be a valid absolute URI", nameof(BaseAddress));

        if (RetryCount < 0)
            throw new ArgumentOutOfRangeException(nameof(RetryCount));

        if (BaseDelaySeconds <= 0)
            throw new ArgumentOutOfRangeException(nameof(BaseDelaySeconds));

        if (CircuitBreakerFailureCount <= 0)
            throw new ArgumentOutOfRangeException(nameof(CircuitBreakerFailureCount));

        if (CircuitBreakerDurationSeconds <= 0)
            throw new ArgumentOutOfRangeException(nameof(CircuitBreakerDurationSeconds));

        if (PerTryTimeoutSeconds <= 0)
            throw new ArgumentOutOfRangeException(nameof(PerTryTimeoutSeconds));

        // The is-pattern lets null through, because null asks for the derived deadline.
        if (OverallTimeoutSeconds is <= 0)
            throw new ArgumentOutOfRangeException(nameof(OverallTimeoutSeconds));
    }
    #endregion
}
