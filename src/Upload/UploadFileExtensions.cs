using OBSAVIK.Helpers;
using OBSAVIK.Localizations;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Localization;
using System;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using static OBSAVIK.Upload.UploadConstants;


namespace OBSAVIK.Upload;

/// <summary>
/// Provides extension methods for validating uploaded files, including type, MIME, size, and malicious PDF checks.
/// </summary>
public static class UploadFileExtensions
{
    /// <summary>
    /// The configured list is cached on first use, so later configuration changes are not seen. A
    /// missing section caches an empty list, which rejects every upload that is not given an
    /// explicit list.
    /// </summary>
    private static string[] _allowedContentTypes = null;

    /// <summary>
    /// Gets or Sets a value indicating whether to check for javascripts /A in PDF annotations, helps to prevent code execution.
    /// </summary>
    public static bool CheckAPdfAnnotation
    {
        // This forwards to the scanner's static flag, so the setting is shared across the process.
        get => PdfUploadSecurityScanner.CheckAPdfAnnotation;
        set => PdfUploadSecurityScanner.CheckAPdfAnnotation = value;
    }

    /// <summary>
    /// Gets or Sets a value indicating whether to check for iniciation /AA in PDF annotations, helps to prevent code execution.
    /// </summary>
    public static bool CheckAAPdfAnnotation
    {
        get => PdfUploadSecurityScanner.CheckAAPdfAnnotation;
        set => PdfUploadSecurityScanner.CheckAAPdfAnnotation = value;
    }

    /// <summary>
    /// Validates the uploaded file, throws an exception if validation fails.
    /// </summary>
    /// <param name="input">Uploaded file stream to validate.</param>
    /// <param name="serviceProvider">Service provider used to resolve configuration and localization.</param>
    /// <param name="allowedContentTypes">Array of allowed content types.</param>
    /// <param name="cancellationToken">A cancellation token that can be used by other objects or threads to receive notice of cancellation.</param>
    public static async Task ThrowExceptionIfNotValidAsync(this UploadedStreamContent input, IServiceProvider serviceProvider, string[] allowedContentTypes = null, CancellationToken cancellationToken = default)
    {
        var configuration = serviceProvider.GetRequiredService<IConfiguration>();
        var localizer = serviceProvider.GetRequiredKeyedService<IStringLocalizer>(Localizations.StringLocalizerExtensions.StringLocalizer);

        // Content type allow-list
        allowedContentTypes ??= (_allowedContentTypes ??= configuration.GetSection(Config.AllowedContentTypes).Get<string[]>() ?? []);
        // The comparison ignores case, and only the type the client declared is checked here.
        if (!allowedContentTypes.Contains(input.ContentType, StringComparer.OrdinalIgnoreCase))
        {
            throw new HttpRequestException(
                localizer.GetStringOrDefault(LocalizationKeys.UnsupportedFileType, "The uploaded file type is not supported."),
                null,
                HttpStatusCode.UnsupportedMediaType);
        }

        // Magic-number / MIME mismatch check
        var stream = input.GetStream();
        // The content is checked only against the declared type, which has already passed the
        // allow-list.
        var isMimeMatch = await MagicMimeValidator.IsExpectedMimeTypeAsync(stream, [input.ContentType], cancellationToken);
        if (!isMimeMatch)
        {
            throw new HttpRequestException(
                localizer.GetStringOrDefault(LocalizationKeys.MimeMismatch, "The file content does not match its declared type."),
                null,
                HttpStatusCode.BadRequest);
        }
        // The signature check reads from the stream, so it is rewound before the PDF scan.
        stream.SeekToBeginning();

        // Size limit
        var allowedSizeMegaBytes = configuration.GetValue<int>(Config.AllowedSizeMegaBytes, 5);
        // Megabytes are binary, so the default of 5 gives 5,242,880 bytes. The product is an int,
        // so values of 2048 and above overflow.
        var allowedMaxBytes = allowedSizeMegaBytes * 1024 * 1024;
        if (input.ContentLength > allowedMaxBytes)
        {
            throw new HttpRequestException(
                localizer.GetStringOrDefault(LocalizationKeys.FileTooLarge, "The uploaded file exceeds the maximum allowed size of {0} MB.", allowedSizeMegaBytes),
                null,
                HttpStatusCode.RequestEntityTooLarge);
        }

        // PDF malicious-content scan (only when the declared type is PDF)
        if (input.ContentType.Equals(ContentTypes.Pdf, StringComparison.OrdinalIgnoreCase)
            && PdfUploadSecurityScanner.PdfIsMalicious(stream, out var message, localizer))
        {
            throw new HttpRequestException(
                localizer.GetStringOrDefault(LocalizationKeys.PdfMalicious, "The PDF file contains potentially unsafe content and cannot be accepted.", message),
                null,
                HttpStatusCode.BadRequest);
        }

        // Reset the stream so the caller can use it after validation.
        stream.SeekToBeginning();
    }
}
