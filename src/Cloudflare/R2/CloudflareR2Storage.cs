/*
 * Stores objects in a Cloudflare R2 bucket through the S3 client, with versioning built from plain
 * keys. Each upload first makes sure the bucket exists, which happens once per instance. It then
 * picks a single PUT or a multipart upload, based on whether the stream is seekable and on the
 * configured size limit. A versioned upload writes the content under a __versions/ key and then
 * copies it server-side onto the plain key, so the plain key holds the latest upload. Listing,
 * presigning and public URLs rebuild keys through NormalizePath and the same version key format.
 */
using Amazon.Runtime;
using Amazon.S3;
using Amazon.S3.Model;
using Amazon.S3.Util;
using Microsoft.Extensions.Options;
using Newtonsoft.Json;
using System.Net;
using System.Text;

namespace OBSAVIK.Cloudflare.R2;

public partial class CloudflareR2Storage : ICloudflareR2Storage
{
    /// <summary>
    /// Built once in the constructor from the bound options; every remote call in the class goes
    /// through it.
    /// </summary>
    private readonly IAmazonS3 _amazonS3Client;
    private readonly CloudflareR2StorageConfigurations _configurations;

    /// <summary>
    /// With no positive MaxFileSizeKb, seekable streams up to this length go up in one PUT; longer
    /// or non-seekable streams go multipart.
    /// </summary>
    private const long DefaultSinglePartMaxBytes = 64 * 1024 * 1024; // 64 MB
    /// <summary>
    /// Part size paired with the 64 MB default, so a 20 MB non-seekable stream goes up as parts of
    /// 8, 8 and 4 MB.
    /// </summary>
    private const int DefaultMultipartPartBytes = 8 * 1024 * 1024;  // 8 MB
    /// <summary>
    /// Floor for a part size derived from MaxFileSizeKb; every part but the last is filled to the
    /// full part size, so no earlier part falls below it.
    /// </summary>
    private const int MinMultipartPartBytes = 5 * 1024 * 1024; // 5 MB

    /// <summary>
    /// Set only after the check or creation succeeds, so a failed attempt is tried again on the
    /// next upload.
    /// </summary>
    private bool _bucketEnsured;
    /// <summary>
    /// Lets one caller at a time run the bucket check; the flag is tested again inside the lock so
    /// concurrent first uploads don't each try to create the bucket.
    /// </summary>
    private readonly SemaphoreSlim _ensureLock = new(1, 1);

    public CloudflareR2Storage(IOptionsSnapshot<CloudflareR2StorageConfigurations> options)
    {
        _configurations = options.Value;

        var creds = new BasicAWSCredentials(_configurations.AccessKeyId, _configurations.SecretAccessKey);
        var s3cfg = new AmazonS3Config
        {
            ServiceURL = string.IsNullOrWhiteSpace(_configurations.ServiceUrl)
                ? ("https://" + _configurations.AccountId + ".r2.cloudflarestorage.com")
                : _configurations.ServiceUrl.Trim(),
            ConnectTimeout = _configurations.ConnectTimeout,
            Timeout = _configurations.Timeout
        };

        _amazonS3Client = new AmazonS3Client(creds, s3cfg);
    }

    // === auto-create bucket if missing ===
    private async Task EnsureBucketExistsAsync(CancellationToken cancellationToken)
    {
        if (_bucketEnsured) return;

        await _ensureLock.WaitAsync(cancellationToken);
        try
        {
            if (_bucketEnsured) return;

            var exists = await AmazonS3Util.DoesS3BucketExistV2Async(_amazonS3Client, _configurations.BucketName);
            if (!exists)
            {
                // Errors saying the bucket already exists are swallowed, so a bucket created
                // elsewhere between the check and the PUT still counts as success; other errors
                // propagate and leave the flag unset.
                try
                {
                    // R2 usually creates in account region by default
                    await _amazonS3Client.PutBucketAsync(new PutBucketRequest
                    {
                        BucketName = _configurations.BucketName
                    }, cancellationToken);
                }
                catch (AmazonS3Exception ex) when (string.Equals(ex.ErrorCode, "BucketAlreadyOwnedByYou", StringComparison.OrdinalIgnoreCase)
                                                || string.Equals(ex.ErrorCode, "BucketAlreadyExists", StringComparison.OrdinalIgnoreCase))
                {
                    // race or pre-existing; fine
                }
            }

            _bucketEnsured = true;
        }
        finally
        {
            // Released in finally so a failed check doesn't block later uploads waiting on the
            // lock.
            _ensureLock.Release();
        }
    }

