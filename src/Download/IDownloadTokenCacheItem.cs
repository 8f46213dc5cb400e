namespace OBSAVIK.Download;

/// <summary>
/// Represents a contract for a cache item that contains a download token.
/// </summary>
/// <remarks>
/// This interface should be implemented by classes to define properties and behavior
/// associated with cached items that require a download token.
/// </remarks>
public interface IDownloadTokenCacheItem
{
    /// <summary>
    /// Gets or sets the token used for downloading.
    /// </summary>
    string? Token { get; set; }
}
