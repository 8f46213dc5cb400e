using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

namespace OBSAVIK.Upload
{

    /// <summary>
    /// Matches a fixed byte sequence at a fixed offset from the start of the stream.
    /// </summary>
    public class BrandBytesMagicSignatureValidator : IMagicSignatureValidator
    {
        private readonly byte[] _brandBytes;
        private readonly int _startOffset;

        public BrandBytesMagicSignatureValidator(byte[] brandBytes, int startOffset = 0)
        {
            _brandBytes = brandBytes ?? throw new ArgumentNullException(nameof(brandBytes));
            if (startOffset < 0) throw new ArgumentOutOfRangeException(nameof(startOffset));
            _startOffset = startOffset;
        }

        /// <summary>
        /// This needs a seekable stream, and the offset is absolute from the start. If the stream
        /// is too short, the short read returns false. For example, offset 4 with 4 brand bytes on
        /// a 6-byte file reads 2 bytes.
        /// </summary>
        public async Task<bool> ValidateAsync(Stream stream, CancellationToken cancellationToken = default)
        {
            // Seek to where we want to peek at the magic bytes
            stream.Seek(_startOffset, SeekOrigin.Begin);

            // Allocate buffer of same length as our brand bytes
            var buffer = new byte[_brandBytes.Length];

            // Async read exactly buffer.Length bytes (or as many as available)
            int bytesRead = await stream.ReadAtLeastAsync(buffer, buffer.Length, throwOnEndOfStream: false, cancellationToken);

            // Not enough bytes read to compare
            if (bytesRead != _brandBytes.Length)
                return false;

            // Compare sequences efficiently
            return buffer.AsSpan().SequenceEqual(_brandBytes);
        }
    }


    public class CsvMagicSignatureValidator : IMagicSignatureValidator
    {
        private static readonly ConcurrentDictionary<char, Regex> ColumnCountRegexCache = new();

        public static CsvMagicSignatureValidator Instance { get; } = new CsvMagicSignatureValidator();

        // Scan up to 20 non-empty lines and require every one of them to have
        // the same column count as the first kept line.
        public async Task<bool> ValidateAsync(Stream stream, CancellationToken cancellationToken = default)
        {
            // leaveOpen keeps the caller's stream usable after the reader is disposed. Reader
            // buffering may still move the stream position past the lines consumed.
            using var reader = new StreamReader(stream, Encoding.UTF8, detectEncodingFromByteOrderMarks: true, bufferSize: 4096, leaveOpen: true);

            // Read up to 20 non-empty lines
            var lines = new List<string>(20);
            while (lines.Count < 20)
            {
                var line = await reader.ReadLineAsync(cancellationToken);
                if (line == null)
                    break;

                // Whitespace-only lines are skipped and do not count toward the 20.
                if (string.IsNullOrWhiteSpace(line))
                    continue;

                lines.Add(line);
            }

            if (lines.Count == 0)
                return false; // empty content not a valid CSV here

            // Detect the delimiter from the first kept line that has one outside quotes,
            // so a leading line without a delimiter doesn't hide the real one.
            var delimiter = DetectFirstDelimiterOutsideQuotes(lines);
            // True also for content that has no delimiter on any of the kept lines.
            if (delimiter == null)
                return true; // single-column CSV with no delimiter is allowed

            // The expected count comes from the first kept line even when the delimiter was found
            // in a later one. For example, "a" then "a,b" gives 1 and 2 columns and fails.
            var expectedColumnCount = CountColumnsRegex(lines[0], delimiter.Value);

            // Require the rest of the kept lines to share the same column count.
            for (int i = 1; i < lines.Count; i++)
            {
                var currentColumnCount = CountColumnsRegex(lines[i], delimiter.Value);
                if (currentColumnCount != expectedColumnCount)
                    return false;
            }

            return true;
        }

        private static char? DetectFirstDelimiterOutsideQuotes(IReadOnlyList<string> lines)
        {
            foreach (var line in lines)
            {
                var hit = FirstDelimiterOutsideQuotes(line);
                if (hit != null)
                    return hit;
            }

            return null;
        }

        private static char? FirstDelimiterOutsideQuotes(string line)
        {
            var inQuotes = false;

            for (int i = 0; i < line.Length; i++)
            {
                var c = line[i];

                if (c == '"')
                {
                    // Doubled quote inside a quoted field is an escaped quote, not a boundary.
                    if (inQuotes && i + 1 < line.Length && line[i + 1] == '"')
                    {
                        i++;
                        continue;
                    }

                    inQuotes = !inQuotes;
                    continue;
                }

                if (inQuotes)
                    continue;

                // The first of these four characters outside quotes wins, so "a;b,c" picks ';'.
                // The regex cache therefore holds at most four entries.
                if (c is '\t' or ',' or ';' or '|')
                    return c;
            }

            return null;
        }

