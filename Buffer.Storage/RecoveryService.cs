/*
 * Restores the library's owned files from an encrypted snapshot backup under the Backups folder,
 * and keeps a protected journal so that an interrupted swap can be rolled back. Public operations
 * go through RunAsync, which runs them one at a time on a single semaphore. A restore first undoes
 * any pending journal and validates the backup. It then builds and verifies a staged library and
 * copies the current owned files aside. Only then does it write the journal, swap files into the
 * root and verify again. RollbackPendingCore copies the saved originals back whenever a journal is
 * found.
 */
using Buffer.Core;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace Buffer.Storage; public sealed class RecoveryService{private readonly string _root;private readonly IDataProtector _userProtector;private readonly ResourceLimits _limits;private readonly IEventSink _events;private readonly Action<ClipboardFormatData>? _validateImage;public const string JournalFileName="recovery-journal.dpapi";private static readonly string[] OwnedNames=["library.sqlite3","library.sqlite3-wal","library.sqlite3-shm","key.dpapi","library.initialized"];private static readonly JsonSerializerOptions Json=new(){PropertyNameCaseInsensitive=true,MaxDepth=32,UnmappedMemberHandling=System.Text.Json.Serialization.JsonUnmappedMemberHandling.Disallow};private readonly SemaphoreSlim _gate=new(1,1);
/// <summary>
/// The root is made absolute here so that the prefix check in ReadDocument compares full paths. A
/// missing event sink becomes a NullEventSink.
/// </summary>
public RecoveryService(string profileRoot, IDataProtector userProtector, ResourceLimits limits, IEventSink? events = null, Action<ClipboardFormatData>? validateImage = null){_root=Path.GetFullPath(profileRoot);_userProtector=userProtector;_limits=limits;_events=events??new NullEventSink();_validateImage=validateImage;limits.Validate();}
/// <summary>
/// Completing a pending recovery means rolling back a journaled swap that never finished. The 0
/// only satisfies the generic RunAsync.
/// </summary>
public Task CompletePendingRecoveryAsync(CancellationToken cancellationToken = default)=>RunAsync(()=>{RollbackPendingCore();return 0;},cancellationToken);
/// <summary>
/// Each recovery-* directory is fully decrypted and validated through ReadDocument. A failure of
/// one of the listed exception types turns it into an invalid candidate dated by the directory's
/// creation time, with zero counts; other exceptions propagate. Valid candidates sort first, then
/// newest first.
/// </summary>
public Task<IReadOnlyList<RecoveryCandidate>> ListCandidatesAsync(CancellationToken cancellationToken=default)=>RunAsync<IReadOnlyList<RecoveryCandidate>>(()=>{var directory=Path.Combine(_root,"Backups");if(!Directory.Exists(directory))return[];RejectReparse(directory);var results=new List<RecoveryCandidate>();foreach(var candidatePath in Directory.EnumerateDirectories(directory,"recovery-*",SearchOption.TopDirectoryOnly)){cancellationToken.ThrowIfCancellationRequested();var path=Path.Combine(candidatePath,"snapshot.backup");try{var document=ReadDocument(path);results.Add(new RecoveryCandidate(path,document.CreatedAt,document.Snapshot.Items.Count,document.Snapshot.Items.Count(x=>x.IsSaved),true));}catch(Exception ex) when(ex is IOException or InvalidDataException or CryptographicException or JsonException or ArgumentException or InvalidOperationException){results.Add(new RecoveryCandidate(path,new DateTimeOffset(Directory.GetCreationTimeUtc(candidatePath),TimeSpan.Zero),0,0,false,"recovery.invalid_backup"));}}return results.OrderByDescending(x=>x.IsValid).ThenByDescending(x=>x.CreatedAt).ToArray();},cancellationToken);
/// <summary>
/// The candidate's IsValid flag is not consulted; ReadDocument validates the path again.
/// </summary>
public Task<HistorySnapshot> RestoreAsync(RecoveryCandidate candidate,CancellationToken cancellationToken=default)=>RestoreAsync(candidate.Path,cancellationToken);
public Task<HistorySnapshot> RestoreAsync(string snapshotPath,CancellationToken cancellationToken=default)=>RunAsync(()=>RestoreCore(snapshotPath,cancellationToken),cancellationToken);
/// <summary>
/// The rollback runs first so that an earlier interrupted swap is undone before a new journal is
/// written. The GUID "N" format gives 32 lowercase hex digits, which is the pattern
/// RollbackPendingCore requires of both directory names.
/// </summary>
private HistorySnapshot RestoreCore(string snapshotPath,CancellationToken token){RollbackPendingCore();var document=ReadDocument(snapshotPath);token.ThrowIfCancellationRequested();Directory.CreateDirectory(_root);var parent=Path.Combine(_root,"Recovery");Directory.CreateDirectory(parent);RejectReparse(parent);var suffix=Guid.NewGuid().ToString("N");var stageName="staging-"+suffix;var originalName="original-"+suffix;var staging=Path.Combine(parent,stageName);var original=Path.Combine(parent,originalName);Directory.CreateDirectory(staging);Directory.CreateDirectory(original);
// writeStarted marks whether the journal exists and therefore whether failures must roll back. The
// backup's own key.dpapi is copied into staging so that the staged library decrypts with that key.
var writeStarted=false;try{CopyFlushed(Path.Combine(Path.GetDirectoryName(Path.GetFullPath(snapshotPath))!,"key.dpapi"),Path.Combine(staging,"key.dpapi"));
// Only saved items are committed, as deep copies, and then reloaded. For example, 10 items with 4
// saved must reload as exactly 4, or the restore aborts before the root is touched.
using(var crypto=new LibraryCryptography(staging,_userProtector))using(var staged=new LibraryRepository(staging,crypto,_limits)){staged.CommitAsync(document.Snapshot.Items.Where(x=>x.IsSaved).Select(x=>x.DeepCopy()).ToArray(),token).GetAwaiter().GetResult();var loaded=staged.LoadAsync(token).GetAwaiter().GetResult();if(loaded.Count!=document.Snapshot.Items.Count(x=>x.IsSaved))throw new InvalidDataException("recovery.verification_failed");}
// The size check adds the owned files now in the root to the originals left in other original-*
// directories. For example, 30 MB current plus 50 MB pending fails under an 64 MB cap. The
// existing owned files are then copied aside with a flush.
var currentNames=OwnedNames.Where(name=>File.Exists(Path.Combine(_root,name))).ToArray();var currentBytes=currentNames.Sum(name=>new FileInfo(Path.Combine(_root,name)).Length);var pendingBytes=Directory.EnumerateDirectories(parent,"original-*",SearchOption.TopDirectoryOnly).Where(x=>x!=original).SelectMany(x=>OwnedNames.Select(name=>Path.Combine(x,name))).Where(File.Exists).Sum(x=>new FileInfo(x).Length);if(currentBytes+pendingBytes>_limits.MaxManagedBackupBytes)throw new InvalidDataException("recovery.originals_limit");foreach(var name in currentNames){token.ThrowIfCancellationRequested();CopyFlushed(Path.Combine(_root,name),Path.Combine(original,name));}
// The journal is durable before any root file is deleted. writeStarted becomes true only after
// WriteJournal returns.
var journal=new Journal(stageName,originalName,currentNames);token.ThrowIfCancellationRequested();WriteJournal(journal);writeStarted=true;
// Replace only owned files. A failure after this point is rolled back from the pending original directory.
foreach(var name in OwnedNames){if(File.Exists(Path.Combine(_root,name))){RejectReparse(Path.Combine(_root,name));File.Delete(Path.Combine(_root,name));}}
// Every owned file is removed from the root just above, so moving without overwrite cannot
// collide.
foreach(var name in OwnedNames){if(File.Exists(Path.Combine(staging,name)))File.Move(Path.Combine(staging,name),Path.Combine(_root,name),false);}
// The root is reopened with its new key and recounted. A mismatch throws with writeStarted still
// true, so the catch rolls back to the originals.
using(var crypto=new LibraryCryptography(_root,_userProtector))using(var repository=new LibraryRepository(_root,crypto,_limits)){var loaded=repository.LoadAsync().GetAwaiter().GetResult();if(loaded.Count!=document.Snapshot.Items.Count(x=>x.IsSaved))throw new InvalidDataException("recovery.verification_failed");}
// Deleting the journal commits the restore, and clearing writeStarted keeps later steps from
// rolling back. The original copies stay in place and count toward pendingBytes in later restores.
// The returned snapshot and restored_count include unsaved items.
File.Delete(Path.Combine(_root,JournalFileName));writeStarted=false;TryRemoveEmpty(staging);_events.Emit("library.recovered","success",null,new Dictionary<string,object?>{["recovery_kind"]="backup",["restored_count"]=document.Snapshot.Items.Count});return new HistorySnapshot(document.Snapshot.Version,document.Snapshot.Items.Select(x=>x.DeepCopy()).ToArray());}
catch{if(writeStarted)RollbackPendingCore();else foreach(var name in OwnedNames){if(File.Exists(Path.Combine(original,name)))File.Delete(Path.Combine(original,name));}throw;}
finally{if(!File.Exists(Path.Combine(_root,JournalFileName))){
// Failure before replacement is cleaned here, the original copies by the catch above; after the journal, only rollback/completion may touch pending directories.
foreach(var name in OwnedNames){if(File.Exists(Path.Combine(staging,name)))File.Delete(Path.Combine(staging,name));}TryRemoveEmpty(staging);TryRemoveEmpty(original);}}}
/// <summary>
/// The path must lie under Backups (compared case-insensitively) and be named snapshot.backup. It
/// is also checked for reparse points along with its directory and key. The encrypted file's length
/// is capped before it is read. Decryption uses the key beside the backup. The JSON options reject
/// unknown members and nesting deeper than 32.
/// </summary>
private RecoveryDocument ReadDocument(string path){var fullPath=Path.GetFullPath(path);var backupRoot=Path.Combine(_root,"Backups")+Path.DirectorySeparatorChar;if(!fullPath.StartsWith(backupRoot,StringComparison.OrdinalIgnoreCase)||Path.GetFileName(fullPath)!="snapshot.backup")throw new InvalidDataException("recovery.path_invalid");var directory=Path.GetDirectoryName(fullPath)!;RejectReparse(Path.Combine(_root,"Backups"));RejectReparse(directory);RejectReparse(fullPath);var keyPath=Path.Combine(directory,"key.dpapi");if(!File.Exists(keyPath))throw new InvalidDataException("recovery.key_missing");RejectReparse(keyPath);if(new FileInfo(fullPath).Length>_limits.MaxArchiveExpandedBytes)throw new InvalidDataException("recovery.backup_limit");using var crypto=new LibraryCryptography(directory,_userProtector);var protectedBytes=File.ReadAllBytes(fullPath);var bytes=crypto.Unprotect(protectedBytes);try{var result=JsonSerializer.Deserialize<RecoveryDocument>(bytes,Json)??throw new InvalidDataException("recovery.invalid_backup");if(result.Format!="buffer.recovery"||result.Version!=1||result.Snapshot is null||result.Snapshot.Items is null||result.Snapshot.Items.Count>_limits.MaxCards)throw new InvalidDataException("recovery.invalid_backup");var identifiers=new HashSet<Guid>();long totalBytes=0;
// Each item needs a unique non-empty ID, a title, a CopyCount of at least 1, a non-negative
// UseCount, and no pin without a save. Its size is content bytes plus the UTF-8 lengths of title,
// source and executable. For example, 1000 + 4 for "Note" + 0 + 0 gives 1004. The running total
// uses checked addition.
foreach(var item in result.Snapshot.Items){if(item is null||item.Id==Guid.Empty||!identifiers.Add(item.Id)||item.Title is null||item.CopyCount<1||item.UseCount<0||item.IsPinned && !item.IsSaved)throw new InvalidDataException("recovery.invalid_backup");ContentPolicy.Validate(item.Content,_limits);foreach(var f in item.Content.Representations.Where(x=>x.Format=="image/png"))_validateImage?.Invoke(f);long itemBytes=item.Content.ByteCount+Encoding.UTF8.GetByteCount(item.Title)+Encoding.UTF8.GetByteCount(item.Content.Source??"")+Encoding.UTF8.GetByteCount(item.Content.SourceExecutable??"");if(itemBytes>_limits.MaxObjectBytes)throw new InvalidDataException("recovery.backup_limit");totalBytes=checked(totalBytes+itemBytes);}if(totalBytes>_limits.MaxLibraryBytes)throw new InvalidDataException("recovery.backup_limit");
// The decrypted plaintext is zeroed whether validation passes or throws.
return result;}finally{CryptographicOperations.ZeroMemory(bytes);}}
/// <summary>
/// The journal is written through to a uniquely named temporary file, flushed, then renamed without
/// overwrite. Readers therefore see either a complete journal or none, and an existing journal
/// makes the move throw. The finally removes the temporary file if the rename did not happen.
/// </summary>
private void WriteJournal(Journal journal){var path=Path.Combine(_root,JournalFileName);var temporary=path+".tmp-"+Guid.NewGuid().ToString("N");var bytes=_userProtector.Protect(JsonSerializer.SerializeToUtf8Bytes(journal));try{using(var stream=new FileStream(temporary,FileMode.CreateNew,FileAccess.Write,FileShare.None,4096,FileOptions.WriteThrough)){stream.Write(bytes);stream.Flush(true);}File.Move(temporary,path,false);}finally{if(File.Exists(temporary))File.Delete(temporary);}}
/// <summary>
/// A missing journal means nothing is pending. The name patterns keep the directories inside
/// Recovery. The original file list must be distinct owned names, and every listed original must
/// exist before any root file is deleted.
/// </summary>
private void RollbackPendingCore(){var journalPath=Path.Combine(_root,JournalFileName);if(!File.Exists(journalPath))return;RejectReparse(journalPath);if(new FileInfo(journalPath).Length>65536)throw new InvalidDataException("recovery.journal_invalid");var protectedBytes=File.ReadAllBytes(journalPath);var bytes=_userProtector.Unprotect(protectedBytes);Journal journal;try{journal=JsonSerializer.Deserialize<Journal>(bytes,Json)??throw new InvalidDataException("recovery.journal_invalid");}finally{CryptographicOperations.ZeroMemory(bytes);}if(journal.StageName is null||journal.OriginalName is null||!Regex.IsMatch(journal.StageName,"^staging-[a-f0-9]{32}$")||!Regex.IsMatch(journal.OriginalName,"^original-[a-f0-9]{32}$")||journal.OriginalFiles is null||journal.OriginalFiles.Length!=journal.OriginalFiles.Distinct(StringComparer.Ordinal).Count()||journal.OriginalFiles.Any(name=>!OwnedNames.Contains(name,StringComparer.Ordinal)))throw new InvalidDataException("recovery.journal_invalid");var parent=Path.Combine(_root,"Recovery");var original=Path.Combine(parent,journal.OriginalName);RejectReparse(parent);RejectReparse(original);foreach(var name in journal.OriginalFiles){var source=Path.Combine(original,name);if(!File.Exists(source))throw new InvalidDataException("recovery.original_missing");RejectReparse(source);}
// The journal is deleted only after all originals are copied back. A crash midway leaves the
// journal, and the next call repeats the work from a cleared root. Staging cleanup errors are
// reported as an event rather than thrown.
foreach(var name in OwnedNames){if(File.Exists(Path.Combine(_root,name))){RejectReparse(Path.Combine(_root,name));File.Delete(Path.Combine(_root,name));}}foreach(var name in journal.OriginalFiles)CopyFlushed(Path.Combine(original,name),Path.Combine(_root,name));File.Delete(journalPath);var staging=Path.Combine(parent,journal.StageName);try{if(Directory.Exists(staging)){RejectReparse(staging);foreach(var name in OwnedNames){var path=Path.Combine(staging,name);if(File.Exists(path)){RejectReparse(path);File.Delete(path);}}TryRemoveEmpty(staging);}}catch(Exception ex) when(ex is IOException or UnauthorizedAccessException or InvalidDataException){_events.Emit("operation.failed","error","recovery.cleanup_failed",new Dictionary<string,object?>{["operation_kind"]="cleanup",["error_code"]=ex is UnauthorizedAccessException?"permission_denied":"invalid_data",["recoverable"]=true});} _events.Emit("library.recovered","success",null,new Dictionary<string,object?>{["recovery_kind"]="backup",["restored_count"]=0});}
/// <summary>
/// CopyFlushed fails if the destination exists and flushes to disk before returning. RejectReparse
/// reads attributes, so it also throws when the path is absent. TryRemoveEmpty deletes only empty
/// directories and ignores I/O and permission errors.
/// </summary>
private static void CopyFlushed(string source,string destination){RejectReparse(source);using var input=new FileStream(source,FileMode.Open,FileAccess.Read,FileShare.Read);using var output=new FileStream(destination,FileMode.CreateNew,FileAccess.Write,FileShare.None,65536,FileOptions.WriteThrough);input.CopyTo(output);output.Flush(true);}private static void RejectReparse(string path){if((File.GetAttributes(path)&FileAttributes.ReparsePoint)!=0)throw new InvalidDataException("recovery.path_invalid");}private static void TryRemoveEmpty(string path){try{if(Directory.Exists(path)&&!Directory.EnumerateFileSystemEntries(path).Any())Directory.Delete(path,false);}catch(IOException){}catch(UnauthorizedAccessException){}}
/// <summary>
/// The synchronous action runs on a thread-pool thread while holding the gate, so its blocking
/// GetResult calls never run on the caller's thread. The token can cancel the wait for the gate.
/// </summary>
private Task<T> RunAsync<T>(Func<T> action,CancellationToken token=default)=>Task.Run(async()=>{await _gate.WaitAsync(token).ConfigureAwait(false);try{return action();}finally{_gate.Release();}},token);
/// <summary>
/// The fields are nullable so that absent JSON values reach the explicit checks in
/// RollbackPendingCore.
/// </summary>
private sealed record Journal(string? StageName, string? OriginalName, string[]? OriginalFiles);
}
