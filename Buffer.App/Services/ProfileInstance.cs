/*
 * Enforces one owner per profile directory through a session-local named mutex whose name comes
 * from a hash of the normalized profile path. A later instance signals a named auto-reset event so
 * the owner's Listen callback runs, and the owner can also wait on an exit event named after its
 * process id. Only the owner may listen, and Dispose releases the mutex.
 */
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace Buffer.App.Services;

internal sealed class ProfileInstance : IDisposable
{
    private readonly Mutex _mutex;
    private readonly EventWaitHandle _activation;
    private RegisteredWaitHandle? _registration;
    private EventWaitHandle? _exit;
    private RegisteredWaitHandle? _exitRegistration;

    public bool IsOwner { get; }

    public ProfileInstance(string profileRoot)
    {
        // Trimming trailing separators and uppercasing before hashing makes differing case or a
        // trailing slash map to the same names.
        var identity = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(
            Path.GetFullPath(profileRoot).TrimEnd(Path.DirectorySeparatorChar).ToUpperInvariant())));
        _mutex = new Mutex(false, @"Local\Buffer.Profile." + identity);
        try { IsOwner = _mutex.WaitOne(0); }
        catch (AbandonedMutexException) { IsOwner = true; }
        _activation = new EventWaitHandle(false, EventResetMode.AutoReset, @"Local\Buffer.Activate." + identity);
        if (!IsOwner) _activation.Set();
    }

    public void Listen(Action activate)
    {
        if (!IsOwner) throw new InvalidOperationException("profile.not_owner");
        // Passing false keeps the wait registered, so each signal from a later instance runs
        // activate again.
        _registration = ThreadPool.RegisterWaitForSingleObject(_activation, (_, _) => activate(), null, Timeout.Infinite, false);
    }

    public void ListenForExit(Action exit)
    {
        if (!IsOwner) throw new InvalidOperationException("profile.not_owner");
        _exit = new EventWaitHandle(false, EventResetMode.AutoReset, @"Local\Buffer.Exit." + Environment.ProcessId);
        // Passing true runs the exit callback at most once.
        _exitRegistration = ThreadPool.RegisterWaitForSingleObject(_exit, (_, _) => exit(), null, Timeout.Infinite, true);
    }

    public void Dispose()
    {
        _exitRegistration?.Unregister(null);
        _exit?.Dispose();
        _registration?.Unregister(null);
        _activation.Dispose();
        // ReleaseMutex must be called on the thread that acquired the mutex in the constructor.
        if (IsOwner) _mutex.ReleaseMutex();
        _mutex.Dispose();
    }
}
