/*
 * Lets a test hold one of five named points, let the code run until an operation reaches that
 * point and waits there, then let it go; it also exposes flags that tests can set. A test calls
 * Hold, and the operation's ReachAsync then signals Entered and waits for Released. The test
 * awaits WaitUntilEnteredAsync and calls Release, or Dispose, which frees every held point.
 */
namespace Buffer.Core.Diagnostics;

/// <summary>
/// Named barriers that let tests park operations at fixed points and release them.
/// </summary>
public sealed class TestHooks : IDisposable
{
    public bool FailWrites { get; set; }
    public bool CaptureBusy { get; set; }
    public bool UnknownSource { get; set; }
    public bool DenyInput { get; set; }
    public string? AllowedSourceExecutable { get; set; }
    private readonly object _sync = new();
    private readonly Dictionary<string, Gate> _gates = new(StringComparer.Ordinal);

    /// <summary>
    /// RunContinuationsAsynchronously keeps a waiter's continuation from running inline on the
    /// thread that sets the result.
    /// </summary>
    private sealed record Gate(TaskCompletionSource Entered, TaskCompletionSource Released);
    private static readonly HashSet<string> Names = new()
    {
        "capture.before_read", "search.before_publish", "preview.before_publish",
        "import.before_commit", "export.before_replace"
    };

    public IReadOnlyDictionary<string, bool> BarrierStatus
    {
        get
        {
            lock (_sync)
                return _gates.ToDictionary(x => x.Key, x => x.Value.Entered.Task.IsCompleted, StringComparer.Ordinal);
        }
    }

    public void Hold(string name)
    {
        if (!Names.Contains(name)) throw new ArgumentException("diagnostics.unknown_barrier", nameof(name));
        lock (_sync)
        {
            // Only one gate can exist per name until it is released.
            if (_gates.ContainsKey(name)) throw new InvalidOperationException("diagnostics.barrier_already_held");
            _gates.Add(name, new Gate(new(TaskCreationOptions.RunContinuationsAsynchronously),
                new(TaskCreationOptions.RunContinuationsAsynchronously)));
        }
    }

    public Task WaitUntilEnteredAsync(string name, CancellationToken cancellationToken = default)
    {
        // The indexer throws KeyNotFoundException unless Hold was called for this name first.
        lock (_sync) return _gates[name].Entered.Task.WaitAsync(cancellationToken);
    }

    /// <summary>Parks an operation at a named point until a test releases it. No-op when unheld.</summary>
    public Task ReachAsync(string name, CancellationToken cancellationToken = default)
    {
        Gate? gate;
        lock (_sync) _gates.TryGetValue(name, out gate);
        if (gate is null) return Task.CompletedTask;
        gate.Entered.TrySetResult();
        return gate.Released.Task.WaitAsync(cancellationToken);
    }

    public void Release(string name)
    {
        Gate? gate;
        // Once removed, later ReachAsync calls pass straight through; the signal is sent outside
        // the lock.
        lock (_sync) _gates.Remove(name, out gate);
        gate?.Released.TrySetResult();
    }

    public void Dispose()
    {
        Gate[] gates;
        lock (_sync) { gates = _gates.Values.ToArray(); _gates.Clear(); }
        foreach (var gate in gates) gate.Released.TrySetResult();
    }
}
