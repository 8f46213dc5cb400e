/*
 * Runs CloudflareR2Storage against an S3-compatible server at ServiceUrl. Each test instance
 * uploads under its own random folder, so runs and tests do not see each other's objects. The
 * tests read objects back through presigned and public URLs with a plain HttpClient. They check
 * the layout of version keys, the content type and metadata headers, multipart uploads of large
 * and forward-only streams, version listing, and existence checks.
 */
using System.Text;
using Microsoft.Extensions.DependencyInjection;
using OBSAVIK.Cloudflare.R2;

namespace OBSAVIK.Tests;

/// <summary>A stream that can't seek, as a network body is.</summary>
internal sealed class ForwardOnlyStream(byte[] bytes) : MemoryStream(bytes)
{
    /// <summary>
    /// Reports no seeking, so the storage cannot read a length or rewind, while the bytes still
    /// come from the buffer.
    /// </summary>
    public override bool CanSeek => false;
}

public class CloudflareR2Tests
{
    /// <summary>The R2 stand-in that stubs/start.sh starts, or another through OBSAVIK_TEST_R2.</summary>
    private static string ServiceUrl => Environment.GetEnvironmentVariable("OBSAVIK_TEST_R2") ?? "https://127.0.0.1:4568";

    /// <summary>
    /// The "N" format gives 32 hex digits with no dashes, so the folder is one path segment.
    /// </summary>
    private readonly string _folder = $"tests/{Guid.NewGuid():N}";

    /// <summary>
    /// Each test gets fresh options; the optional callback runs last, so it can override any of the
    /// defaults set here.
    /// </summary>
    private static ServiceProvider Build(Action<CloudflareR2StorageConfigurations>? change = null) => TestServices.Build([], services => services
        .Configure<CloudflareR2StorageConfigurations>(o =>
        {
            o.AccountId = "local";
            o.AccessKeyId = "S3RVER";
            o.SecretAccessKey = "S3RVER";
            o.BucketName = "obsavik-tests";
            o.ServiceUrl = ServiceUrl;
            o.Timeout = TimeSpan.FromSeconds(30);
            change?.Invoke(o);
        })
        .AddScoped<ICloudflareR2Storage, CloudflareR2Storage>());

    /// <summary>
    /// Resolves the storage from a new scope because it is registered as scoped.
    /// </summary>
    private static ICloudflareR2Storage Storage(ServiceProvider services) => services.CreateScope().ServiceProvider.GetRequiredService<ICloudflareR2Storage>();

    private static async Task<HttpResponseMessage> Download(string url)
    {
        using var client = new HttpClient();
        var response = await client.GetAsync(url);
        // Fails the test on any non-success status before the body is read.
        response.EnsureSuccessStatusCode();
        return response;
    }

    [Fact]
    public async Task VersionedUploadIsReadBackThroughPresignedUrls()
    {
        using var services = Build();
        var storage = Storage(services);
        var path = $"/{_folder}/report.txt";

        // The path has a leading slash, which the expected keys below show being dropped.
        var result = await storage.UploadAsync(path, new MemoryStream("first"u8.ToArray()), contentType: "text/plain", versionId: "v1");

        // Version copies live under "__versions/", then the logical path, then the version id with
        // the original file's extension.
        Assert.Equal($"__versions/{_folder}/report.txt/v1.txt", result.VersionKey);
        Assert.Equal($"{_folder}/report.txt", result.LogicalPath);
        Assert.False(string.IsNullOrEmpty(result.VersionEtag));
        Assert.False(string.IsNullOrEmpty(result.LatestEtag));
        Assert.Equal("first", await (await Download(storage.GetPresignedGetUrlForVersion(path, "v1", TimeSpan.FromMinutes(5)))).Content.ReadAsStringAsync());
        // The unversioned URL serves the latest object, which this upload also wrote.
        var latest = await Download(storage.GetPresignedGetUrl(path, TimeSpan.FromMinutes(5)));
        Assert.Equal("first", await latest.Content.ReadAsStringAsync());
        Assert.Equal("text/plain", latest.Content.Headers.ContentType!.MediaType);
    }

