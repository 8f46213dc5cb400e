/*
 * Groups the upload feature's string constants: configuration keys, localization resource keys and
 * content types. Configuration keys use the colon section separator of
 * Microsoft.Extensions.Configuration, so "Upload:AllowedSizeMegaBytes" is read as
 * AllowedSizeMegaBytes inside the Upload section.
 */
namespace OBSAVIK.Upload;

public static class UploadConstants
{
    public static class Config
    {
        public const string AllowedContentTypes = "Upload:AllowedContentTypes";
        /// <summary>
        /// The value read under this key is in megabytes, going by the key name.
        /// </summary>
        public const string AllowedSizeMegaBytes = "Upload:AllowedSizeMegaBytes";
    }

    /// <summary>
    /// Each localization value is "Upload:" followed by its member name.
    /// </summary>
    public static class LocalizationKeys
    {
        public const string UnsupportedFileType = "Upload:UnsupportedFileType";
        public const string MimeMismatch = "Upload:MimeMismatch";
        public const string FileTooLarge = "Upload:FileTooLarge";
        public const string PdfMalicious = "Upload:PdfMalicious";

        /// <summary>
        /// PDF scan keys add a PdfScan segment, giving "Upload:PdfScan:" plus the member name.
        /// </summary>
        public static class PdfScan
        {
            public const string CatalogSuspiciousEntry = "Upload:PdfScan:CatalogSuspiciousEntry";
            public const string NamesSuspiciousEntry = "Upload:PdfScan:NamesSuspiciousEntry";
            public const string PageSuspiciousAnnotationSubtype = "Upload:PdfScan:PageSuspiciousAnnotationSubtype";
            public const string AnnotationSuspiciousEntry = "Upload:PdfScan:AnnotationSuspiciousEntry";
            public const string AnnotationASuspiciousAction = "Upload:PdfScan:AnnotationASuspiciousAction";
            public const string AnnotationAASuspiciousKeyOrValue = "Upload:PdfScan:AnnotationAASuspiciousKeyOrValue";
            public const string AcroFormSuspiciousContent = "Upload:PdfScan:AcroFormSuspiciousContent";
            public const string PdfParsingError = "Upload:PdfScan:PdfParsingError";
            public const string ScanException = "Upload:PdfScan:ScanException";
        }
    }

    public static class ContentTypes
    {
        /// <summary>
        /// The standard MIME type string for PDF files.
        /// </summary>
        public const string Pdf = "application/pdf";
    }
}
