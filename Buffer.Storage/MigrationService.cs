/*
 * Runs a same-schema library migration with backups on both sides. It validates the input, backs
 * it up, applies the caller's transform, validates the result, backs that up, and returns what
 * RecoveryService restores from the second backup.
 */
using Buffer.Core;
namespace Buffer.Storage;
public sealed class MigrationService {
 public int SupportedSchemaVersion=>LibraryRepository.SchemaVersion;private readonly RecoveryService recovery;private readonly ResourceLimits limits;private readonly IEventSink? events;public MigrationService(RecoveryService recovery,ResourceLimits limits,IEventSink? events=null){this.recovery=recovery;this.limits=limits;this.events=events;}
 /// <summary>
 /// Both sourceSchema and targetSchema must equal LibraryRepository.SchemaVersion. Any other pair
 /// is rejected as unsupported.
 /// </summary>
 public async Task<HistorySnapshot> MigrateWithBackupAsync(HistorySnapshot current,int sourceSchema,int targetSchema,Func<HistorySnapshot,CancellationToken,Task<HistorySnapshot>> transform,Func<HistorySnapshot,CancellationToken,Task<RecoveryCandidate>> createProtectedBackup,CancellationToken cancellationToken=default){
  // Each callback receives its own Clone, so neither the backups nor the transform can change
  // current or each other's input. The returned snapshot is the one restored from the rollback
  // backup, not the transform's output.
  if(sourceSchema!=SupportedSchemaVersion||targetSchema!=SupportedSchemaVersion)throw new InvalidDataException("storage.version_unsupported");Validate(current);var input=Clone(current);await createProtectedBackup(Clone(input),cancellationToken).ConfigureAwait(false);var migrated=await transform(Clone(input),cancellationToken).ConfigureAwait(false);Validate(migrated);var rollback=await createProtectedBackup(Clone(migrated),cancellationToken).ConfigureAwait(false);var restored=await recovery.RestoreAsync(rollback,cancellationToken).ConfigureAwait(false);(events??new NullEventSink()).Emit("library.recovered","success",null,new Dictionary<string,object>{["recovery_kind"]="migration",["restored_count"]=restored.Items.Count});return restored;}
 /// <summary>
 /// This check differs from the repository's item check: CopyCount must be at least 1, and a pinned
 /// item must also be saved. Item size comes from RetentionPolicy.ItemBytes and is checked against
 /// MaxObjectBytes, and the checked total against MaxLibraryBytes.
 /// </summary>
 private void Validate(HistorySnapshot snapshot){if(snapshot.Items.Count>limits.MaxCards||snapshot.Items.Select(x=>x.Id).Distinct().Count()!=snapshot.Items.Count)throw new InvalidDataException("storage.record_invalid");long total=0;foreach(var item in snapshot.Items){if(item.Id==Guid.Empty||item.Title==null||item.CopyCount<1||item.UseCount<0||(item.IsPinned&&!item.IsSaved))throw new InvalidDataException("storage.record_invalid");ContentPolicy.Validate(item.Content,limits);long bytes=RetentionPolicy.ItemBytes(item);if(bytes>limits.MaxObjectBytes)throw new InvalidDataException("limit.object");total=checked(total+bytes);}if(total>limits.MaxLibraryBytes)throw new InvalidDataException("limit.library");}
 /// <summary>
 /// Keeps the snapshot version and copies each item with DeepCopy into a new array.
 /// </summary>
 private static HistorySnapshot Clone(HistorySnapshot snapshot)=>new(snapshot.Version,snapshot.Items.Select(x=>x.DeepCopy()).ToArray());
}
