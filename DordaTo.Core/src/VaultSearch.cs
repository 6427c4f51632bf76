using System.Globalization;
using System.Text;

namespace DordaTo.Core;

/// <summary>
/// Search terms match an item's name, category, website, notes, tags, and its logins (label,
/// username, email, notes) with their custom field names and non-hidden field values. Matching is
/// case- and accent-insensitive, and every term must match somewhere in the same item (AND).
/// </summary>
public static class VaultSearch
{
    /// <summary>True when <paramref name="query"/> is blank or every term appears in the item.</summary>
    public static bool Matches(VaultAccount account, string query)
    {
        var terms = Terms(query);
        if (terms.Length == 0) return true;
        var hay = Haystack(account);
        // The haystack is already normalized, so an ordinal comparison gives case- and
        // accent-insensitive matching.
        return terms.All(t => hay.Contains(t, StringComparison.Ordinal));
    }

    /// <summary>Filters an item list down to those matching every term; blank returns all.</summary>
    public static IEnumerable<VaultAccount> Filter(IEnumerable<VaultAccount> accounts, string query)
    {
        var terms = Terms(query);
        if (terms.Length == 0) return accounts;
        return accounts.Where(a =>
        {
            // The haystack is rebuilt for each item on every filter call, and it is not cached.
            var hay = Haystack(a);
            return terms.All(t => hay.Contains(t, StringComparison.Ordinal));
        });
    }

    /// <summary>Splits and normalizes the query into terms; blank or whitespace-only yields none.</summary>
    public static string[] Terms(string query) =>
        string.IsNullOrWhiteSpace(query)
            ? Array.Empty<string>()
            : Normalize(query).Split(' ', StringSplitOptions.RemoveEmptyEntries);

    /// <summary>The item's searchable text: item fields, every login (label/username/email/notes),
    /// and every login's field names plus the values of fields that aren't hidden.</summary>
    private static string Haystack(VaultAccount a)
    {
        var sb = new StringBuilder();
        // The newline separator stops a term from matching across the end of one field and the
        // start of the next.
        void Add(string? s) { if (!string.IsNullOrEmpty(s)) sb.Append(s).Append('\n'); }

        Add(a.Name);
        Add(a.Website);
        Add(a.Category);
        Add(a.Notes);
        foreach (var tag in a.Tags) Add(tag);
        foreach (var login in a.Logins)
        {
            Add(login.Label);
            Add(login.Username);
            Add(login.Email);
            Add(login.Notes);
            foreach (var f in login.Fields)
            {
                Add(f.Name);
                // Hidden field values are left out so they cannot be found by search, but their
                // names can.
                if (!f.Hidden) Add(f.Value);
            }
        }
        return Normalize(sb.ToString());
    }

    /// <summary>Decomposes to Unicode form D, strips non-spacing (combining) marks, and lowercases
    /// (invariant).</summary>
    public static string Normalize(string s)
    {
        // Form D splits accented letters into a base letter plus combining marks. For example, "é"
        // becomes "e" followed by U+0301, and the mark is then dropped.
        var formD = s.Normalize(NormalizationForm.FormD);
        var sb = new StringBuilder(formD.Length);
        foreach (var c in formD)
            if (CharUnicodeInfo.GetUnicodeCategory(c) != UnicodeCategory.NonSpacingMark)
                sb.Append(char.ToLowerInvariant(c));
        return sb.ToString();
    }
}
