namespace Buffer.Transfer.Probe;

/// <summary>One card as the workbook shows it; PngBytes is null for cards without an image.</summary>
public sealed record XlsxProbeItem(string Id, string Title, string Text, byte[]? PngBytes, int Width, int Height, IReadOnlyDictionary<string, string>? Metadata);

/// <summary>Per cell UTF-16 units and line feeds, and rows per sheet including the header.</summary>
public sealed record XlsxProbeLimits(int MaxCellUnits, int MaxLineFeeds, int MaxRowsPerSheet);

public sealed record XlsxProbeResult(int ItemCount, int PictureCount, int TextPartCount, int SheetCount, long ByteCount, double ElapsedMilliseconds);

/// <summary>Named package checks; Errors lists the ones that failed.</summary>
public sealed record XlsxProbeVerification(bool Success, IReadOnlyDictionary<string, bool> Checks, IReadOnlyList<string> Errors);
