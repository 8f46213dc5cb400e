using OBSAVIK.Helpers;
using static OBSAVIK.Upload.MatchesHeifFamilyMagicSignatureValidator;

namespace OBSAVIK.Upload;

/// <summary>
/// Checks a stream's content against the magic signatures of the MIME types it may declare.
/// </summary>
public static class MagicMimeValidator
{
    /// <summary>
    /// The known signatures; a MIME type without one is never accepted.
    /// </summary>
    private static readonly List<MagicSignature> Signatures =
    [
        MagicSignature.FromBrandBytesMagicSignatureValidator("application/pdf", "%PDF-"u8.ToArray()),
        MagicSignature.FromBrandBytesMagicSignatureValidator("image/png", [0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A]),
        MagicSignature.FromBrandBytesMagicSignatureValidator("image/jpeg", [0xFF, 0xD8, 0xFF]),
        new MagicSignature("image/heic", HeicMagicSignatureValidator.Instance),
        new MagicSignature("image/heif", HeifMagicSignatureValidator.Instance),
        new MagicSignature("text/csv", CsvMagicSignatureValidator.Instance),
    ];

    /// <summary>
    /// Returns true when a signature of one of the expected MIME types validates the stream, each
    /// validator reading from the stream's start.
    /// </summary>
    /// <param name="stream">The content to check.</param>
    /// <param name="expectedMimeTypes">The MIME types the content may have, compared ignoring case.</param>
    /// <param name="cancellationToken">Cancellation token.</param>
    public static async Task<bool> IsExpectedMimeTypeAsync(Stream stream, string[] expectedMimeTypes, CancellationToken cancellationToken)
    {
        foreach (var signature in Signatures.Where(s => expectedMimeTypes.Contains(s.MimeType, StringComparer.OrdinalIgnoreCase)))
        {
            stream.SeekToBeginning();
            if (await signature.Validator.ValidateAsync(stream, cancellationToken))
            {
                return true;
            }
        }

        return false;
    }
}