    private (long singlePartUpTo, int partSizeBytes) ResolveUploadSizesFromConfig()
    {
        if (_configurations.MaxFileSizeKb > 0)
        {
            var maxFileBytes = (long)_configurations.MaxFileSizeKb * 1024;
            // The part size is the file limit itself, raised to at least 5 MB and kept within the
            // largest array; for example MaxFileSizeKb 20480 gives 20 MB files and 20 MB parts,
            // while 1024 gives a 1 MB single-part limit but 5 MB parts.
            var safePart = (int)Math.Min(Math.Max(maxFileBytes, MinMultipartPartBytes), Array.MaxLength);
            return (maxFileBytes, safePart);
        }

        // No positive limit configured: 64 MB single-part threshold with 8 MB parts.
        return (DefaultSinglePartMaxBytes, DefaultMultipartPartBytes);
    }

    // === helpers ===
    private static string NormalizePath(string p)
    {
        // Strips surrounding whitespace and every leading slash, so " /docs/a.pdf" and
        // "docs/a.pdf" map to the same key; inner and trailing slashes stay.
        return p.Trim().TrimStart('/');
    }
    /// <summary>
    /// S3 returns ETags wrapped in double quotes; null or empty is passed through as is.
    /// </summary>
    private static string StripQuotes(string? etag) => string.IsNullOrEmpty(etag) ? etag! : etag.Trim('"');


    private async Task<string> UploadSimpleAsync(
        string key, Stream input, string contentType,
        string? versionId, string logicalPath, IDictionary<string, string>? userMetadata,
        CancellationToken cancellationToken)
    {
        // ensure seekable for retries / SigV4
        if (input.CanSeek) input.Position = 0;

        // Seekable input was rewound just above, so the whole stream is sent even if the caller
        // had already read part of it.
        var put = new PutObjectRequest
        {
            BucketName = _configurations.BucketName,
            Key = key,
            InputStream = input,
            ContentType = contentType,
            DisablePayloadSigning = true,
            DisableDefaultChecksumValidation = true
        };

        // version-id is stored only for versioned puts, while logical-path always records the
        // normalized plain key, even on a version object.
        if (!string.IsNullOrWhiteSpace(versionId)) put.Metadata["version-id"] = versionId!;
        put.Metadata["logical-path"] = logicalPath;
        // User metadata is applied last, so a user key named version-id or logical-path replaces
        // the value set above.
        if (userMetadata is not null)
        {
            foreach (var kv in userMetadata)
                put.Metadata[kv.Key] = kv.Value; // "x-amz-meta-*" header will be added automatically
        }

        var putRes = await _amazonS3Client.PutObjectAsync(put, cancellationToken);
        return StripQuotes(putRes.ETag);
    }

