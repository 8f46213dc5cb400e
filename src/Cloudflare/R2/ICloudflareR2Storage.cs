namespace OBSAVIK.Cloudflare.R2;

/// <summary>
/// VersionId is the key's file name without extension.
/// </summary>
public record ObjectVersionInfo(
    string VersionId,
    string Key,
    DateTime? LastModified,
    long? Size);

/// <summary>
/// For non-versioned puts VersionKey equals LogicalPath and VersionEtag is null.
/// </summary>
public record PutVersionResult(
    string? VersionId,     // null for non-versioned puts
    string LogicalPath,    // e.g. "docs/report.pdf"
    string VersionKey,     // e.g. "__versions/docs/report.pdf/abc123.pdf"
    string? VersionEtag,   // S3 ETag of version object (no quotes)
    string LatestEtag);    // S3 ETag of latest object (no quotes)
