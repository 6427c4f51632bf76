using System.Globalization;
using System.Text.RegularExpressions;

namespace DordaTo.Core;

/// <summary>One rolling safety-backup copy of the vault.</summary>
/// <param name="Path">Full path to the .db file.</param>
/// <param name="Created">When the copy was taken (local time).</param>
/// <param name="Reason">Why the copy was taken.</param>
/// <param name="Size">File size in bytes.</param>
public sealed record SafetyBackup(string Path, DateTime Created, SafetyReason Reason, long Size)
{
    /// <summary>Short user-facing name for the reason.</summary>
    public string ReasonText => Reason switch
    {
        SafetyReason.Daily => "Daily",
        SafetyReason.Manual => "Made by you",
        SafetyReason.BeforeImport => "Before a CSV import",
        SafetyReason.BeforeRestore => "Before a restore",
        _ => "",
    };
}

/// <summary>
/// Rolling backup copies of the vault taken automatically — daily, and before the things that can
/// overwrite it (a CSV import, a restore) — so a mix-up is always recoverable. The copies are
/// ordinary .db files (the same format as a manual backup), kept in a folder inside the app's
/// application-data folder, kept to a rolling count, and managed from Settings.
/// </summary>
public static partial class SafetyBackups
{
    /// <summary>How many safety copies are kept by default.</summary>
    public const int DefaultKeep = 10;

    /// <summary>
    /// The stamp has no colons, so it is valid in a Windows file name, and its invariant form is
    /// what List parses back.
    /// </summary>
    private const string Stamp = "yyyy-MM-dd HH-mm-ss";

    /// <summary>Where the safety copies are kept.</summary>
    public static string Folder => System.IO.Path.Combine(VaultStore.DefaultFolder, "Safety backups");

    /// <summary>
    /// This pattern must stay in step with Stamp and Tag. Files that do not match are ignored by
    /// List, so Prune never deletes them.
    /// </summary>
    [GeneratedRegex(@"^vault (\d{4}-\d{2}-\d{2} \d{2}-\d{2}-\d{2}) (daily|manual|before-import|before-restore)\.db$", RegexOptions.IgnoreCase)]
    private static partial Regex NamePattern();

    private static string Tag(SafetyReason r) => r switch
    {
        SafetyReason.Daily => "daily",
        SafetyReason.Manual => "manual",
        SafetyReason.BeforeImport => "before-import",
        _ => "before-restore",
    };

    /// <summary>Safety copies in the folder (default copies folder), newest first.</summary>
    public static List<SafetyBackup> List(string? folder = null)
    {
        folder ??= Folder;
        var found = new List<SafetyBackup>();
        if (!Directory.Exists(folder)) return found;
        foreach (var f in new DirectoryInfo(folder).EnumerateFiles("vault *.db"))
        {
            var m = NamePattern().Match(f.Name);
            // A name that matches the pattern but holds an impossible date is skipped as well.
            if (!m.Success || !DateTime.TryParseExact(m.Groups[1].Value, Stamp, CultureInfo.InvariantCulture,
                                                      DateTimeStyles.AssumeLocal, out var when))
                continue;
            found.Add(new SafetyBackup(f.FullName, when, m.Groups[2].Value.ToLowerInvariant() switch
            {
                "daily" => SafetyReason.Daily,
                "manual" => SafetyReason.Manual,
                "before-import" => SafetyReason.BeforeImport,
                _ => SafetyReason.BeforeRestore,
            }, f.Length));
        }
        // Newest first. Prune and DailyDue both rely on this order.
        return found.OrderByDescending(b => b.Created).ToList();
    }

    /// <summary>Copies the vault to a new safety copy, then prunes to the keep count. File name =
    /// date-time + why, e.g. "vault 2025-06-14 09-30-00 daily.db". Returns the copy.</summary>
    public static SafetyBackup Create(VaultStore store, SafetyReason reason, int keep, string? folder = null, DateTime? now = null)
    {
        folder ??= Folder;
        var at = now ?? DateTime.Now;
        // Drops sub-second ticks so the stored time equals the time written in the file name,
        // which is all List can read back.
        at = new DateTime(at.Year, at.Month, at.Day, at.Hour, at.Minute, at.Second, DateTimeKind.Local);
        string target;
        // If the name is taken, the time moves forward one second at a time. The returned Created
        // may therefore be later than now.
        while (File.Exists(target = System.IO.Path.Combine(folder, $"vault {at.ToString(Stamp, CultureInfo.InvariantCulture)} {Tag(reason)}.db")))
            at = at.AddSeconds(1); // never collide — even a same-second collision for the same reason
        store.CopyTo(target);
        // At least one copy is always kept, so pruning can never remove the copy just made.
        Prune(Math.Max(1, keep), folder);
        return new SafetyBackup(target, at, reason, new FileInfo(target).Length);
    }

    /// <summary>True when the newest safety copy is a day or more old (so a daily one is due).</summary>
    public static bool DailyDue(string? folder = null, DateTime? now = null)
    {
        var newest = List(folder).FirstOrDefault();
        // Measured from the newest copy of any reason, so a manual or pre-import copy also
        // postpones the daily one.
        return newest == null || (now ?? DateTime.Now) - newest.Created >= TimeSpan.FromHours(24);
    }

    /// <summary>Deletes safety copies beyond the most recent <paramref name="keep"/>. Best-effort:
    /// a copy that can't be deleted is left behind.</summary>
    public static void Prune(int keep, string? folder = null)
    {
        // Prune is also called directly, so a negative keep is clamped to zero here, which deletes
        // every recognised copy.
        foreach (var old in List(folder).Skip(Math.Max(0, keep)))
        {
            try { Delete(old); }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
        }
    }

    /// <summary>Deletes a safety copy. Throws if the file can't be removed (surfaced to the user).</summary>
    public static void Delete(SafetyBackup b) => File.Delete(b.Path);
}
