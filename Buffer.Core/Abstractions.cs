namespace Buffer.Core;

/// <summary>
/// Protects and unprotects persisted payload bytes.
/// </summary>
public interface IDataProtector
{
    byte[] Protect(byte[] plaintext);
    byte[] Unprotect(byte[] ciphertext);
}

/// <summary>
/// Diagnostic sink. Callers pass only safe identifiers and reason codes; the
/// sink is responsible for enforcing an explicit, closed field allowlist so a
/// caller cannot log content, paths, credentials, or raw exception text.
/// </summary>
public interface IEventSink
{
    void Emit(
        string eventName,
        string outcome = "success",
        string? reasonCode = null,
        IReadOnlyDictionary<string, object?>? fields = null);
}

/// <summary>
/// Durable library boundary: loads and commits the saved history items.
/// </summary>
public interface IHistoryRepository
{
    Task<IReadOnlyList<HistoryItem>> LoadAsync(CancellationToken cancellationToken = default);

    Task CommitAsync(IReadOnlyList<HistoryItem> savedItems, CancellationToken cancellationToken = default);
}

/// <summary>User-selectable theme mode; System follows the current OS theme.</summary>
public enum ThemeMode
{
    /// <summary>
    /// Support reports write the theme name via ToString, so renaming a member changes report
    /// output.
    /// </summary>
    System,
    Light,
    Dark
}

/// <summary>Panel layout mode.</summary>
public enum LayoutMode
{
    /// <summary>
    /// The layout name reaches support reports via ToString as well.
    /// </summary>
    Compact,
    Preview
}
