using System.Globalization;
using System.Text;

namespace Buffer.Transfer.Packaging;

/// <summary>
/// Cell text for SpreadsheetML: cutting a text to the cell limits, and the ST_Xstring escaping
/// that the workbook's description sheet states.
/// </summary>
internal static class SpreadsheetText
{
    /// <summary>
    /// Consecutive parts of at most maxCellUnits UTF-16 units and maxLineFeeds '\n' each, never cut
    /// inside a surrogate pair. Their concatenation is the text; an empty text is one empty part.
    /// </summary>
    public static IReadOnlyList<string> Split(string text, int maxCellUnits, int maxLineFeeds, CancellationToken token)
    {
        // A part must always hold at least one pair or one line feed, or the cut would not advance.
        ArgumentOutOfRangeException.ThrowIfLessThan(maxCellUnits, 2);
        ArgumentOutOfRangeException.ThrowIfLessThan(maxLineFeeds, 1);
        var parts = new List<string>();
        var start = 0;
        while (start < text.Length || parts.Count == 0)
        {
            token.ThrowIfCancellationRequested();
            int end = start, lineFeeds = 0;
            while (end < text.Length)
            {
                var width = char.IsHighSurrogate(text[end]) && end + 1 < text.Length && char.IsLowSurrogate(text[end + 1]) ? 2 : 1;
                if (end - start + width > maxCellUnits || (text[end] == '\n' && ++lineFeeds > maxLineFeeds)) break;
                end += width;
            }
            parts.Add(text[start..end]);
            start = end;
        }
        return parts;
    }

    /// <summary>
    /// Characters that XML forbids, unpaired surrogates among them, become _xHHHH_; the underscore
    /// that starts a literal _xHHHH_ token becomes _x005F_.
    /// </summary>
    public static string Encode(string value)
    {
        var builder = new StringBuilder(value.Length);
        for (var i = 0; i < value.Length; i++)
        {
            var c = value[i];
            if (char.IsHighSurrogate(c) && i + 1 < value.Length && char.IsLowSurrogate(value[i + 1])) builder.Append(c).Append(value[++i]);
            else if (c is '\t' or '\n' or '\r' or (>= '\u0020' and <= '\uD7FF') or (>= '\uE000' and <= '\uFFFD')) builder.Append(c == '_' && IsToken(value, i) ? "_x005F_" : c);
            else builder.Append("_x").Append(((int)c).ToString("X4", CultureInfo.InvariantCulture)).Append('_');
        }
        return builder.ToString();
    }

    /// <summary>Turns each _xHHHH_ token back into its character, exactly once, left to right.</summary>
    public static string Decode(string value)
    {
        var builder = new StringBuilder(value.Length);
        for (var i = 0; i < value.Length; i++)
        {
            if (IsToken(value, i)) { builder.Append((char)int.Parse(value.AsSpan(i + 2, 4), NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture)); i += 6; }
            else builder.Append(value[i]);
        }
        return builder.ToString();
    }

    public static long EncodedXmlUtf8Bytes(string value, CancellationToken token)
    {
        token.ThrowIfCancellationRequested();
        return Encoding.UTF8.GetByteCount(Encode(value));
    }

    private static bool IsToken(string value, int index) =>
        index + 7 <= value.Length && value[index] == '_' && value[index + 1] == 'x' && value[index + 6] == '_' &&
        char.IsAsciiHexDigit(value[index + 2]) && char.IsAsciiHexDigit(value[index + 3]) && char.IsAsciiHexDigit(value[index + 4]) && char.IsAsciiHexDigit(value[index + 5]);
}
