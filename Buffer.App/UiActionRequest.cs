/*
 * Immutable records pair a UI action request with its result, and every optional field defaults to
 * false or null.
 */
namespace Buffer.App;

public sealed record UiActionRequest(
    string Action,
    string CardId,
    bool PlainText = false,
    string? Format = null,
    string? Scope = null,
    string? Value = null,
    bool Confirmed = false,
    bool SaveAll = false);

/// <summary>
/// HidePanel and ReasonCode stay false and null unless the creator sets them.
/// </summary>
public sealed record UiActionResult(
    bool Success,
    string Message,
    bool HidePanel = false,
    string? ReasonCode = null);
