// An example caller: a web app that registers each part of the library from appsettings.json and
// uses it from its endpoints. Start the services first: bash stubs/start.sh
using Microsoft.AspNetCore.Mvc;
using OBSAVIK.Caches;
using OBSAVIK.Cloudflare.R2;
using OBSAVIK.Helpers;
using OBSAVIK.Http;
using OBSAVIK.Identity;
using OBSAVIK.Localizations;
using OBSAVIK.Lookups;
using OBSAVIK.RateLimiters;
using OBSAVIK.Upload;
using Refit;

var builder = WebApplication.CreateBuilder(args);
var configuration = builder.Configuration;

// Binds the "Caching" section onto the cache options; every later call through CacheExtensions,
// lookups and identity helpers relies on these registrations existing.
builder.Services.RegisterCacheServices(o => configuration.GetSection("Caching").Bind(o));
builder.Services.AddLocalization(o => o.ResourcesPath = "Resources");
// Registers the localizer for SharedResource, whose .resx files sit under the "Resources" path set
// on the line above.
builder.Services.RegisterStringLocalizer<SharedResource>();
builder.Services.RegisterRateLimiter(o => configuration.GetSection("RateLimiter").Bind(o));
builder.Services.AddSingleton<CountryStore>();
// Pairs the Country lookup cache with CountryDataManager, which reads from the singleton
// CountryStore registered just before, so each must be resolvable when a lookup misses the cache.
builder.Services.RegisterLookupsCache<Country, CountryDataManager>();
// Builds an ICountriesApi Refit client whose options come from the "CountriesApi" section, so that
// section decides which server /remote/countries calls.
builder.Services.RegisterRefitClient<ICountriesApi>(o => configuration.GetSection("CountriesApi").Bind(o));
builder.Services.Configure<CloudflareR2StorageConfigurations>(configuration.GetSection("CloudflareR2"));
// Scoped, so each request gets its own storage instance built from the CloudflareR2 options bound
// on the line above.
builder.Services.AddScoped<ICloudflareR2Storage, CloudflareR2Storage>();

var app = builder.Build();

// The library reports refusals as HttpRequestException with a status code.
app.Use(async (context, next) =>
{
    // Registered before localization and rate limiting, so it wraps them and every endpoint; an
    // exception with no status code fails the filter below and keeps propagating.
    try
    {
        await next(context);
    }
    catch (HttpRequestException ex) when (ex.StatusCode is { } status)
    {
        // The status carried by the exception becomes the response status, and its message becomes
        // the body, in place of a generic server error.
        context.Response.StatusCode = (int)status;
        await context.Response.WriteAsync(ex.Message);
    }
});
// Requests that name no supported culture fall back to "en"; only "en" and "es" are accepted, for
// both formatting and UI strings.
app.UseRequestLocalization(o => o.SetDefaultCulture("en").AddSupportedCultures("en", "es").AddSupportedUICultures("en", "es"));
app.UseRateLimiter();

// A null filter becomes "", which every name contains, so /countries with no filter pages through
// all countries, ten at a time by default.
app.MapGet("/countries", ([AsParameters] CountryLookupRequest request, HttpContext http) =>
    LookupsCacheExtensions.GetLookupCacheAsync<Country>(http.RequestServices, request,
        c => c.Name.Contains(request.Filter ?? "", StringComparison.OrdinalIgnoreCase), cancellationToken: http.RequestAborted));

app.MapPost("/countries", async (Country country, CountryStore store, HttpContext http) =>
{
    store.Add(country);
    // Runs after the Add so the cached pages drop and the next GET /countries sees the new
    // country.
    await LookupsCacheExtensions.InvalidateLookupCacheAsync<Country>(http.RequestServices, http.RequestAborted);
    // The name is URI-escaped so that a name with spaces or '&' still forms a valid query string
    // in the Location header.
    return Results.Created($"/countries?filter={Uri.EscapeDataString(country.Name)}", country);
});

// Goes out through the registered Refit client rather than reading the store, so its result
// depends on the server that "CountriesApi" points at.
app.MapGet("/remote/countries", (string? filter, ICountriesApi api) => api.GetCountriesAsync(filter));

