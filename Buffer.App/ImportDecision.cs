/*
 * Immutable value pairing two choices, Replace and SaveAll, compared by value.
 */
namespace Buffer.App;

public sealed record ImportDecision(bool Replace, bool SaveAll);
