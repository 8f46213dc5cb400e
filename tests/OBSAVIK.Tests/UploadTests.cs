/*
 * Tests upload validation through UploadedStreamContent.ThrowExceptionIfNotValidAsync, against a
 * provider that sets allowed content types, a 1 MB size limit and a localizer for UploadMessages.
 * A rejection shows up as an HttpRequestException whose status code tells which rule failed. PDFs
 * are built in memory with PdfSharpCore, with entries injected into the catalog, the AcroForm or a
 * page's annotations. PdfUploadSecurityScanner and MagicMimeValidator are also called directly to
 * check the reasons and type matches they return. LocalizationTests checks how GetStringOrDefault
 * translates, formats and falls back under the es culture.
 */
using System.Globalization;
using System.Net;
using System.Text;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Localization;
using OBSAVIK.Helpers;
using OBSAVIK.Localizations;
using OBSAVIK.Upload;
using PdfSharpCore.Pdf;
using PdfSharpCore.Pdf.Advanced;

namespace OBSAVIK.Tests;

/// <summary>The resource type whose resx (Resources/UploadMessages.es.resx) translates some messages.</summary>
public class UploadMessages;

public class UploadTests
{
    // The allow-list is read from configuration once per process, so every test uses this one.
    private static ServiceProvider Build() => TestServices.Build(
        new Dictionary<string, string?>
        {
            ["Upload:AllowedContentTypes:0"] = "application/pdf",
            ["Upload:AllowedContentTypes:1"] = "image/png",
            ["Upload:AllowedContentTypes:2"] = "text/csv",
            ["Upload:AllowedContentTypes:3"] = "application/x-unknown",
            ["Upload:AllowedSizeMegaBytes"] = "1",
        },
        services => services.AddLocalization(o => o.ResourcesPath = "Resources").RegisterStringLocalizer<UploadMessages>());

    /// <summary>
    /// These bytes, alone or followed by extra data, are accepted as image/png content.
    /// </summary>
    private static readonly byte[] PngHeader = [0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A];

    /// <summary>
    /// Builds a one-page document, applies the optional change, and saves it without closing the
    /// stream (the false argument). It then rewinds the stream so the validator reads from the
    /// start.
    /// </summary>
    private static MemoryStream Pdf(Action<PdfDocument>? change = null)
    {
        var document = new PdfDocument();
        document.AddPage();
        change?.Invoke(document);
        var stream = new MemoryStream();
        document.Save(stream, false);
        stream.Position = 0;
        return stream;
    }

    /// <summary>
    /// An action whose /S type is /JavaScript with a /JS script, the pattern the scanner reports.
    /// </summary>
    private static PdfDictionary JavaScriptAction(PdfDocument document)
    {
        var action = new PdfDictionary(document);
        action.Elements["/S"] = new PdfName("/JavaScript");
        action.Elements["/JS"] = new PdfString("app.alert(1)");
        return action;
    }

    /// <summary>
    /// Adds a text field as an indirect object and lists it in a new /AcroForm in the catalog,
    /// replacing any form already there. With actions on, the field gets an /AA dictionary whose /K
    /// entry is the JavaScript action.
    /// </summary>
    private static PdfDictionary FormField(PdfDocument document, bool withActions)
    {
        var field = new PdfDictionary(document);
        field.Elements["/FT"] = new PdfName("/Tx");
        field.Elements["/T"] = new PdfString("name");
        field.Elements["/Rect"] = new PdfArray(document, new PdfInteger(0), new PdfInteger(0), new PdfInteger(100), new PdfInteger(20));
        if (withActions)
        {
            var actions = new PdfDictionary(document);
            actions.Elements["/K"] = JavaScriptAction(document);
            field.Elements["/AA"] = actions;
        }

        // The field must be registered as an object before field.Reference can go into the /Fields
        // array.
        document.Internals.AddObject(field);
        var form = new PdfDictionary(document);
        form.Elements["/Fields"] = new PdfArray(document, field.Reference);
        document.Internals.Catalog.Elements["/AcroForm"] = form;
        return field;
    }

    /// <summary>
    /// Adds a link annotation whose /A action is JavaScript and sets it as the first page's only
    /// /Annots entry.
    /// </summary>
    private static void JavaScriptLink(PdfDocument document)
    {
        var link = new PdfDictionary(document);
        link.Elements["/Type"] = new PdfName("/Annot");
        link.Elements["/Subtype"] = new PdfName("/Link");
        link.Elements["/Rect"] = new PdfArray(document, new PdfInteger(0), new PdfInteger(0), new PdfInteger(10), new PdfInteger(10));
        link.Elements["/A"] = JavaScriptAction(document);
        document.Internals.AddObject(link);
        document.Pages[0].Elements["/Annots"] = new PdfArray(document, link.Reference);
    }

