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

/// <summary>
/// Provides operations for interacting with a Cloudflare R2 Storage bucket.
/// </summary>
public interface ICloudflareR2Storage
{
    /// <summary>
    /// Asynchronously uploads data from a stream to the specified logical path in storage.
    /// </summary>
    /// <param name="logicalPath">The unique identifier for the file in the storage system.</param>
    /// <param name="input">The stream containing the data to upload.</param>
    /// <param name="contentType">The MIME type of the content being uploaded.</param>
    /// <param name="versionId">An optional version identifier for the file being uploaded.</param>
    /// <param name="userMetadata">Optional custom metadata to associate with the uploaded file.</param>
    /// <param name="cancellationToken">A cancellation token to observe while waiting for the operation to complete.</param>
    /// <returns> A task representing the asynchronous operation. The result contains the version identifier of the uploaded file.</returns>
    Task<PutVersionResult> UploadAsync(string logicalPath, Stream input, string contentType, string? versionId = null,
        IDictionary<string, string>? userMetadata = null, CancellationToken cancellationToken = default);

    /// <summary>
    /// Asynchronously uploads a JSON string content to a specific logical path in storage.
    /// </summary>
    /// <param name="logicalPath">The logical path in the storage system where the JSON file will be saved.</param>
    /// <param name="json">The JSON content to be uploaded.</param>
    /// <param name="versionId">An optional version identifier for the file</param>
    /// <param name="userMetadata">Optional custom metadata to associate with the uploaded file.</param>
    /// <param name="cancellationToken">A token used to cancel the upload operation if needed.</param>
    /// <returns> A task representing the asynchronous operation. The result contains the version identifier of the uploaded file.</returns>
    Task<PutVersionResult> UploadAsync(string logicalPath, string json, string? versionId = null,
        IDictionary<string, string>? userMetadata = null, CancellationToken cancellationToken = default);

    /// <summary>
    /// Uploads an object to a specified logical path asynchronously.
    /// </summary>
    /// <param name="logicalPath">The logical path where the object will be stored.</param>
    /// <param name="input">The object to be uploaded. It must be serializable to JSON with a content type of "application/json".</param>
    /// <param name="versionId">An optional version identifier for the uploaded object.</param>
    /// <param name="userMetadata">Optional metadata to associate with the uploaded object.</param>
    /// <param name="cancellationToken">A token for cancelling the upload operation.</param>
    /// <typeparam name="T">The type of the object to be uploaded.</typeparam>
    /// <returns> A task representing the asynchronous operation. The result contains the version identifier of the uploaded file.</returns>
    Task<PutVersionResult> UploadAsync<T>(string logicalPath, T input, string? versionId = null,
        IDictionary<string, string>? userMetadata = null, CancellationToken cancellationToken = default);

    /// <summary>
    /// Lists the versions of a file stored at a specified logical path.
    /// </summary>
    /// <param name="logicalPath">The logical path of the file to list versions for.</param>
    /// <param name="max">The maximum number of versions to retrieve. Defaults to 100.</param>
    /// <param name="cancellationToken">A token to cancel the operation if needed.</param>
    /// <returns> A task representing the asynchronous operation. The result contains a read-only list of version information. </returns>
    Task<IReadOnlyList<ObjectVersionInfo>> ListVersionsAsync(string logicalPath, int max = 100,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Asynchronously determines whether a specified item exists in the storage system.
    /// </summary>
    /// <param name="key">The key of the item to check for existence.</param>
    /// <param name="cancellationToken">A cancellation token to observe while waiting for the task to complete.</param>
    /// <returns>
    /// A task that returns <c>true</c> if the item exists; otherwise, <c>false</c>.
    /// </returns>
    Task<bool> ExistsAsync(string key, CancellationToken cancellationToken);

    /// <summary>
    /// Generates a pre-signed URL that provides temporary access to the specified logical path.
    /// </summary>
    /// <param name="logicalPath">The logical path to the object for which the URL is being generated.</param>
    /// <param name="ttl">The duration for which the URL remains valid.</param>
    /// <returns>A string containing the pre-signed URL.</returns>
    string GetPresignedGetUrl(string logicalPath, TimeSpan ttl);

    /// <summary>
    /// Generates a presigned URL that provides temporary access to a specific version of an object in storage.
    /// </summary>
    /// <param name="logicalPath">The logical path of the object to generate the URL for.</param>
    /// <param name="versionId">The version identifier of the object to generate the URL for.</param>
    /// <param name="ttl">The duration for which the pre-signed URL should remain valid.</param>
    /// <returns>A presigned URL as a string.</returns>
    string GetPresignedGetUrlForVersion(string logicalPath, string versionId, TimeSpan ttl);

    /// <summary>
    /// Generates a public download URL for an object in storage.
    /// </summary>
    /// <param name="logicalPath">The logical path of the object to generate the URL for.</param>
    /// <returns>A string containing the public download URL.</returns>
    string GetPublicDownloadUrl(string logicalPath);
}
