namespace OBSAVIK.Helpers;

/// <summary>
/// An uploaded file as an endpoint builds it from a form file: its stream, declared content type and length.
/// </summary>
public class UploadedStreamContent
{
    private readonly Stream _stream;

    /// <summary>
    /// Wraps an uploaded stream; without a length, a seekable stream's own length is used.
    /// </summary>
    /// <param name="stream">The uploaded content.</param>
    /// <param name="contentType">The content type the client declared.</param>
    /// <param name="contentLength">The content length, when known.</param>
    public UploadedStreamContent(Stream stream, string contentType, long? contentLength = null)
    {
        _stream = stream;
        ContentType = contentType;
        ContentLength = contentLength ?? (stream.CanSeek ? stream.Length : null);
    }

    /// <summary>
    /// Gets the content type the client declared.
    /// </summary>
    public string ContentType { get; }

    /// <summary>
    /// Gets the content length in bytes, or null when unknown.
    /// </summary>
    public long? ContentLength { get; }

    /// <summary>
    /// Returns the uploaded content.
    /// </summary>
    public Stream GetStream() => _stream;
}