app.MapPost("/login", async (Login login, HttpContext http) =>
{
    // Runs before the credentials are compared, so a locked-out address is checked even when the
    // password given is right.
    await IdentityCacheExtensions.CheckEmailAddressLockedOutAsync(http.RequestServices, login.Email, http.RequestAborted);
    var user = configuration.GetSection("Example:User");
    if (login.Email == user["Email"] && login.Password == user["Password"])
    {
        return Results.Ok("Signed in.");
    }

    // Only a failed sign-in reaches this line, so successful attempts are never counted against
    // the address.
    await IdentityCacheExtensions.HandleEmailAddressRequestCountAsync(http.RequestServices, login.Email, cancellationToken: http.RequestAborted);
    return Results.Unauthorized();
});

app.MapPost("/files", async (IFormFile file, [FromForm] string path, [FromForm] string? version, ICloudflareR2Storage storage, HttpContext http) =>
{
    await using var stream = file.OpenReadStream();
    // The content is checked before the upload starts, using the form file's declared type and
    // length.
    await new UploadedStreamContent(stream, file.ContentType, file.Length).ThrowExceptionIfNotValidAsync(http.RequestServices, cancellationToken: http.RequestAborted);
    var result = await storage.UploadAsync(path, stream, contentType: file.ContentType, versionId: version, cancellationToken: http.RequestAborted);
    // Without a version the link points at the latest object; with one it points at that version's
    // copy; either way it expires after 15 minutes.
    var url = version is null
        ? storage.GetPresignedGetUrl(path, TimeSpan.FromMinutes(15))
        : storage.GetPresignedGetUrlForVersion(path, version, TimeSpan.FromMinutes(15));
    return Results.Ok(new { result, url });
}).RequireRateLimiting("uploads").DisableAntiforgery();

app.MapGet("/files/versions", (string path, ICloudflareR2Storage storage, HttpContext http) =>
    storage.ListVersionsAsync(path, cancellationToken: http.RequestAborted));

app.Run();

/// <summary>The resource type of Resources/SharedResource.*.resx.</summary>
public class SharedResource;

public record Country(string Name);

public record Login(string Email, string Password);

public record CountryPage(int TotalCount, List<Country> Items);

/// <summary>
/// Query binding fills these through the primary constructor, so an omitted skipCount is 0 and an
/// omitted maxResultCount is 10.
/// </summary>
public class CountryLookupRequest(string? filter = null, int skipCount = 0, int maxResultCount = 10) : ILookupRequestDto
{
    public int SkipCount { get; set; } = skipCount;
    public int MaxResultCount { get; set; } = maxResultCount;
    public string? Filter { get; set; } = filter;
}

/// <summary>The example's data: a list in memory.</summary>
public class CountryStore
{
    /// <summary>
    /// Seeded with six countries; the list is shared by every request because the store is a
    /// singleton.
    /// </summary>
    private readonly List<Country> _countries = [new("Argentina"), new("Brazil"), new("Chile"), new("Norway"), new("Spain"), new("Uruguay")];

    public void Add(Country country)
    {
        // Locks because concurrent POST /countries requests may add at the same time as a lookup
        // copies the list.
        lock (_countries) _countries.Add(country);
    }

    public List<Country> Snapshot()
    {
        // Returns a copy taken under the lock, so callers can filter and page it without holding
        // the lock or seeing later adds.
        lock (_countries) return [.. _countries];
    }
}

/// <summary>
/// Serves cache misses for the Country lookup cache by filtering and paging the store's snapshot.
/// </summary>
public class CountryDataManager(CountryStore store) : ILookupDataManager<Country>
{
    public Task<(int TotalCount, IReadOnlyList<Country> Items)> LookupAsync(int skipCount, int maxResultCount, System.Linq.Expressions.Expression<Func<Country, bool>>? filterPredicate, CancellationToken cancellationToken)
    {
        // A null predicate matches everything; the count is taken before paging, so TotalCount is
        // the size of the whole filtered set.
        var matches = store.Snapshot().AsQueryable().Where(filterPredicate ?? (_ => true)).ToList();
        // With the six seed countries, no filter, skipCount 4 and maxResultCount 10, this returns
        // TotalCount 6 with Spain and Uruguay.
        return Task.FromResult<(int, IReadOnlyList<Country>)>((matches.Count, matches.Skip(skipCount).Take(maxResultCount).ToList()));
    }
}

/// <summary>The example's own /countries endpoint, called back through a registered Refit client.</summary>
public interface ICountriesApi
{
    /// <summary>
    /// Maps to GET /countries relative to the client's base address; a null filter is left out of
    /// the query string.
    /// </summary>
    [Get("/countries")]
    Task<CountryPage> GetCountriesAsync(string? filter);
}
