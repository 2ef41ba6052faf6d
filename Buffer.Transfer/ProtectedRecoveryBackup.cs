/*
 * Creates and reads back protected recovery backups of a history snapshot under a profile
 * directory. CreateAsync validates the snapshot, serializes it to JSON, protects it, checks size
 * limits and a decrypt round trip, then writes the protected bytes and a copy of the profile key
 * into a pending directory that is renamed into place once both writes finish. AnalyzeAsync
 * reverses the path: it reads a protected file, unprotects it, screens the raw JSON with
 * Preflight, deserializes it and validates the snapshot again. A single semaphore serializes
 * creations on one instance, so their size checks and renames do not interleave.
 */
using System.Buffers;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using Buffer.Core;

namespace Buffer.Transfer;

/// <summary>
/// Carries a short error code that serves as both the exception message and the Code property.
/// </summary>
public sealed class TransferException : IOException
{
    public TransferException(string code) : base(code) => Code = code;
    public string Code { get; }
}
public sealed class ProtectedRecoveryBackup
{
    private readonly IDataProtector _protector;
    private readonly ResourceLimits _limits;
    private readonly string _profileRoot;
    private readonly Action<ClipboardFormatData>? _validateImage;
    /// <summary>
    /// Held for the whole of a creation, so concurrent CreateAsync calls on the same instance run
    /// one at a time.
    /// </summary>
    private readonly SemaphoreSlim _gate=new(1,1);
    /// <summary>
    /// Depth 16 matches Preflight's reader, and disallowing unmapped members makes unknown JSON
    /// properties fail deserialization instead of being dropped.
    /// </summary>
    private static readonly JsonSerializerOptions Json=new(){MaxDepth=16,UnmappedMemberHandling=JsonUnmappedMemberHandling.Disallow};
    public ProtectedRecoveryBackup(IDataProtector protector,ResourceLimits limits,string profileRoot,Action<ClipboardFormatData>? validateImage=null)
    { _protector=protector; limits.Validate(); _limits=limits; _profileRoot=Path.GetFullPath(profileRoot); _validateImage=validateImage; }
    public Task<RecoveryBackupInfo> CreateAsync(HistorySnapshot snapshot,CancellationToken cancellationToken=default)
    {
        // Capture runs before Task.Run, so a validation failure throws from CreateAsync directly
        // rather than through the returned task.
        var captured=TransferValidation.Capture(snapshot,_limits,_validateImage);
        return Task.Run(async()=>
        {
            await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
            try
            {
                cancellationToken.ThrowIfCancellationRequested();
                string keyPath=Path.Combine(_profileRoot,"key.dpapi");
                // The key file must exist and hold between 1 byte and 64 KiB, or no backup is
                // made.
                if(!File.Exists(keyPath)||new FileInfo(keyPath).Length is <1 or >64*1024) throw new TransferException("protection.key_missing");
                byte[] key=await File.ReadAllBytesAsync(keyPath,cancellationToken).ConfigureAwait(false);
                string backups=Path.Combine(_profileRoot,"Backups");Directory.CreateDirectory(backups);
                // The pending and final names share one nonce, so each attempt gets distinct
                // directories even when two runs fall in the same second.
                string nonce=Guid.NewGuid().ToString("N"); string temporary=Path.Combine(backups,".pending-"+nonce);
                string completed=Path.Combine(backups,"recovery-"+DateTimeOffset.UtcNow.ToString("yyyyMMdd-HHmmss")+"-"+nonce);
                Directory.CreateDirectory(temporary); byte[] plain=Array.Empty<byte>();
                try
                {
                            plain=JsonSerializer.SerializeToUtf8Bytes(new RecoveryDocument{Snapshot=captured},Json);
                    if(plain.Length>_limits.MaxArchiveExpandedBytes) throw new TransferException("archive.limit_exceeded");
                    byte[] protectedSnapshot=_protector.Protect(plain);
                    if(protectedSnapshot.Length>_limits.MaxArchiveExpandedBytes) throw new TransferException("archive.limit_exceeded");
                    long retained=checked((long)protectedSnapshot.Length+key.Length);
                    // The aggregate allowance is MaxManagedBackupBytes plus one archive's worth,
                    // clamped to long.MaxValue if the sum would overflow; limits of 100 and 10
                    // give 110.
                    long allowedAggregate=_limits.MaxManagedBackupBytes>long.MaxValue-_limits.MaxArchiveExpandedBytes?long.MaxValue:_limits.MaxManagedBackupBytes+_limits.MaxArchiveExpandedBytes;
                    // Existing usage is compared against allowance minus retained rather than
                    // added to retained, which avoids overflow; with allowance 110, retained 20
                    // and 95 bytes already stored, 95 > 90 rejects. Pending directories count
                    // toward existing usage too.
                    if(retained>_limits.MaxManagedBackupBytes||ManagedBytes(backups)>allowedAggregate-retained) throw new TransferException("recovery.backup_limit");
                    // The round trip runs before anything is written, so a protector that cannot
                    // decrypt its own output fails here. The decrypted copy is zeroed whether or
                    // not it matches.
                    byte[] round=_protector.Unprotect(protectedSnapshot);
                    try{ if(!round.AsSpan().SequenceEqual(plain)) throw new TransferException("protection.failed");}
                    finally{CryptographicOperations.ZeroMemory(round);} 
                    await DurableWrite(Path.Combine(temporary,"snapshot.backup"),protectedSnapshot,cancellationToken).ConfigureAwait(false);
                    await DurableWrite(Path.Combine(temporary,"key.dpapi"),key,cancellationToken).ConfigureAwait(false);
                    // The key is read again after the writes, and the backup is abandoned if it
                    // changed in the meantime, so the copied key matches the live key.
                    byte[] currentKey=await File.ReadAllBytesAsync(keyPath,cancellationToken).ConfigureAwait(false);
                    if(!key.AsSpan().SequenceEqual(currentKey)) throw new TransferException("protection.key_missing");
                    // This is the last cancellation point; after the move, the cleanup below finds
                    // no pending directory left.
                    cancellationToken.ThrowIfCancellationRequested();Directory.Move(temporary,completed);
                    return new RecoveryBackupInfo(Path.Combine(completed,"snapshot.backup"),Path.Combine(completed,"key.dpapi"),captured.Version,captured.Items.Count);
                }
                finally
                {
                    // On success the pending directory has already been moved, so only the
                    // plaintext is cleared. On failure the partial files and directory are
                    // removed, with IOExceptions ignored.
                    CryptographicOperations.ZeroMemory(plain);
                    foreach(string file in new[]{"snapshot.backup","key.dpapi"})
                    {string path=Path.Combine(temporary,file);if(File.Exists(path)){try{File.Delete(path);}catch(IOException){}}}
                    if(Directory.Exists(temporary)){try{Directory.Delete(temporary);}catch(IOException){}}
                }
            }
            finally{_gate.Release();}
        },cancellationToken);
    }
    public Task<ArchiveAnalysis> AnalyzeAsync(string path,CancellationToken cancellationToken=default)
    {
        return Task.Run(async()=>
        {
            var file=new FileInfo(path);
            // The size on disk is bounded before reading, using the same limit that creation
            // enforces on protected output.
            if(!file.Exists||file.Length<1||file.Length>_limits.MaxArchiveExpandedBytes) throw new TransferException("archive.limit_exceeded");
            byte[] plain=Array.Empty<byte>();
            try
            {
                byte[] protectedBytes=await File.ReadAllBytesAsync(path,cancellationToken).ConfigureAwait(false);
                plain=_protector.Unprotect(protectedBytes);
                if(plain.Length>_limits.MaxArchiveExpandedBytes) throw new TransferException("archive.limit_exceeded");
                // Token-level screening rejects bad top-level names and oversized item counts
                // before any objects are built.
                Preflight(plain);
                var document=JsonSerializer.Deserialize<RecoveryDocument>(plain,Json)??throw new TransferException("archive.invalid");
                if(document.Format!="buffer.recovery"||document.Version!=1)
                    throw new TransferException("archive.version_unsupported");
                var snapshot=TransferValidation.Capture(document.Snapshot,_limits,_validateImage);
                return new ArchiveAnalysis(snapshot.Items,TransferValidation.Summary(snapshot.Items),"recovery");
            }
            catch(TransferException){throw;}
            catch(Exception exception)when(exception is JsonException or CryptographicException or InvalidDataException or ArgumentException)
            {throw new TransferException("archive.invalid");}
            finally{CryptographicOperations.ZeroMemory(plain);}    
        },cancellationToken);
    }
    /// <summary>
    /// Top-level property names must be unique, at most 16 raw bytes, and exactly the four expected
    /// names. Objects directly inside Items arrays are counted against MaxCards across the whole
    /// document, while each Representations array allows at most 5 objects, because its count
    /// resets when a new array opens; a sixth fails.
    /// </summary>
    private void Preflight(ReadOnlySpan<byte> json)
    {
        var reader=new Utf8JsonReader(json,new JsonReaderOptions{MaxDepth=16});
        var names=new HashSet<string>(StringComparer.Ordinal);
        // next is true after "Items", null after "Representations" and false otherwise. items and
        // representations hold the depth of the open array, or -1.
        int items=-1,representations=-1,itemCount=0,representationCount=0;bool? next=false;
        while(reader.Read())
        {
            if(reader.TokenType==JsonTokenType.PropertyName)
            { if(reader.CurrentDepth==1){if(reader.ValueSpan.Length>16||!names.Add(reader.GetString()!)) throw new TransferException("archive.invalid");} next=reader.ValueTextEquals("Items")?true:reader.ValueTextEquals("Representations")?null:false;}
            else if(reader.TokenType==JsonTokenType.StartArray)
            { if(next==true) items=reader.CurrentDepth; if(next==null){representations=reader.CurrentDepth;representationCount=0;} next=false;}
            else if(reader.TokenType==JsonTokenType.StartObject)
            { if(items>=0&&reader.CurrentDepth==items+1){ if(++itemCount>_limits.MaxCards) throw new TransferException("archive.limit_exceeded");} if(representations>=0&&reader.CurrentDepth==representations+1){ if(++representationCount>5) throw new TransferException("archive.limit_exceeded");}}
            else if(reader.TokenType==JsonTokenType.EndArray)
            { if(reader.CurrentDepth==items) items=-1; if(reader.CurrentDepth==representations) representations=-1;} 
            else next=false;
        }
        if(!names.SetEquals(new[]{"Format","Version","CreatedAt","Snapshot"})) throw new TransferException("archive.invalid");
    }
    /// <summary>
    /// CreateNew fails if the file already exists, and WriteThrough plus Flush(true) push the bytes
    /// to disk before the method returns.
    /// </summary>
    private static async Task DurableWrite(string path,byte[] bytes,CancellationToken token)
    { using var stream=new FileStream(path,FileMode.CreateNew,FileAccess.Write,FileShare.None,65536,FileOptions.WriteThrough|FileOptions.Asynchronous); await stream.WriteAsync(bytes,token).ConfigureAwait(false); await stream.FlushAsync(token).ConfigureAwait(false); stream.Flush(true); }
    /// <summary>
    /// Sums only snapshot.backup and key.dpapi inside top-level recovery- and .pending-
    /// directories. A reparse point on a directory or file throws recovery.path_invalid, and the
    /// checked sum throws OverflowException on overflow.
    /// </summary>
    private static long ManagedBytes(string directory)
    {
        long total=0;
        foreach(string child in Directory.EnumerateDirectories(directory,"*",SearchOption.TopDirectoryOnly)
                    .Where(static path=>Path.GetFileName(path).StartsWith("recovery-",StringComparison.Ordinal)||Path.GetFileName(path).StartsWith(".pending-",StringComparison.Ordinal)))
        {
            if((File.GetAttributes(child)&FileAttributes.ReparsePoint)!=0) throw new TransferException("recovery.path_invalid");
            foreach(string file in new[]{"snapshot.backup","key.dpapi"})
            { string path=Path.Combine(child,file); if(File.Exists(path)){if((File.GetAttributes(path)&FileAttributes.ReparsePoint)!=0) throw new TransferException("recovery.path_invalid"); total=checked(total+new FileInfo(path).Length);} }
        }
        return total;
    }
}
