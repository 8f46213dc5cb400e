using OBSAVIK.Localizations;
using Microsoft.Extensions.Localization;
using PdfSharpCore.Pdf;
using PdfSharpCore.Pdf.AcroForms;
using PdfSharpCore.Pdf.Annotations;
using PdfSharpCore.Pdf.IO;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using static OBSAVIK.Upload.UploadConstants;

namespace OBSAVIK.Upload;

/// <summary>
/// These are heuristic checks over the PDF structure. The two toggles are static, so changing them
/// affects every scan in the process.
/// </summary>
public static class PdfUploadSecurityScanner
{
    /// <summary>
    /// Gets or Sets a value indicating whether to check for javascripts /A in PDF annotations, helps to prevent code execution.
    /// </summary>
    public static bool CheckAPdfAnnotation { get; set; } = true;

    /// <summary>
    /// Gets or Sets a value indicating whether to check for iniciation /AA in PDF annotations, helps to prevent code execution.
    /// </summary>
    public static bool CheckAAPdfAnnotation { get; set; } = true;

    /// Key fragments commonly used to embed active content or code in PDFs.
    private static readonly string[] DangerousKeys =
    [
        "/OpenAction", "/AA", "/JS", "/JavaScript", "/Launch", "/URI", "/SubmitForm", "/GoToR",
        "/EmbeddedFiles", "/FileAttachment", "/RichMedia", "/3D", "/Flash", "/XFA"
    ];

