/*
 * Immutable records for transfer operations: progress reports, export results with optional
 * fallback-name and warning details, and import counts.
 */
namespace Buffer.Transfer;

public sealed record TransferProgress(string Stage,int CompletedItems,int TotalItems);
public sealed record TransferExportResult(string Path,int ItemCount,int AssetCount,long ByteCount,bool UsedFallbackName=false,string? WarningCode=null,int TextPartCount=0,int SheetCount=0);
public sealed record ImportSummary(int ItemCount,int AssetCount,long ByteCount,int DuplicateCount=0,int ConflictCount=0);