    /// <summary>
    /// Uploads the stream from its current position as numbered parts, completes the upload and
    /// returns its unquoted ETag; any failure aborts the upload before rethrowing.
    /// </summary>
    private async Task<string> PutMultipartAsync(
        string key, Stream input, string contentType,
        string? versionId, string logicalPath, IDictionary<string, string>? userMetadata,
        int partSizeBytes, CancellationToken cancellationToken)
    {
        // Content type and metadata go on the initiate request, since the individual parts carry
        // none.
        var initReq = new InitiateMultipartUploadRequest
        {
            BucketName = _configurations.BucketName,
            Key = key,
            ContentType = contentType
        };

        if (!string.IsNullOrWhiteSpace(versionId)) initReq.Metadata["version-id"] = versionId!;
        initReq.Metadata["logical-path"] = logicalPath;
        if (userMetadata is not null)
        {
            foreach (var kv in userMetadata)
                initReq.Metadata[kv.Key] = kv.Value;
        }
        var initResponse = await _amazonS3Client.InitiateMultipartUploadAsync(initReq, cancellationToken);

        var partETags = new List<PartETag>();
        // One buffer serves every part, and each part's MemoryStream wraps it without copying;
        // awaiting each part before the next read keeps a part's bytes from being overwritten
        // mid-upload.
        var buffer = new byte[partSizeBytes];
        int partNumber = 1;

        try
        {
            // ReadAtLeastAsync fills the whole buffer unless the stream ends, so every part but
            // the last is exactly partSizeBytes; e.g. 20 MB with 8 MB parts reads 8, 8, 4, then 0
            // ends the loop.
            int read;
            // NOTE: input must be seekable if your SDK/clients do retries or SigV4 checksums.
            // The first part is sent even when empty, because an upload must have one part.
            while ((read = await input.ReadAtLeastAsync(buffer.AsMemory(0, buffer.Length), buffer.Length, throwOnEndOfStream: false, cancellationToken)) > 0 || partNumber == 1)
            {
                // per-part Content-Length = 'read'
                using var ms = new MemoryStream(buffer, 0, read, writable: false);

                var upReq = new UploadPartRequest
                {
                    BucketName = _configurations.BucketName,
                    Key = key,
                    UploadId = initResponse.UploadId,
                    PartNumber = partNumber++,
                    PartSize = read, // IMPORTANT: exact bytes in this part
                    InputStream = ms,
                    DisablePayloadSigning = true,
                    DisableDefaultChecksumValidation = true
                };

                var upRes = await _amazonS3Client.UploadPartAsync(upReq, cancellationToken);
                // PartNumber was taken from the counter before its increment, so the recorded
                // number matches the one sent, and the list stays in upload order for completion.
                partETags.Add(new PartETag(upReq.PartNumber.GetValueOrDefault(partNumber), upRes.ETag));
            }

            var complete = new CompleteMultipartUploadRequest
            {
                BucketName = _configurations.BucketName,
                Key = key,
                UploadId = initResponse.UploadId
            };
            complete.AddPartETags(partETags);

            var final = await _amazonS3Client.CompleteMultipartUploadAsync(complete, cancellationToken);
            return StripQuotes(final.ETag);
        }
        catch
        {
            // Ensure we don't leave dangling multiparts (cost & cleanup), even when the caller's
            // token has been cancelled
            await _amazonS3Client.AbortMultipartUploadAsync(new AbortMultipartUploadRequest
            {
                BucketName = _configurations.BucketName,
                Key = key,
                UploadId = initResponse.UploadId
            }, CancellationToken.None);
            // Rethrows the original exception after the abort; if the abort itself throws, that
            // exception propagates instead.
            throw;
        }
    }


