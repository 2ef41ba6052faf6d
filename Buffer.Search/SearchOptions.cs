/*
 * Per-query switches for layout swapping, fuzzy matching and suggestions.
 */
namespace Buffer.Search;

public sealed record SearchOptions(
    bool CorrectLayout = true,
    bool Fuzzy = true,
    bool Suggestions = true,
    int MaximumEditDistance = 1);