    [Fact]
    public async Task JsonAndObjectsKeepTheirBytesAndMetadata()
    {
        using var services = Build();
        // Another process's storage finds the bucket that exists already.
        var storage = Storage(services);

        // A string body is stored as JSON content, and each user metadata entry comes back as an
        // x-amz-meta- header.
        await storage.UploadAsync($"{_folder}/raw.json", "{\"a\":1}", userMetadata: new Dictionary<string, string> { ["owner"] = "ann" });
        // An object is serialized to JSON; the version id contains a space and a '/', which are
        // not safe in a key segment.
        await storage.UploadAsync($"{_folder}/object.json", new { Name = "Ann", Age = 3 }, versionId: "2024 01/05");

        var raw = await Download(storage.GetPresignedGetUrl($"{_folder}/raw.json", TimeSpan.FromMinutes(5)));
        Assert.Equal("{\"a\":1}", await raw.Content.ReadAsStringAsync());
        Assert.Equal("application/json", raw.Content.Headers.ContentType!.MediaType);
        Assert.Equal("ann", raw.Headers.GetValues("x-amz-meta-owner").Single());
        Assert.Equal($"{_folder}/raw.json", raw.Headers.GetValues("x-amz-meta-logical-path").Single());

        // The version id's unsafe characters become '_' in its key; the metadata keeps it as given.
        var version = await Download(storage.GetPresignedGetUrlForVersion($"{_folder}/object.json", "2024 01/05", TimeSpan.FromMinutes(5)));
        Assert.Equal("{\"Name\":\"Ann\",\"Age\":3}", await version.Content.ReadAsStringAsync());
        Assert.Equal("2024 01/05", version.Headers.GetValues("x-amz-meta-version-id").Single());
        // Tracing the id: '2','0','2','4' are kept, ' ' becomes '_', '0','1' are kept, '/' becomes
        // '_', '0','5' are kept, giving 2024_01_05 before the .json extension.
        Assert.True(await storage.ExistsAsync($"__versions/{_folder}/object.json/2024_01_05.json", default));
    }

    [Fact]
    public async Task LargeAndForwardOnlyUploadsGoInParts()
    {
        // 1024 KB is 1 MiB, so the 3 MiB buffer below is over the limit.
        using var services = Build(o => o.MaxFileSizeKb = 1024);
        var storage = Storage(services);
        var bytes = new byte[3 * 1024 * 1024];
        // A fixed seed gives the same bytes on every run.
        new Random(7).NextBytes(bytes);

        await storage.UploadAsync($"{_folder}/large.bin", new MemoryStream(bytes), contentType: "application/octet-stream");
        // A stream that can't seek has no length, so only the multipart path can take it.
        await storage.UploadAsync($"{_folder}/small.bin", new ForwardOnlyStream(bytes[..1000]), contentType: "application/octet-stream", versionId: "v1");

        // The whole 3 MiB must come back byte for byte, so the parts were joined in order.
        Assert.Equal(bytes, await (await Download(storage.GetPresignedGetUrl($"{_folder}/large.bin", TimeSpan.FromMinutes(5)))).Content.ReadAsByteArrayAsync());
        Assert.Equal(bytes[..1000], await (await Download(storage.GetPresignedGetUrl($"{_folder}/small.bin", TimeSpan.FromMinutes(5)))).Content.ReadAsByteArrayAsync());
    }

    [Fact]
    public async Task VersionsAreListedNewestFirstUpToMax()
    {
        using var services = Build();
        var storage = Storage(services);
        foreach (var version in new[] { "v1", "v3", "v2" })
        {
            // The body of each version is its own id, so each object is two bytes long.
            await storage.UploadAsync($"{_folder}/doc.txt", new MemoryStream(Encoding.UTF8.GetBytes(version)), contentType: "text/plain", versionId: version);
        }

        // Uploaded as v1, v3, v2 but expected as v3, v2, v1: the order follows the version ids,
        // not the upload order.
        Assert.Equal(["v3", "v2", "v1"], (await storage.ListVersionsAsync($"{_folder}/doc.txt")).Select(v => v.VersionId));
        // The leading slash does not change which versions are found.
        var two = await storage.ListVersionsAsync($"/{_folder}/doc.txt", max: 2);
        Assert.Equal(["v3", "v2"], two.Select(v => v.VersionId));
        // "v3" in UTF-8 is two bytes.
        Assert.Equal(2, two[0].Size);
        Assert.Empty(await storage.ListVersionsAsync($"{_folder}/never-uploaded.txt"));
        Assert.True(await storage.ExistsAsync($"{_folder}/doc.txt", default));
        Assert.False(await storage.ExistsAsync($"{_folder}/missing.txt", default));
    }

    [Fact]
    public void PublicUrlsJoinTheDownloadUrlAndTheEscapedPath()
    {
        using var services = Build(o => o.DownloadUrl = "https://files.example.com/");
        using var withoutDownloadUrl = Build();

        // The trailing slash of the download URL and the path's leading slash give one '/', and
        // the space and '#' are percent-escaped.
        Assert.Equal("https://files.example.com/docs/a%20b%23.pdf", Storage(services).GetPublicDownloadUrl("/docs/a b#.pdf"));
        // Without a DownloadUrl there is no public link.
        Assert.Null(Storage(withoutDownloadUrl).GetPublicDownloadUrl("docs/a.pdf"));
    }
}
