namespace OBSAVIK.Upload;

/// <summary>
/// Defines methods for validating file stream signatures (magic numbers)
/// to ensure that the file's actual type matches its expected type based on the file's content.
/// </summary>
/// <remarks>
/// This interface is used to verify if the stream of a file corresponds to a known,
/// allowed file type based on its content. This is particularly useful in high-security
/// or high-compliance applications such as government systems, banking software,
/// or any environment where uploaded files are being checked for potential security risks.
/// Implementations of this interface can ensure that only valid and safe file types are accepted.
/// </remarks>
public interface IMagicSignatureValidator
{
    /// <summary>
    /// Asynchronously validates the provided stream to ensure that it conforms to an expected magic signature.
    /// </summary>
    /// <param name="stream">
    /// The input stream containing the data to be validated.
    /// </param>
    /// <param name="cancellationToken">
    /// An optional token to propagate notifications that the operation should be canceled.
    /// </param>
    /// <returns>
    /// A task representing the asynchronous operation, which will return <c>true</c>
    /// if the stream contains a valid magic signature; otherwise, <c>false</c>.
    /// </returns>
    Task<bool> ValidateAsync(Stream stream, CancellationToken cancellationToken = default);
}