        private static int CountColumnsRegex(string line, char delimiter)
        {
            var regex = ColumnCountRegexCache.GetOrAdd(delimiter, d =>
            {
                var esc = Regex.Escape(d.ToString());
                // Cached so the Regex compile cost is paid once per delimiter, not once per line.
                var pattern = $@"(?:^|{esc})(?:""((?:[^""]|"""")*)""|[^{esc}\r\n]*)";
                return new Regex(pattern, RegexOptions.Compiled | RegexOptions.CultureInvariant);
            });

            return regex.Matches(line).Count;
        }
    }

    public record MagicSignature(string MimeType, IMagicSignatureValidator Validator)
    {
        public static MagicSignature FromBrandBytesMagicSignatureValidator(string mimeType, byte[] brandBytes, int startOffset = 0)
            => new MagicSignature(mimeType, new BrandBytesMagicSignatureValidator(brandBytes, startOffset));
    }

    /// <summary>
    /// Matches the ftyp box's major brand or its compatible brands against the HEIC and HEIF brand
    /// lists.
    /// </summary>
    public abstract class MatchesHeifFamilyMagicSignatureValidator : IMagicSignatureValidator
    {
        private static readonly byte[][] HeicBrandBytes =
        [
            [0x68, 0x65, 0x69, 0x63], // "heic"
            [0x68, 0x65, 0x69, 0x78], // "heix"
            [0x68, 0x65, 0x76, 0x63], // "hevc"
            [0x68, 0x65, 0x76, 0x78], // "hevx"
        ];

        private static readonly byte[][] HeifBrandBytes =
        [
            [0x6D, 0x69, 0x66, 0x31], // "mif1"
            [0x6D, 0x73, 0x66, 0x31], // "msf1"
        ];

        public abstract Task<bool> ValidateAsync(Stream stream, CancellationToken cancellationToken = default);

        public class HeicMagicSignatureValidator : MatchesHeifFamilyMagicSignatureValidator
        {
            public static HeicMagicSignatureValidator Instance { get; } = new();

            public override Task<bool> ValidateAsync(Stream stream, CancellationToken cancellationToken = default)
                => MatchesHeifFamilyAsync(stream, checkHeic: true, checkHeif: false, cancellationToken);
        }

        public class HeifMagicSignatureValidator : MatchesHeifFamilyMagicSignatureValidator
        {
            public static HeifMagicSignatureValidator Instance { get; } = new();

            public override Task<bool> ValidateAsync(Stream stream, CancellationToken cancellationToken = default)
                => MatchesHeifFamilyAsync(stream, checkHeic: false, checkHeif: true, cancellationToken);
        }

        protected static bool MatchesBrand(ReadOnlySpan<byte> brand, byte[][] candidates)
        {
            foreach (var candidate in candidates)
            {
                if (brand.SequenceEqual(candidate))
                    return true;
            }
            return false;
        }

        protected async Task<bool> MatchesHeifFamilyAsync(
            Stream stream,
            bool checkHeic,
            bool checkHeif,
            CancellationToken cancellationToken)
        {
            const int ftypeBoxSize = 16;  // 4 (box size) + 4 ("ftyp") + 4 (major) + 4 (minor)
            const int compatOffset = 16;  // compatible-brand list starts immediately after
            var header = new byte[64];    // enough for ftyp box + a couple compat brands
            // This reads from the stream's current position without seeking, unlike the
            // brand-bytes check. It needs at least 16 bytes and may return up to 64.
            var read = await stream.ReadAtLeastAsync(header, ftypeBoxSize, throwOnEndOfStream: false, cancellationToken);
            if (read < ftypeBoxSize)
                return false;

            // Box type at bytes [4..8] must be "ftyp"
            if (header[4] != 0x66 || header[5] != 0x74 || header[6] != 0x79 || header[7] != 0x70)
                return false;

            // Major brand at bytes [8..12] + compatible-brand list: spec lets HEIF/HEIC
            // accept either a brand in the major slot OR any compatible-brand entry.
            var heicMatched = MatchesBrand(header.AsSpan(8, 4), HeicBrandBytes);
            // Any HEIC brand also counts as HEIF, so the HEIF validator accepts every file the
            // HEIC validator accepts, but not the reverse.
            var heifMatched = heicMatched || MatchesBrand(header.AsSpan(8, 4), HeifBrandBytes);

            // The box size in bytes 0..4 is never read, so brands are scanned across whatever was
            // read: 4-byte steps at offsets 16 to 60, at most 12 entries. The scan stops once both
            // flags are set, and `off + 3 < read` keeps a partial trailing entry out.
            for (var off = compatOffset; off + 3 < read && !(heicMatched && heifMatched); off += 4)
            {
                var brand = header.AsSpan(off, 4);
                if (!heicMatched)
                    heicMatched = MatchesBrand(brand, HeicBrandBytes);
                if (!heifMatched)
                    heifMatched = heicMatched || MatchesBrand(brand, HeifBrandBytes);
            }

            // Each nested validator sets exactly one flag, so only its own family's result
            // decides.
            return (checkHeic && heicMatched) || (checkHeif && heifMatched);
        }
    }
}
