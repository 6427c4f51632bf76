using System.Numerics;
namespace DordaTo.Core;

/// <summary>How a stored password measures up.</summary>
public sealed record StrengthResult(int Score, string Label, double Bits);

/// <summary>One login's password assessed.</summary>
public sealed record LoginHealth(
    VaultAccount Account,
    VaultLogin Login,
    HealthIssue Issues,
    int ReuseCount,
    StrengthResult Strength,
    int? AgeDays);

/// <summary>A whole vault assessed.</summary>
public sealed record HealthReport(
    IReadOnlyList<LoginHealth> Items,
    int Checked,
    int Weak,
    int Reused,
    int Old)
{
    /// <summary>How many logins have no problem, as a percentage.</summary>
    public int Score => Checked == 0
        ? 100
        : (int)Math.Round(100.0 * Items.Count(i => i.Issues == HealthIssue.None) / Checked);

    public IEnumerable<LoginHealth> WithIssues =>
        Items.Where(i => i.Issues != HealthIssue.None);
}

/// <summary>
/// Works out which stored passwords are weak, reused, or old.
/// Deleted accounts and logins without a password are skipped.
/// </summary>
public static class PasswordHealth
{
    /// <summary>Passwords older than this are reported as old.</summary>
    public const int OldAfterDays = 365;

    public static HealthReport Analyze(
        IEnumerable<VaultAccount> accounts, DateTimeOffset? now = null)
    {
        var at = now ?? DateTimeOffset.UtcNow;

        // Skipped logins never reach the reuse counts, so a deleted account cannot mark a live
        // login as reused.
        var entries = accounts.Where(a => a.DeletedAt == null)
            .SelectMany(a => a.Logins.Where(l => !string.IsNullOrEmpty(l.Password))
                .Select(l => (Account: a, Login: l)))
            .ToList();

        // The comparison is ordinal and case-sensitive, so "Abc" and "abc" are not counted as
        // reuse.
        var counts = entries.GroupBy(e => e.Login.Password, StringComparer.Ordinal)
            .ToDictionary(g => g.Key, g => g.Count(), StringComparer.Ordinal);

        var items = entries
            .Select(e =>
            {
                var strength = PasswordStrength.Estimate(e.Login.Password);
                // This count includes the login itself, which is why only a count above 1 means
                // shared.
                var reuse = counts[e.Login.Password];
                // A null change date gives a null age, which never counts as old. A future date
                // gives a negative age.
                int? age = e.Login.PasswordChanged is { } changed
                    ? (int)(at - changed).TotalDays : null;

                var issues = HealthIssue.None;
                if (strength.Score <= 1)
                {
                    issues |= HealthIssue.Weak;
                }

                if (reuse > 1)
                {
                    issues |= HealthIssue.Reused;
                }

                // Exactly 365 days already counts as old.
                if (age is >= OldAfterDays)
                {
                    issues |= HealthIssue.Old;
                }

                return new LoginHealth(e.Account, e.Login, issues, reuse, strength, age);
            })
            // Worst first, then alphabetical, so the report reads as a worklist.
            .OrderByDescending(i => BitCount(i.Issues))
            .ThenBy(i => i.Account.Name, StringComparer.CurrentCultureIgnoreCase)
            .ToList();

        return new HealthReport(
            Items: items,
            // Counted from the rows already decided on, rather than building the
            // same sets a second time off the raw accounts.
            Checked: items.Count,
            Weak: items.Count(i => i.Issues.HasFlag(HealthIssue.Weak)),
            Reused: items.Count(i => i.Issues.HasFlag(HealthIssue.Reused)),
            Old: items.Count(i => i.Issues.HasFlag(HealthIssue.Old)));
    }

    private static int BitCount(HealthIssue i) => BitOperations.PopCount((uint)i);
}