    /// <summary>
    /// Non-versioned puts report the plain key as VersionKey and no version ETag; versioned puts
    /// report both keys and both ETags.
    /// </summary>
    public async Task<PutVersionResult> UploadAsync(
        string logicalPath,
        Stream input,
        string contentType,
        string? versionId = null,
        IDictionary<string, string>? userMetadata = null,
        CancellationToken cancellationToken = default)
    {
        // Runs on every upload, but returns at once after the first success.
        await EnsureBucketExistsAsync(cancellationToken);

        var normalized = NormalizePath(logicalPath);
        // The plain key's extension is reused on the version key, so version objects keep the same
        // suffix.
        var fileExt = Path.GetExtension(normalized);

        (long singleMax, int partSize) = ResolveUploadSizesFromConfig();
        string etagLatest;

        // Non-version put (overwrite latest)
        if (string.IsNullOrWhiteSpace(versionId))
        {
            // Length is only checked on seekable streams; non-seekable ones always take the
            // multipart path whatever their size.
            etagLatest = (input.CanSeek && input.Length <= singleMax)
                ? await UploadSimpleAsync(normalized, input, contentType, null, normalized, userMetadata, cancellationToken)
                : await PutMultipartAsync(normalized, input, contentType, null, normalized, userMetadata, partSize, cancellationToken);

            return new PutVersionResult(
                VersionId: null,
                LogicalPath: normalized,
                VersionKey: normalized,
                VersionEtag: null,
                LatestEtag: etagLatest
            );
        }

        // Versioned put
        var vid = versionId.Trim();
        var safeVersion = SanitizeVersionSegment(vid);
        // e.g. "docs/report.pdf" with a sanitized segment S becomes
        // "__versions/docs/report.pdf/S.pdf"; GetPresignedGetUrlForVersion and ListVersionsAsync
        // rely on this same form.
        var versionKey = $"__versions/{normalized}/{safeVersion}{fileExt}";

        // Metadata on the version object records the trimmed version id, not the sanitized
        // segment.
        var versionEtag = (input.CanSeek && input.Length <= singleMax)
            ? await UploadSimpleAsync(versionKey, input, contentType, vid, normalized, userMetadata, cancellationToken)
            : await PutMultipartAsync(versionKey, input, contentType, vid, normalized, userMetadata, partSize, cancellationToken);

        // Promote version -> latest
        var copyReq = new CopyObjectRequest
        {
            SourceBucket = _configurations.BucketName,
            SourceKey = versionKey,
            DestinationBucket = _configurations.BucketName,
            DestinationKey = normalized,
            MetadataDirective = S3MetadataDirective.COPY
        };

        // The COPY directive carries the version's content type and metadata, version-id included,
        // onto the plain key; if the copy fails, the version object stays and the exception
        // propagates.
        var copyRes = await _amazonS3Client.CopyObjectAsync(copyReq, cancellationToken);
        etagLatest = StripQuotes(copyRes.ETag);

        return new PutVersionResult(
            VersionId: vid,
            LogicalPath: normalized,
            VersionKey: versionKey,
            VersionEtag: versionEtag,
            LatestEtag: etagLatest
        );
    }

    // Upload JSON from already-serialized string
    public Task<PutVersionResult> UploadAsync(
        string logicalPath,
        string json,
        string? versionId = null,
        IDictionary<string, string>? userMetadata = null,
        CancellationToken cancellationToken = default)
    {
        // Encoding.UTF8.GetBytes writes no byte order mark, so the object starts directly with the
        // JSON text.
        var bytes = Encoding.UTF8.GetBytes(json);
        // IMPORTANT: give a seekable stream so we can know Length and retry safely
        var ms = new MemoryStream(bytes, 0, bytes.Length, writable: false, publiclyVisible: true);
        return UploadAsync(
            logicalPath,
            ms,
            contentType: "application/json",
            versionId: versionId,
            userMetadata: userMetadata,
            cancellationToken: cancellationToken
        );
    }

    // Upload JSON from a reference/object (will serialize)
    public Task<PutVersionResult> UploadAsync<T>(
        string logicalPath,
        T input,
        string? versionId = null,
        IDictionary<string, string>? userMetadata = null,
        CancellationToken cancellationToken = default)
    {
        // Serialized with Newtonsoft defaults; a null input uploads the text "null".
        var json = JsonConvert.SerializeObject(input);
        return UploadAsync(
            logicalPath,
            json,
            versionId: versionId,
            userMetadata: userMetadata,
            cancellationToken: cancellationToken
        );
    }


