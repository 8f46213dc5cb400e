namespace OBSAVIK.Download;

/// <summary>
/// Defines a contract for an object that has a download token.
/// </summary>
/// <remarks>
/// This interface is intended to standardize the representation of objects
/// that require a download token for accessing content or services.
/// </remarks>
public interface IDownloadWithTokenDto
{
    /// <summary>
    /// Gets or sets the download token associated with this object.
    /// The download token is typically used to authorize access to a specific resource
    /// or service related to this object and is optional.
    /// </summary>
    string? DownloadToken { get; set; }
}