    private static Task Validate(ServiceProvider services, Stream stream, string contentType)
        => new UploadedStreamContent(stream, contentType).ThrowExceptionIfNotValidAsync(services);

    /// <summary>
    /// Returns the exception so a caller can also check its message.
    /// </summary>
    private static async Task<HttpRequestException> Rejected(ServiceProvider services, Stream stream, string contentType, HttpStatusCode status)
    {
        var exception = await Assert.ThrowsAsync<HttpRequestException>(() => Validate(services, stream, contentType));
        Assert.Equal(status, exception.StatusCode);
        return exception;
    }

    [Fact]
    public async Task ValidFilesPassAndTheStreamIsRewound()
    {
        using var services = Build();
        var pdf = Pdf();
        await Validate(services, pdf, "application/pdf");
        // Validation reads the stream but leaves it rewound to position 0 for whoever stores it
        // next.
        Assert.Equal(0, pdf.Position);
        // The content type matches regardless of letter case.
        await Validate(services, new MemoryStream([.. PngHeader, 1, 2, 3]), "IMAGE/PNG");
        // The quoted "b,c" counts as one field, so every row has two columns.
        await Validate(services, new MemoryStream("name,age\nann,3\n\"b,c\",4\n"u8.ToArray()), "text/csv");
        // A form field with no actions does not make a PDF unsafe.
        await Validate(services, Pdf(d => FormField(d, withActions: false)), "application/pdf");
    }

    [Fact]
    public async Task EachRuleRejectsWithItsStatus()
    {
        using var services = Build();
        // image/gif is not in the allow-list, which gives 415 with a fixed message.
        var unsupported = await Rejected(services, new MemoryStream(PngHeader), "image/gif", HttpStatusCode.UnsupportedMediaType);
        Assert.Equal("The uploaded file type is not supported.", unsupported.Message);
        // The type is allowed, but these bytes are not accepted as a PDF, which gives 400.
        await Rejected(services, new MemoryStream(PngHeader), "application/pdf", HttpStatusCode.BadRequest);
        // application/x-unknown is allowed, yet this content is still refused with 400.
        await Rejected(services, new MemoryStream("anything"u8.ToArray()), "application/x-unknown", HttpStatusCode.BadRequest);
        // A two-field row followed by a one-field row gives 400.
        await Rejected(services, new MemoryStream("a,b\nc\n"u8.ToArray()), "text/csv", HttpStatusCode.BadRequest);
        // The header plus 1024 × 1024 bytes goes past the 1 MB limit, which gives 413. The message
        // takes the size from configuration.
        var tooLarge = await Rejected(services, new MemoryStream([.. PngHeader, .. new byte[1024 * 1024]]), "image/png", HttpStatusCode.RequestEntityTooLarge);
        Assert.Equal("The uploaded file exceeds the maximum allowed size of 1 MB.", tooLarge.Message);
    }

    [Fact]
    public async Task UnsafePdfsAreRejected()
    {
        using var services = Build();
        // Three injection points, each rejected with 400: the catalog's /OpenAction, a form
        // field's /AA, and a link annotation's /A.
        await Rejected(services, Pdf(d => d.Internals.Catalog.Elements["/OpenAction"] = JavaScriptAction(d)), "application/pdf", HttpStatusCode.BadRequest);
        await Rejected(services, Pdf(d => FormField(d, withActions: true)), "application/pdf", HttpStatusCode.BadRequest);
        await Rejected(services, Pdf(JavaScriptLink), "application/pdf", HttpStatusCode.BadRequest);
    }

