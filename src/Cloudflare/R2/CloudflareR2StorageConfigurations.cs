/*
 * Holds R2 account, credentials, bucket, optional endpoint and download base, upload limit in KB
 * (zero or less uses defaults) and two-second default timeouts.
 */
namespace OBSAVIK.Cloudflare.R2;

public class CloudflareR2StorageConfigurations
{
    public string AccountId { get; set; }
    public string AccessKeyId { get; set; }
    public string SecretAccessKey { get; set; }
    public string BucketName { get; set; }
    public string? ServiceUrl { get; set; }
    public int MaxFileSizeKb { get; set; }
    public string? DownloadUrl { get; set; }
    public TimeSpan ConnectTimeout { get; set; } = TimeSpan.FromSeconds(2);
    public TimeSpan Timeout { get; set; } = TimeSpan.FromSeconds(2);
}
