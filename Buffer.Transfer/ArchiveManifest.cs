/*
 * Records that System.Text.Json maps to manifest.json, using the camelCase options in
 * ArchiveFormat.Json. Strings and lists start empty, so a property missing from the JSON leaves ""
 * or [] instead of null.
 */
using System.Text.Json;

namespace Buffer.Transfer;

/// <summary>manifest.json of a .cliphist archive; the JSON names are those ArchivePreflight checks.</summary>
internal sealed record ArchiveManifest
{
    public string Format { get; init; } = "";
    public int Version { get; init; }
    public DateTimeOffset CreatedAtUtc { get; init; }
    /// <summary>
    /// Each card lists its own representations, which name the asset entries that hold the payload
    /// bytes.
    /// </summary>
    public IReadOnlyList<ArchiveCard> Cards { get; init; } = [];
}

internal sealed record ArchiveCard
{
    public Guid Id { get; init; }
    public string Title { get; init; } = "";
    public string? Source { get; init; }
    public string? SourceExecutable { get; init; }
    public DateTimeOffset CreatedAt { get; init; }
    public DateTimeOffset LastCopiedAt { get; init; }
    public DateTimeOffset? LastUsedAt { get; init; }
    public long CopyCount { get; init; }
    public long UseCount { get; init; }
    public bool IsSaved { get; init; }
    public bool IsPinned { get; init; }
    public long PinOrder { get; init; }
    public long ContentVersion { get; init; }
    public bool IsIncomplete { get; init; }
    public IReadOnlyList<ArchiveRepresentation> Representations { get; init; } = [];
}

/// <summary>One payload format stored as an asset entry, with its length and SHA-256.</summary>
internal sealed record ArchiveRepresentation
{
    public string Format { get; init; } = "";
    public string Asset { get; init; } = "";
    public long ByteLength { get; init; }
    /// <summary>
    /// Nullable, so a representation may have no hash.
    /// </summary>
    public string? Sha256 { get; init; }
    public int Width { get; init; }
    public int Height { get; init; }
}

internal static class ArchiveFormat
{
    /// <summary>
    /// SourceExecutable is named "sourceExecutable" in the JSON, and nesting deeper than 16 levels
    /// makes the serializer throw.
    /// </summary>
    public static JsonSerializerOptions Json { get; } = new() { PropertyNamingPolicy = JsonNamingPolicy.CamelCase, MaxDepth = 16 };
}
