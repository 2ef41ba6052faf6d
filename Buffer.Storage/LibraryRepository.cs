/*
 * Stores the saved history items in a SQLite file under the profile folder, one data-protected
 * JSON blob per item id. LoadAsync and CommitAsync run the synchronous work on the thread pool and
 * pass it through one semaphore, so LoadCore and CommitCore never overlap. Both share an in-memory
 * cache of each item's plaintext JSON and the last library_version seen. Commits compare against
 * that cache to write only changed rows, and they stop if the stored version has moved. A marker
 * file and the _observedDatabase flag turn a vanished database into an error rather than an empty
 * library.
 */
using Buffer.Core;
using Buffer.Core.Diagnostics;
using Microsoft.Data.Sqlite;
using System.Globalization;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
namespace Buffer.Storage;
public sealed class LibraryRepository : IHistoryRepository, IDisposable, IAsyncDisposable {
 /// <summary>
 /// _gate lets one storage operation run at a time. Dispose also takes it, so clearing the cache
 /// waits for any running load or commit.
 /// </summary>
 public const int SchemaVersion=1; private readonly string _profileRoot,_databasePath; private readonly string _initializedPath; private readonly IDataProtector _protector; private readonly ResourceLimits _limits; private readonly IEventSink _events; private readonly TestHooks? _hooks; private readonly SemaphoreSlim _gate=new(1,1);
 /// <summary>
 /// _serializedCache holds plaintext JSON per id and owns those buffers, which are zeroed whenever
 /// the cache is replaced or cleared. _databaseVersion is the library_version the cache matches,
 /// and _cacheInitialized says whether the cache reflects the file at all.
 /// </summary>
 private Dictionary<Guid,byte[]> _serializedCache=new(); private bool _cacheInitialized,_observedDatabase; private long _databaseVersion; private int _disposeRequested; public string DatabasePath=>_databasePath;public string? LastMaintenanceFailure{get;private set;}
 /// <summary>
 /// An existing database or marker file counts as observed, so even a fresh instance treats a
 /// database that later goes missing as data loss.
 /// </summary>
 public LibraryRepository(string profileRoot,IDataProtector protector,ResourceLimits limits,IEventSink? events=null,TestHooks? hooks=null){ArgumentException.ThrowIfNullOrWhiteSpace(profileRoot);ArgumentNullException.ThrowIfNull(protector);ArgumentNullException.ThrowIfNull(limits);limits.Validate();_profileRoot=Path.GetFullPath(profileRoot);_databasePath=Path.Combine(_profileRoot,"library.sqlite3");_initializedPath=Path.Combine(_profileRoot,"library.initialized");_protector=protector;_limits=limits;_events=events??new NullEventSink();_hooks=hooks;_observedDatabase=File.Exists(_databasePath)||File.Exists(_initializedPath);}
 /// <summary>
 /// Disposal is checked again after the wait because Dispose may have run while this call was
 /// queued on the gate.
 /// </summary>
 public Task<IReadOnlyList<HistoryItem>> LoadAsync(CancellationToken cancellationToken=default)=>Task.Run(async()=>{ThrowIfDisposed();await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);try{ThrowIfDisposed();return LoadCore(cancellationToken);}finally{_gate.Release();}},cancellationToken);
 /// <summary>
 /// The list is copied to an array before the task starts, so later changes to the caller's list do
 /// not reach the commit.
 /// </summary>
 public Task CommitAsync(IReadOnlyList<HistoryItem> savedItems,CancellationToken cancellationToken=default){ArgumentNullException.ThrowIfNull(savedItems);var snapshot=savedItems.ToArray();return Task.Run(async()=>{ThrowIfDisposed();await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);try{ThrowIfDisposed();CommitCore(snapshot,cancellationToken);}finally{_gate.Release();}},cancellationToken);}
 /// <summary>
 /// With no file and nothing observed, the library is empty at version 0, and the first CommitCore
 /// then creates the file.
 /// </summary>
 private IReadOnlyList<HistoryItem> LoadCore(CancellationToken token){token.ThrowIfCancellationRequested();if(!File.Exists(_databasePath)){ if(_observedDatabase)throw new InvalidDataException("storage.database_missing");ClearCache();_cacheInitialized=true;_databaseVersion=0;return Array.Empty<HistoryItem>();}_observedDatabase=true;var next=new Dictionary<Guid,byte[]>();
  // Rows are read in id order and each is checked in turn. The count may not pass MaxCards, the id
  // must parse in the "N" form and be non-empty, and the blob length must lie between 1 and twice
  // MaxLibraryBytes. The decrypted JSON must carry the row's id and may not contain unknown
  // members. On success the plaintext buffer moves into next, and plain is swapped for an empty
  // array so the finally does not wipe it. next is reset after ReplaceCache for the same reason,
  // so only failed loads zero their buffers.
  try{using var connection=Open(_databasePath,SqliteOpenMode.ReadOnly);long version=ValidateDatabase(connection);var list=new List<HistoryItem>();using var command=connection.CreateCommand();command.CommandText="SELECT id,length(payload),payload FROM items ORDER BY id;";using var reader=command.ExecuteReader();while(reader.Read()){token.ThrowIfCancellationRequested();if(list.Count>=_limits.MaxCards||!Guid.TryParseExact(reader.GetString(0),"N",out var id)||id==Guid.Empty) throw new InvalidDataException("storage.record_invalid");long payloadLength=reader.GetInt64(1);if(payloadLength<1L||payloadLength>checked(_limits.MaxLibraryBytes*2L))throw new InvalidDataException("storage.record_limit_exceeded");byte[] protectedBytes=(byte[])reader.GetValue(2);var plain=_protector.Unprotect(protectedBytes);try{var item=JsonSerializer.Deserialize<HistoryItem>(plain,new JsonSerializerOptions{MaxDepth=16,UnmappedMemberHandling=System.Text.Json.Serialization.JsonUnmappedMemberHandling.Disallow})??throw new InvalidDataException("storage.record_invalid");if(item.Id!=id)throw new InvalidDataException("storage.record_identity_mismatch");ValidateItem(item);if(!next.TryAdd(id,plain))throw new InvalidDataException("storage.duplicate_identity");plain=Array.Empty<byte>();list.Add(item);}finally{CryptographicOperations.ZeroMemory(plain);}}ValidateCollection(list);token.ThrowIfCancellationRequested();ReplaceCache(next);next=new();_databaseVersion=version;_cacheInitialized=true;WriteInitializedMarker();_events.Emit("library.recovered","success",null,new Dictionary<string,object>{["recovery_kind"]="startup",["restored_count"]=list.Count});return list;}
  catch(Exception ex) when(ex is SqliteException or JsonException or CryptographicException){throw new InvalidDataException("storage.corrupt",ex);} finally{Zero(next);}
 }
 /// <summary>
 /// Items are validated before any disk access, so an over-limit list fails without I/O.
 /// </summary>
 private void CommitCore(IReadOnlyList<HistoryItem> items,CancellationToken token){token.ThrowIfCancellationRequested();ValidateCollection(items);var next=new Dictionary<Guid,byte[]>();string? pending=null;bool committed=false;
  // These serialized bytes are what the cache comparison and encryption use. A repeated id stops
  // the commit here.
  try{foreach(var item in items){token.ThrowIfCancellationRequested();if(!next.TryAdd(item.Id,JsonSerializer.SerializeToUtf8Bytes(item)))throw new InvalidDataException("storage.duplicate_identity");}
   // An existing file with no cache is loaded first so the diff has a baseline and a version.
   // Otherwise the file's library_version must still equal the cached one, or another writer has
   // changed it.
   bool exists=File.Exists(_databasePath);if(!exists&&_observedDatabase)throw new InvalidDataException("storage.database_missing");if(exists){if(!_cacheInitialized){LoadCore(token);}else{using var versionConnection=Open(_databasePath,SqliteOpenMode.ReadOnly);if(ValidateDatabase(versionConnection)!=_databaseVersion)throw new InvalidOperationException("storage.version_changed");}}
   // deleted holds cached ids missing from the new list, and changed holds new ids plus ids whose
   // JSON bytes differ. Example: cache {A,B} and items {B',C} with B' different give deleted [A]
   // and changed [B',C]. When the file exists and both are empty, nothing is written and the
   // version stays the same. A missing file is still created, even for an empty list.
   var deleted=_serializedCache.Keys.Where(id=>!next.ContainsKey(id)).ToArray();var changed=next.Where(pair=>!_serializedCache.TryGetValue(pair.Key,out var old)||!old.AsSpan().SequenceEqual(pair.Value)).ToArray();if(exists&&deleted.Length==0&&changed.Length==0){if(_hooks?.FailWrites==true)throw new IOException("storage.injected_write_failure");token.ThrowIfCancellationRequested();return;}
   // A new library is built under a unique temporary name and moved into place only after its
   // transaction commits, so a failed first commit leaves no partial library.sqlite3. The version
   // is read again inside the transaction as a last concurrency check.
   token.ThrowIfCancellationRequested();Directory.CreateDirectory(_profileRoot);pending=exists?null:_databasePath+".new-"+Guid.NewGuid().ToString("N");long version;using(var connection=Open(pending??_databasePath,exists?SqliteOpenMode.ReadWrite:SqliteOpenMode.ReadWriteCreate)){using(var pragma=connection.CreateCommand()){pragma.CommandText="PRAGMA journal_mode=WAL; PRAGMA synchronous=FULL; PRAGMA foreign_keys=ON;";pragma.ExecuteNonQuery();}using var tx=connection.BeginTransaction();if(!exists)CreateSchema(connection,tx);long old=ReadVersion(connection,tx);if(old!=_databaseVersion)throw new InvalidOperationException("storage.version_changed");
    // Deletes use the same "N" id text that LoadCore parses.
    foreach(var id in deleted){token.ThrowIfCancellationRequested();using var delete=connection.CreateCommand();delete.Transaction=tx;delete.CommandText="DELETE FROM items WHERE id=$id;";delete.Parameters.AddWithValue("$id",id.ToString("N"));delete.ExecuteNonQuery();}
    // The upsert inserts new ids and replaces the blob of existing ones. Only changed items are
    // re-encrypted.
    foreach(var pair in changed){token.ThrowIfCancellationRequested();byte[] protectedPayload=_protector.Protect(pair.Value);using var upsert=connection.CreateCommand();upsert.Transaction=tx;upsert.CommandText="INSERT INTO items(id,payload) VALUES($id,$payload) ON CONFLICT(id) DO UPDATE SET payload=excluded.payload;";upsert.Parameters.AddWithValue("$id",pair.Key.ToString("N"));upsert.Parameters.Add("$payload",SqliteType.Blob).Value=protectedPayload;upsert.ExecuteNonQuery();}
    // Each writing commit raises the version by exactly one. Exactly one metadata row must be
    // updated, otherwise the metadata is treated as damaged.
    checked{version=old+1;}using var metadata=connection.CreateCommand();metadata.Transaction=tx;metadata.CommandText="UPDATE metadata SET value=$version WHERE key='library_version';";metadata.Parameters.AddWithValue("$version",version.ToString(CultureInfo.InvariantCulture));if(metadata.ExecuteNonQuery()!=1)throw new InvalidDataException("storage.metadata_invalid");
    // The injected failure fires before Commit, so disposing the uncommitted transaction rolls
    // back every write above.
    if(_hooks?.FailWrites==true)throw new IOException("storage.injected_write_failure");
    token.ThrowIfCancellationRequested();
    // The using blocks close the connection right after this. The following move uses
    // overwrite:false, so it fails if a database file appeared in the meantime.
    tx.Commit();
    }if(pending!=null){File.Move(pending,_databasePath,overwrite:false);pending=null;}_observedDatabase=true;_databaseVersion=version;_cacheInitialized=true;ReplaceCache(next);next=new();committed=true;WriteInitializedMarker();_events.Emit("library.committed","success",null,new Dictionary<string,object?>{["mutation_kind"]="storage",["affected_count"]=deleted.Length+changed.Length,["persisted_count"]=items.Count});}
  catch(Exception ex){if(!committed)_events.Emit("library.committed",ex is OperationCanceledException?"cancelled":"error",ex is OperationCanceledException?"operation.cancelled":ex is Microsoft.Data.Sqlite.SqliteException sqlite&&sqlite.SqliteErrorCode==13?"storage.disk_full":"storage.commit_failed",new Dictionary<string,object?>{["mutation_kind"]="storage",["affected_count"]=0,["persisted_count"]=_serializedCache.Count});throw;}
  finally{Zero(next);if(pending!=null){foreach(var file in new[]{pending,pending+"-wal",pending+"-shm"})if(File.Exists(file))File.Delete(file);}}
 }
 /// <summary>
 /// A user_version above SchemaVersion is reported as unsupported, and any other mismatch as
 /// invalid. The method then runs quick_check, confirms the metadata schema_version, and probes
 /// items with a LIMIT 0 select so a missing table or column fails here. A schema_version that does
 /// not parse leaves schema at 0 and reports metadata_invalid. It returns the library_version.
 /// </summary>
 private long ValidateDatabase(SqliteConnection connection){using var command=connection.CreateCommand();command.CommandText="PRAGMA user_version;";int version=Convert.ToInt32(command.ExecuteScalar(),CultureInfo.InvariantCulture);if(version>SchemaVersion)throw new InvalidDataException("storage.version_unsupported");if(version!=SchemaVersion)throw new InvalidDataException("storage.schema_invalid");command.CommandText="PRAGMA quick_check;";if(!string.Equals(command.ExecuteScalar() as string,"ok",StringComparison.Ordinal))throw new InvalidDataException("storage.corrupt");command.CommandText="SELECT value FROM metadata WHERE key='schema_version';";if(!int.TryParse(command.ExecuteScalar() as string,NumberStyles.None,CultureInfo.InvariantCulture,out int schema)||schema!=SchemaVersion)throw new InvalidDataException(schema>SchemaVersion?"storage.version_unsupported":"storage.metadata_invalid");command.CommandText="SELECT id,payload FROM items LIMIT 0;";using(command.ExecuteReader()){}return ReadVersion(connection);}
 /// <summary>
 /// NumberStyles.None accepts only plain digits, so a sign, spaces or a missing row all count as
 /// invalid metadata. The optional transaction lets CommitCore read inside its write transaction.
 /// </summary>
 private static long ReadVersion(SqliteConnection connection,SqliteTransaction? transaction=null){using var c=connection.CreateCommand();c.Transaction=transaction;c.CommandText="SELECT value FROM metadata WHERE key='library_version';";if(!long.TryParse(c.ExecuteScalar() as string,NumberStyles.None,CultureInfo.InvariantCulture,out long version)||version<0)throw new InvalidDataException("storage.metadata_invalid");return version;}
 /// <summary>
 /// library_version starts at 0, which matches _databaseVersion for a library never loaded from a
 /// file.
 /// </summary>
 private static void CreateSchema(SqliteConnection connection,SqliteTransaction transaction){using var c=connection.CreateCommand();c.Transaction=transaction;c.CommandText="CREATE TABLE metadata(key TEXT PRIMARY KEY NOT NULL,value TEXT NOT NULL); CREATE TABLE items(id TEXT PRIMARY KEY NOT NULL,payload BLOB NOT NULL); INSERT INTO metadata(key,value) VALUES('schema_version','1'),('library_version','0'); PRAGMA user_version=1;";c.ExecuteNonQuery();}
 /// <summary>
 /// Pooling is off, so disposing a connection closes the file. CommitCore relies on this before it
 /// moves or deletes the temporary database. DefaultTimeout is the command timeout in seconds.
 /// </summary>
 private static SqliteConnection Open(string path,SqliteOpenMode mode){var b=new SqliteConnectionStringBuilder{DataSource=path,Mode=mode,Cache=SqliteCacheMode.Private,Pooling=false,DefaultTimeout=5};var c=new SqliteConnection(b.ToString());try{c.Open();return c;}catch{c.Dispose();throw;}}
 /// <summary>
 /// The total sums ContentBytes with checked addition, so an overflowing sum throws instead of
 /// wrapping.
 /// </summary>
 private void ValidateCollection(IReadOnlyList<HistoryItem> items){if(items.Count>_limits.MaxCards)throw new InvalidDataException("limit.cards");long total=0;var ids=new HashSet<Guid>();foreach(var item in items){ValidateItem(item);if(!ids.Add(item.Id))throw new InvalidDataException("storage.duplicate_identity");total=checked(total+ContentBytes(item));}if(total>_limits.MaxLibraryBytes)throw new InvalidDataException("limit.library");}
 private void ValidateItem(HistoryItem item){
  // Only saved items with content, at least one representation, a title and a ContentVersion of at
  // least 1 are accepted.
  if(item.Id==Guid.Empty||!item.IsSaved||item.Content==null||item.Content.Representations==null||item.Content.Representations.Count==0||item.Title==null||item.ContentVersion<1||item.CopyCount<0||item.UseCount<0)throw new InvalidDataException("storage.record_invalid");var formats=new HashSet<string>(StringComparer.Ordinal);
  // Each allowed format may appear once per item. PNG size is multiplied as a long: 50000 × 50000
  // gives 2,500,000,000, which would overflow int but is compared correctly against
  // MaxDecodedPixels.
  foreach(var representation in item.Content.Representations){if(representation==null||representation.Data==null||representation.Format is not("text/plain" or "text/html" or "text/rtf" or "image/png" or "application/x-file-list")||!formats.Add(representation.Format))throw new InvalidDataException("storage.representation_invalid");if(representation.Format=="image/png"&&(representation.Width<1||representation.Height<1||checked((long)representation.Width*representation.Height)>_limits.MaxDecodedPixels))throw new InvalidDataException("limit.pixels");}
  if(ContentBytes(item)>_limits.MaxObjectBytes)throw new InvalidDataException("limit.object");
 }
 /// <summary>
 /// Counts content bytes plus the UTF-8 lengths of the title, source and executable, with null
 /// strings adding 0. For example, the title "café" adds 5 bytes.
 /// </summary>
 private static long ContentBytes(HistoryItem item)=>checked(item.Content.ByteCount+Encoding.UTF8.GetByteCount(item.Title)+Encoding.UTF8.GetByteCount(item.Content.Source??"")+Encoding.UTF8.GetByteCount(item.Content.SourceExecutable??""));
 /// <summary>
 /// The marker is written once with write-through and a flushed stream. A failure is recorded in
 /// LastMaintenanceFailure and reported as recoverable, but it never fails the load or commit.
 /// </summary>
 private void WriteInitializedMarker(){if(File.Exists(_initializedPath))return;try{using var stream=new FileStream(_initializedPath,FileMode.CreateNew,FileAccess.Write,FileShare.Read,4096,FileOptions.WriteThrough);stream.Write("Buffer.Library.Initialized.v1"u8);stream.Flush(true);LastMaintenanceFailure=null;}catch(Exception ex) when(ex is IOException or UnauthorizedAccessException){LastMaintenanceFailure="storage.marker_failed";_events.Emit("operation.failed","error","storage.marker_failed",new Dictionary<string,object>{["operation_kind"]="storage",["error_code"]=ex is UnauthorizedAccessException?"permission_denied":"IOException",["recoverable"]=true});}}
 /// <summary>
 /// The cache takes ownership of the replacement dictionary, so callers must stop using it. Both
 /// call sites reset their variable right away.
 /// </summary>
 private void ReplaceCache(Dictionary<Guid,byte[]> replacement){ClearCache();_serializedCache=replacement;}private void ClearCache(){Zero(_serializedCache);_serializedCache.Clear();}
 /// <summary>
 /// Wipes the buffers in place. The dictionary keeps its entries.
 /// </summary>
 private static void Zero(Dictionary<Guid,byte[]> values){foreach(byte[] value in values.Values)CryptographicOperations.ZeroMemory(value);}
 /// <summary>
 /// The volatile read makes a flag set by Dispose on another thread visible here.
 /// </summary>
 private void ThrowIfDisposed()=>ObjectDisposedException.ThrowIf(Volatile.Read(ref _disposeRequested)!=0,this);
 /// <summary>
 /// Interlocked.Exchange lets only the first Dispose proceed. Waiting on the gate lets a running
 /// operation finish before the cache is wiped.
 /// </summary>
 public void Dispose(){if(Interlocked.Exchange(ref _disposeRequested,1)!=0)return;_gate.Wait();try{ClearCache();}finally{_gate.Release();}}
 /// <summary>
 /// Works like Dispose but waits for the gate asynchronously.
 /// </summary>
 public async ValueTask DisposeAsync(){if(Interlocked.Exchange(ref _disposeRequested,1)!=0)return;await _gate.WaitAsync().ConfigureAwait(false);try{ClearCache();}finally{_gate.Release();}}}
