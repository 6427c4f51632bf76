/*
 * Immutable record of a former password and when it was retired.
 */
namespace DordaTo.Core;

public sealed record PasswordHistoryEntry
{
    /// <summary>
    /// Defaults to an empty string rather than null.
    /// </summary>
    public string Password { get; init; } = "";

    public DateTimeOffset Retired { get; init; }
}