    /// <summary>
    /// Reads every page under the path's version prefix, then returns at most max entries ordered
    /// by VersionId descending, compared ordinally.
    /// </summary>
    public async Task<IReadOnlyList<ObjectVersionInfo>> ListVersionsAsync(
        string logicalPath,
        int max = 100,
        CancellationToken cancellationToken = default)
    {
        var prefix = $"__versions/{NormalizePath(logicalPath)}/";
        // The 256 cap is only an allocation hint; a negative max makes this constructor throw, and
        // zero gives an empty result after the full listing.
        var results = new List<ObjectVersionInfo>(capacity: Math.Min(max, 256));

        string? continuationToken = null;
        do
        {
            var list = await _amazonS3Client.ListObjectsV2Async(new ListObjectsV2Request
            {
                BucketName = _configurations.BucketName,
                Prefix = prefix,
                ContinuationToken = continuationToken,
                MaxKeys = 1000
            }, cancellationToken);

            foreach (var obj in list.S3Objects ?? [])
            {
                // extract version ID from filename (remove extension)
                var vid = Path.GetFileNameWithoutExtension(obj.Key);
                results.Add(new ObjectVersionInfo(
                    VersionId: vid,
                    Key: obj.Key,
                    LastModified: obj.LastModified,
                    Size: obj.Size));
            }

            // Every page is read, because the keys come in ascending order and the newest
            // versions may be on the last page.
            continuationToken = list.IsTruncated.GetValueOrDefault()
                ? list.NextContinuationToken
                : null;

        } while (continuationToken is not null);

        // newest first by VersionId, then the first max of them
        results.Sort((a, b) => string.Compare(b.VersionId, a.VersionId, StringComparison.Ordinal));
        return results.Take(max).ToList();
    }

    /// <summary>
    /// The key is used exactly as given, without NormalizePath; only a 404 maps to false, and any
    /// other S3 error propagates.
    /// </summary>
    public async Task<bool> ExistsAsync(string key, CancellationToken cancellationToken)
    {
        try
        {
            var req = new GetObjectMetadataRequest
            {
                BucketName = _configurations.BucketName,
                Key = key
            };

            await _amazonS3Client.GetObjectMetadataAsync(req, cancellationToken);
            return true; // 200 OK → exists
        }
        catch (AmazonS3Exception ex) when (ex.StatusCode == HttpStatusCode.NotFound)
        {
            return false; // 404 → doesn’t exist
        }
    }

    private string Presign(string key, TimeSpan ttl)
    {
        if (_amazonS3Client is AmazonS3Client concrete)
        {
            // Expiry is counted from the current local time, e.g. a ttl of 15 minutes gives a URL
            // valid until 15 minutes after this call.
            var req = new GetPreSignedUrlRequest
            {
                BucketName = _configurations.BucketName,
                Key = key,
                Verb = HttpVerb.GET,
                Expires = DateTime.Now.Add(ttl)
            };
            return concrete.GetPreSignedURL(req);
        }

        throw new NotSupportedException("Presigning requires an AmazonS3Client instance.");
    }

    public string GetPresignedGetUrl(string logicalPath, TimeSpan ttl)
        => Presign(NormalizePath(logicalPath), ttl);

    /// <summary>
    /// Builds the version key the same way UploadAsync does, so versionId must match the id given
    /// at upload.
    /// </summary>
    public string GetPresignedGetUrlForVersion(string logicalPath, string versionId, TimeSpan ttl)
    {
        var normalized = NormalizePath(logicalPath);
        var ext = Path.GetExtension(normalized);
        var key = $"__versions/{normalized}/{SanitizeVersionSegment(versionId)}{ext}";
        return Presign(key, ttl);
    }

    /// <summary>
    /// e.g. "docs/my file.pdf" becomes "docs/my%20file.pdf"; empty segments are dropped, so "a//b"
    /// becomes "a/b".
    /// </summary>
    private static string UriEscapeKey(string key)
    {
        // Preserve slashes, escape each segment
        var parts = key.Split('/', StringSplitOptions.RemoveEmptyEntries);
        for (int i = 0; i < parts.Length; i++)
            parts[i] = Uri.EscapeDataString(parts[i]);
        return string.Join('/', parts);
    }

    /// <summary>
    /// Returns null when no DownloadUrl is set; trailing slashes are trimmed from the base so
    /// exactly one slash joins it to the escaped path.
    /// </summary>
    public string? GetPublicDownloadUrl(string logicalPath)
    {
        if (string.IsNullOrWhiteSpace(_configurations.DownloadUrl))
            return null;

        var baseUrl = _configurations.DownloadUrl.TrimEnd('/');
        var normalized = NormalizePath(logicalPath);
        var pathEncoded = UriEscapeKey(normalized);

        return $"{baseUrl}/{pathEncoded}";
    }
}