    /// Returns true if the supplied key or value contains any dangerous keyword.
    private static bool IsSuspicious(string keyOrValue)
    {
        if (string.IsNullOrWhiteSpace(keyOrValue))
        {
            return false;
        }
        // Matching ignores case and looks only at the start. "/Launch" and "/3DView" match,
        // "/XLaunch" does not. A value that does not begin with one of the keywords is never
        // flagged.
        return DangerousKeys.Any(keyword =>
            string.Equals(keyOrValue, keyword, StringComparison.OrdinalIgnoreCase)
            || keyOrValue.StartsWith(keyword, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Performs a heuristic "scan" of an uploaded PDF(  not a full malware scan,  but a useful security check  ).
    /// Returns true if any suspicious patterns are found.
    /// </summary>
    /// <param name="stream">The Stream to check</param>
    /// <param name="message">Returned Message</param>
    /// <returns>True, whether the document is malicious</returns>
    public static bool PdfIsMalicious(Stream stream, out string message)
    {
        return PdfIsMalicious(stream, out message, null);
    }
    /// <summary>
    /// Performs a heuristic "scan" of an uploaded PDF(  not a full malware scan,  but a useful security check  ).
    /// Returns true if any suspicious patterns are found.
    /// </summary>
    /// <param name="stream">The Stream to check</param>
    /// <param name="message">Returned Message</param>
    /// <param name="localizer">Localizer used for the returned messages.</param>
    /// <returns>True, whether the document is malicious</returns>
    public static bool PdfIsMalicious(Stream stream, out string message, IStringLocalizer localizer)
    {
        // Every finding is collected rather than stopping at the first one, so the message lists
        // them all.
        var findings = new List<string>();

        try
        {
            var document = PdfReader.Open(stream, PdfDocumentOpenMode.ReadOnly);

            // 1. Check the catalog itself.
            var catalog = document.Internals.Catalog;
            // Only the catalog's own keys and the text form of their values are tested here.
            findings.AddRange(catalog.Elements.Keys
                .Select(key => new { key, value = catalog.Elements[key]?.ToString() })
                .Where(a => IsSuspicious(a.key) || IsSuspicious(a.value))
                .Select(a => localizer.GetStringOrDefault(LocalizationKeys.PdfScan.CatalogSuspiciousEntry, "Catalog contains suspicious entry: {0}", a.key)));

            // 2. Check the document-level name tree (embedded JS lives here).
            var names = catalog.Elements.GetDictionary("/Names");
            // A catalog without /Names skips this step.
            if (names != null)
            {
                findings.AddRange(names.Elements.Keys
                    .Select(nameKey => new { nameKey, nameVal = names.Elements[nameKey]?.ToString() })
                    .Where(a => IsSuspicious(a.nameKey) || IsSuspicious(a.nameVal))
                    .Select(a => localizer.GetStringOrDefault(LocalizationKeys.PdfScan.NamesSuspiciousEntry, "Names dictionary contains suspicious entry: {0}", a.nameKey)));
            }

            // 3. Walk each page's annotations ( /OpenAction JavaScript lives on pages & annots).
            foreach (PdfPage page in document.Pages)
            {
                foreach (var annotItem in page.Annotations)
                {
                    // Items that are not PdfAnnotation objects are skipped.
                    if (annotItem is not PdfAnnotation annotation)
                    {
                        continue;
                    }

                    // This catches annotation types such as /FileAttachment, /RichMedia or /3D.
                    var subtype = annotation.Elements.GetString("/Subtype");
                    if (IsSuspicious(subtype))
                    {
                        findings.Add(localizer.GetStringOrDefault(LocalizationKeys.PdfScan.PageSuspiciousAnnotationSubtype, "Page contains suspicious annotation subtype: {0}", subtype));
                    }

                    findings.AddRange(annotation.Elements.Keys
                        .Select(elemKey => new { elemKey, val = annotation.Elements[elemKey]?.ToString() })
                        .Where(a => IsSuspicious(a.elemKey) || IsSuspicious(a.val))
                        .Select(a => localizer.GetStringOrDefault(LocalizationKeys.PdfScan.AnnotationSuspiciousEntry, "Annotation contains suspicious entry: {0}", a.elemKey)));
                    // Link annotations carry /S /URI, so with this check on, a plain web link in
                    // an annotation is reported.
                    if (CheckAPdfAnnotation)
                    {
                        // Link Actions ( /A ) – GoToR, JavaScript links, etc.
                        if (annotation.Elements.TryGetValue("/A", out var actionItem) && actionItem is PdfDictionary aDict)
                        {
                            var aSubtype = aDict.Elements.GetString("/S");
                            var jsRelated = IsSuspicious(aSubtype) || IsSuspicious(aDict.Elements.GetString("/JS"));
                            if (jsRelated)
                            {
                                findings.Add(localizer.GetStringOrDefault(LocalizationKeys.PdfScan.AnnotationASuspiciousAction, "Annotation /A contains suspicious action: {0}", aSubtype));
                            }
                        }

                    }
                    // This toggle only controls walking the /AA dictionary. An /AA key on an
                    // annotation is still reported by the key scan above, because "/AA" is one of
                    // the dangerous keys.
                    if (CheckAAPdfAnnotation)
                    {
                        // Additional Actions ( /AA ) – key triggers such as /E ( exit ) are harmless
                        // in the annotation structure itself, but the dictionary form can also
                        // embed JavaScript in modern PDFs, so we still walk it.
                        if (annotation.Elements.TryGetValue("/AA", out var additionalActionsItem) && additionalActionsItem is PdfDictionary aaDict)
                        {
                            findings.AddRange(aaDict.Elements.Keys
                                .Select(key => new { key, value = aaDict.Elements[key]?.ToString() })
                                .Where(a => IsSuspicious(a.key) || IsSuspicious(a.value))
                                .Select(a => localizer.GetStringOrDefault(LocalizationKeys.PdfScan.AnnotationAASuspiciousKeyOrValue, "Annotation /AA contains suspicious key or value: {0}", a.key)));
                        }
                    }
                }
            }

            // 4. AcroForm fields can embed JavaScript/action dictionaries  .
            if (document.AcroForm != null)
            {
                // The field collection holds references, so each field's dictionary is resolved by index.
                var fields = document.AcroForm.Fields.Elements;
                findings.AddRange(Enumerable.Range(0, fields.Count).Select(fields.GetDictionary)
                    .SelectMany(field => field.Elements.Keys, (field, key) => new { field, key })
                    .Select(a => new { a.key, value = a.field.Elements[a.key]?.ToString() })
                    .Where(a => IsSuspicious(a.key) || IsSuspicious(a.value))
                    .Select(a => localizer.GetStringOrDefault(LocalizationKeys.PdfScan.AcroFormSuspiciousContent, "AcroForm field contains suspicious content: {0}", a.key)));
            }
        }
        catch (PdfReaderException ex)
        {
            // Unparseable / heavily corrupted documents are suspicious in their own right.
            message = localizer.GetStringOrDefault(LocalizationKeys.PdfScan.PdfParsingError, "PDF parsing error: {0}", ex.Message);
            // A document the reader cannot parse is reported as malicious, so such uploads are
            // rejected.
            return true;
        }
        catch (Exception ex)
        {
            message = localizer.GetStringOrDefault(LocalizationKeys.PdfScan.ScanException, "Exception during scan: {0}", ex.Message);
            // Any other failure also counts as malicious. The scan never accepts a document it
            // could not finish.
            return true;
        }

        // A clean document returns false with an empty message. Findings are joined with "; ".
        message = string.Join("; ", findings);
        return findings.Count > 0;
    }
}
