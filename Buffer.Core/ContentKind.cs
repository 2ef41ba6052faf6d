namespace Buffer.Core;

/// <summary>
/// Kind of a history item.
/// </summary>
public enum ContentKind
{
    /// <summary>
    /// These member names also appear in EventLog's value allowlist.
    /// </summary>
    Text,
    Image,
    RichText,
    Url,
    Files
}

/// <summary>
/// Payload format identifiers.
/// </summary>
public static class PayloadFormats
{
    /// <summary>Plain text format.</summary>
    public const string Text = "text/plain";

    /// <summary>
    /// Each format string here is also listed in EventLog's value allowlist, matched ignoring case.
    /// </summary>
    public const string Html = "text/html";

    public const string Rtf = "text/rtf";

    /// <summary>PNG image format.</summary>
    public const string Png = "image/png";

    /// <summary>File-list format.</summary>
    public const string Files = "application/x-file-list";
}