    [Fact]
    public void ScannerReportsWhatItFoundWithoutALocalizer()
    {
        // A clean file returns false and reports nothing. A flagged file returns true, and the out
        // string names the entry that was found.
        Assert.False(PdfUploadSecurityScanner.PdfIsMalicious(Pdf(d => FormField(d, withActions: false)), out var clean));
        Assert.Equal("", clean);
        Assert.True(PdfUploadSecurityScanner.PdfIsMalicious(Pdf(d => d.Internals.Catalog.Elements["/OpenAction"] = JavaScriptAction(d)), out var openAction));
        Assert.Equal("Catalog contains suspicious entry: /OpenAction", openAction);
        Assert.True(PdfUploadSecurityScanner.PdfIsMalicious(Pdf(d => FormField(d, withActions: true)), out var formActions));
        Assert.Equal("AcroForm field contains suspicious content: /AA", formActions);
        Assert.True(PdfUploadSecurityScanner.PdfIsMalicious(Pdf(JavaScriptLink), out var link));
        Assert.Equal("Annotation /A contains suspicious action: /JavaScript", link);
        // A file that cannot be parsed counts as malicious, and its reason starts with the
        // exception prefix.
        Assert.True(PdfUploadSecurityScanner.PdfIsMalicious(new MemoryStream("%PDF-1.4 broken"u8.ToArray()), out var broken));
        Assert.StartsWith("Exception during scan: ", broken);
    }

    [Fact]
    public async Task HeifFamilyIsToldByItsBrands()
    {
        // Builds an ftyp box: a fixed four-byte size, "ftyp", the major brand, four zero bytes,
        // then the compatible brands.
        static MemoryStream Ftyp(string major, params string[] compatible)
            => new([0, 0, 0, 24, .. "ftyp"u8, .. Encoding.ASCII.GetBytes(major), 0, 0, 0, 0, .. compatible.SelectMany(Encoding.ASCII.GetBytes)]);

        // A heic major brand passes as both heic and heif. mif1 passes as heic only when heix is
        // among its compatible brands. isom with mp41 is not heif.
        Assert.True(await MagicMimeValidator.IsExpectedMimeTypeAsync(Ftyp("heic"), ["image/heic"], default));
        Assert.True(await MagicMimeValidator.IsExpectedMimeTypeAsync(Ftyp("heic"), ["image/heif"], default));
        Assert.True(await MagicMimeValidator.IsExpectedMimeTypeAsync(Ftyp("mif1", "heix"), ["image/heic"], default));
        Assert.False(await MagicMimeValidator.IsExpectedMimeTypeAsync(Ftyp("mif1"), ["image/heic"], default));
        Assert.False(await MagicMimeValidator.IsExpectedMimeTypeAsync(Ftyp("isom", "mp41"), ["image/heif"], default));
        // A match with any one of the listed types is enough, while the two-byte stream is too
        // short to match image/jpeg.
        Assert.True(await MagicMimeValidator.IsExpectedMimeTypeAsync(new MemoryStream([0xFF, 0xD8, 0xFF, 0xE0]), ["image/png", "image/jpeg"], default));
        Assert.False(await MagicMimeValidator.IsExpectedMimeTypeAsync(new MemoryStream([0xFF, 0xD8]), ["image/jpeg"], default));
    }
}

/// <summary>
/// Switches the thread's cultures to es and restores them in finally, so later tests do not run
/// under Spanish formatting.
/// </summary>
public class LocalizationTests
{
    [Fact]
    public void TranslationsAreFormattedAndMissingOnesFallBack()
    {
        using var services = TestServices.Build(new Dictionary<string, string?>(), s => s.AddLocalization(o => o.ResourcesPath = "Resources").RegisterStringLocalizer<UploadMessages>());
        var localizer = services.GetRequiredKeyedService<IStringLocalizer>(OBSAVIK.Localizations.StringLocalizerExtensions.StringLocalizer);
        var culture = CultureInfo.CurrentUICulture;
        CultureInfo.CurrentUICulture = CultureInfo.CurrentCulture = new CultureInfo("es");
        try
        {
            // The es resx holds this key, so its text is used with 5 formatted in, and the English
            // default is ignored.
            Assert.Equal("El archivo supera el máximo de 5 MB.", localizer.GetStringOrDefault("Upload:FileTooLarge", "Too large: {0} MB.", 5));
            // A key missing from the resx falls back to the default, which is still formatted with
            // 5.
            Assert.Equal("Missing 5.", localizer.GetStringOrDefault("Upload:Missing", "Missing {0}.", 5));
            // A localizer that answers with the key itself counts as missing.
            Assert.Equal("Echo", localizer.GetStringOrDefault("Upload:Echo", "Echo"));
            // A null localizer also falls back to the default. Under the es culture, 1.5 is
            // formatted with a decimal comma.
            Assert.Equal("Null 1,5.", ((IStringLocalizer)null!).GetStringOrDefault("k", "Null {0}.", 1.5));
        }
        finally
        {
            CultureInfo.CurrentUICulture = CultureInfo.CurrentCulture = culture;
        }
    }
}
