/*
 * Bundles a clipboard capture's representations with source details, and derives its text, file
 * list, content kind and a SHA-256 fingerprint from those bytes. The derived properties are marked
 * JsonIgnore, so only representations and metadata are serialized. Fingerprint and ContentEquals
 * both sort by format name first, so the order in which representations were added never changes
 * either result.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Serialization;

namespace Buffer.Core;

public sealed record ClipboardPayload
{
    public IReadOnlyList<ClipboardFormatData> Representations { get; init; } = [];
    public string? Source { get; init; }
    public string? SourceExecutable { get; init; }
    public bool IsIncomplete { get; init; }

    /// <summary>
    /// Each length is widened to long before summing, so large multi-format payloads cannot
    /// overflow int.
    /// </summary>
    [JsonIgnore]
    public long ByteCount => Representations.Sum(x => (long)x.Data.Length);

    [JsonIgnore]
    public string Text
    {
        get
        {
            // Only the first text/plain entry is used and decoded as UTF-8; with none, the result
            // is an empty string.
            ClipboardFormatData? format = Representations.FirstOrDefault(x => x.Format == "text/plain");
            return format is null ? "" : Encoding.UTF8.GetString(format.Data);
        }
    }

    [JsonIgnore]
    public IReadOnlyList<string> FilePaths
    {
        get
        {
            // The file list is stored as a JSON string array; a missing entry or a JSON null gives
            // an empty list.
            ClipboardFormatData? format = Representations.FirstOrDefault(x => x.Format == "application/x-file-list");
            return format is null ? [] : System.Text.Json.JsonSerializer.Deserialize<string[]>(format.Data) ?? [];
        }
    }

    [JsonIgnore]
    public ContentKind Kind
    {
        get
        {
            // Checks run in priority order, so a payload holding both a file list and a PNG
            // reports Files, and one with PNG plus HTML reports Image.
            if (Representations.Any(x => x.Format == "application/x-file-list"))
            {
                return ContentKind.Files;
            }
            if (Representations.Any(x => x.Format == "image/png"))
            {
                return ContentKind.Image;
            }
            if (Representations.Any(x => x.Format is "text/html" or "text/rtf"))
            {
                return ContentKind.RichText;
            }
            // Url only when the whole trimmed text is one absolute http or https URI. Other
            // schemes count as Text.
            return Uri.TryCreate(Text.Trim(), UriKind.Absolute, out Uri? uri) &&
                (uri.Scheme == "https" || uri.Scheme == "http")
                    ? ContentKind.Url
                    : ContentKind.Text;
        }
    }

    [JsonIgnore]
    public string Fingerprint
    {
        get
        {
            using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
            // Each format name and data block is length-prefixed, so format "ab" with data "c"
            // hashes differently from format "a" with data "bc".
            foreach (ClipboardFormatData item in Representations.OrderBy(x => x.Format, StringComparer.Ordinal))
            {
                byte[] format = Encoding.UTF8.GetBytes(item.Format);
                hash.AppendData(BitConverter.GetBytes(format.Length));
                hash.AppendData(format);
                hash.AppendData(BitConverter.GetBytes(item.Width));
                hash.AppendData(BitConverter.GetBytes(item.Height));
                hash.AppendData(BitConverter.GetBytes((long)item.Data.Length));
                hash.AppendData(item.Data);
            }
            // Yields 64 uppercase hex characters from the 32-byte digest.
            return Convert.ToHexString(hash.GetHashAndReset());
        }
    }

    /// <summary>
    /// Every byte array is copied, so editing the copy leaves this payload's data untouched.
    /// </summary>
    public ClipboardPayload DeepCopy() => this with
    {
        Representations = Representations.Select(x => x.DeepCopy()).ToArray()
    };

    /// <summary>
    /// SourceExecutable stays null and IsIncomplete stays false.
    /// </summary>
    public static ClipboardPayload FromText(string text, string? source = null) => new()
    {
        Source = source,
        Representations = [new ClipboardFormatData("text/plain", Encoding.UTF8.GetBytes(text))]
    };

    /// <summary>
    /// Matches format, size and bytes pairwise; Source and IsIncomplete are ignored, and because
    /// OrderBy is stable, duplicate formats still compare in their original order.
    /// </summary>
    public bool ContentEquals(ClipboardPayload other) =>
        Representations.OrderBy(x => x.Format, StringComparer.Ordinal).ToArray() is { } a &&
        other.Representations.OrderBy(x => x.Format, StringComparer.Ordinal).ToArray() is { } b &&
        a.Length == b.Length && a.Zip(b).All(p => p.First.Format == p.Second.Format &&
            p.First.Width == p.Second.Width && p.First.Height == p.Second.Height &&
            p.First.Data.AsSpan().SequenceEqual(p.Second.Data));
}
