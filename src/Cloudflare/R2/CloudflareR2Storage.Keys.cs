namespace OBSAVIK.Cloudflare.R2;

public partial class CloudflareR2Storage
{
    /// <summary>
    /// Makes a version id one safe key segment: each character other than an ASCII letter, a
    /// digit, '-', '_' or '.' becomes '_'.
    /// </summary>
    private static string SanitizeVersionSegment(string versionId)
        => new(versionId.Select(c => char.IsAsciiLetterOrDigit(c) || c is '-' or '_' or '.' ? c : '_').ToArray());
}
