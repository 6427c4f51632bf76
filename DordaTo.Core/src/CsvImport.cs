namespace DordaTo.Core;

/// <summary>
/// Imports password lists from other password managers and browsers. Almost all of them,
/// including Bitwarden, LastPass, 1Password, Proton Pass, KeePass, Chrome and Firefox,
/// can export generic CSV, each spelling the column headings differently, so the columns
/// are recognised by name and the user can correct anything that isn't.
/// Nothing is written until they've reviewed the result.
/// </summary>
public sealed class CsvImporter
{
    /// <summary>Column headings that identify each exporter, compared in lower-case.</summary>
    private static readonly (string Format, string[] Signature)[] Formats =
    [
        ("Bitwarden", ["login_uri", "login_username", "login_password"]),
        ("Proton Pass", ["vault", "createtime", "modifytime", "email", "username"]),
        ("LastPass", ["url", "username", "password", "extra", "name", "grouping"]),
        ("1Password", ["title", "url", "username", "password", "otpauth"]),
        ("KeePassXC", ["group", "title", "username", "password", "url", "notes"]),
        ("Firefox", ["url", "username", "password", "httprealm", "formactionorigin"]),
        ("Chrome or Edge", ["name", "url", "username", "password"])
    ];

    /// <summary>Header text → meaning, compared in lower-case.</summary>
    private static readonly Dictionary<string, ImportField> Aliases = new()
    {
        ["name"] = ImportField.AccountName, ["title"] = ImportField.AccountName, ["account"] = ImportField.AccountName,
        ["account name"] = ImportField.AccountName, ["site"] = ImportField.AccountName, ["service"] = ImportField.AccountName,

        ["url"] = ImportField.Website, ["website"] = ImportField.Website, ["login_uri"] = ImportField.Website,
        ["uri"] = ImportField.Website, ["web site"] = ImportField.Website, ["login url"] = ImportField.Website,
        ["address"] = ImportField.Website, ["origin"] = ImportField.Website,

        ["username"] = ImportField.Username, ["login_username"] = ImportField.Username, ["user"] = ImportField.Username,
        ["user name"] = ImportField.Username, ["login"] = ImportField.Username, ["login name"] = ImportField.Username,

        ["email"] = ImportField.Email, ["e-mail"] = ImportField.Email, ["email address"] = ImportField.Email,

        ["password"] = ImportField.Password, ["login_password"] = ImportField.Password, ["pass"] = ImportField.Password,
        ["pwd"] = ImportField.Password,

        ["notes"] = ImportField.Notes, ["note"] = ImportField.Notes, ["extra"] = ImportField.Notes,
        ["comments"] = ImportField.Notes, ["comment"] = ImportField.Notes,

        ["folder"] = ImportField.Category, ["grouping"] = ImportField.Category, ["group"] = ImportField.Category,
        ["category"] = ImportField.Category, ["vault"] = ImportField.Category,

        ["favorite"] = ImportField.Favorite, ["favourite"] = ImportField.Favorite, ["fav"] = ImportField.Favorite,
        ["tags"] = ImportField.Tags, ["tag"] = ImportField.Tags,

        ["login_totp"] = ImportField.HiddenCustomField, ["totp"] = ImportField.HiddenCustomField,
        ["otpauth"] = ImportField.HiddenCustomField, ["otp"] = ImportField.HiddenCustomField
    };

    /// <summary>Bookkeeping columns exporters tack on, which carry no information anyone wants.</summary>
    private static readonly HashSet<string> Noise = new()
    {
        "type", "reprompt", "httprealm", "formactionorigin", "guid", "timecreated", "timelastused",
        "timepasswordchanged", "icon", "last modified", "created", "createtime", "modifytime", "archived", "fields"
    };

    public static CsvImporter FromText(string text)
    {
        var all = CsvReader.Parse(text);
        if (all.Count == 0) throw new FormatException("The file is empty.");
        var importer = new CsvImporter();

        var headers = all[0].Select(h => h.Trim()).ToArray();
        var lower = headers.Select(h => h.ToLowerInvariant()).ToArray();
        // The first format whose headings are all present wins, so the most specific signature is
        // listed first. A file that holds no whole signature falls back to "CSV".
        importer.FormatName = Formats.FirstOrDefault(f => f.Signature.All(lower.Contains)).Format ?? "CSV";

        for (var i = 0; i < headers.Length; i++)
        {
            var field = Aliases.TryGetValue(lower[i], out var known) ? known
                : Noise.Contains(lower[i]) ? ImportField.Ignore
                : ImportField.CustomField;
            // A blank heading is ignored even if it would have matched, so the user never sees an
            // unnamed column mapped to a field.
            if (string.IsNullOrWhiteSpace(headers[i])) field = ImportField.Ignore;
            importer.Columns.Add(new() { Index = i, Header = headers[i], Field = field });
        }

        // a mis-guess mustn't silently take over a field from a column they *did* recognise
        foreach (var dup in importer.Columns.Where(c => c.Field is not (ImportField.Ignore or ImportField.CustomField
            or ImportField.HiddenCustomField)).GroupBy(c => c.Field).SelectMany(g => g.Skip(1)))
            dup.Field = ImportField.Ignore;

        // This is -1 when the file has no "fields" column, which turns the Bitwarden parsing off
        // in Plan.
        importer.BitwardenFieldsColumn = Array.IndexOf(lower, "fields");
        // The header row is not kept, so row i of Rows is data row i.
        importer.Rows.AddRange(all.Skip(1));

        // The file is refused unless some column can supply a username, email or password, since
        // Plan would otherwise skip every row.
        if (!importer.Columns.Any(c => c.Field is ImportField.Username or ImportField.Email or ImportField.Password))
            throw new FormatException("No username, email or password column was found. " +
                "Check that the first row of the file contains column names.");
        return importer;
    }

    public string FormatName { get; private set; } = "CSV";
    public List<ImportColumn> Columns { get; } = [];
    public List<string[]> Rows { get; } = [];

    /// <summary>Index of Bitwarden's "fields" column; it is read only while that column is left ignored.</summary>
    private int BitwardenFieldsColumn { get; set; } = -1;

    /// <summary>Whether rows join existing accounts with the same name and site.</summary>
    public bool MergeIntoExisting { get; set; } = true;

    /// <summary>
    /// Works out what adding these rows to <paramref name="existing"/> will do, without
    /// touching either, so the user can confirm before anything is written.
    /// </summary>
    public ImportPlan Plan(IEnumerable<VaultAccount> existing)
    {
        var byKey = new Dictionary<string, VaultAccount>(StringComparer.OrdinalIgnoreCase);
        // Trashed accounts are never merged into, so an import recreates them as new accounts.
        var live = existing.Where(a => a.DeletedAt == null).ToList();
        // When two live accounts share a key, the first one in the sequence is merged into.
        if (MergeIntoExisting) foreach (var a in live) byKey.TryAdd(Key(a.Name, a.Website), a);

        var news = new List<VaultAccount>();
        var addedLogins = new HashSet<VaultLogin>();
        var editedCopies = new Dictionary<string, VaultAccount>();
        var added = 0; var dups = 0; var skipped = 0;

        foreach (var row in Rows)
        {
            // Values from every column mapped to the field are trimmed and joined with a space,
            // and empty ones are dropped. The user can map several columns to one field after
            // FromText.
            string V(ImportField f) => string.Join(" ", Columns.Where(c => c.Field == f && c.Index < row.Length)
                .Select(c => row[c.Index].Trim()).Where(s => s.Length > 0));

            // The password is taken untrimmed from the first non-empty column, because leading or
            // trailing spaces may be part of it.
            var password = Columns.Where(c => c.Field == ImportField.Password && c.Index < row.Length)
                .Select(c => row[c.Index]).FirstOrDefault(s => s.Length > 0);
            var username = V(ImportField.Username);
            var email = V(ImportField.Email);
            var website = V(ImportField.Website);
            var name = V(ImportField.AccountName);

            // an address in the username column is the email when the file has no email column
            if (username.Contains('@') && email.Length == 0 && !Columns.Any(c => c.Field == ImportField.Email))
            {
                email = username; username = "";
            }

            // A row with no password, username or email is counted as skipped and adds nothing.
            if (string.IsNullOrEmpty(password) && username.Length == 0 && email.Length == 0) { skipped++; continue; }

            // every account gets a name, so it can be found; fall back to the address
            if (name.Length == 0) name = HostOf(website) ?? "Imported login";

            var login = new VaultLogin
            {
                Username = NullIf(username),
                Email = NullIf(email),
                Password = string.IsNullOrEmpty(password) ? null : password,
                Notes = NullIf(V(ImportField.Notes)),
                PasswordChanged = null
            };
            foreach (var c in Columns.Where(c => c.Field is ImportField.CustomField or ImportField.HiddenCustomField)
                .Where(c => c.Index < row.Length))
                if (row[c.Index].Trim() is { Length: > 0 } v)
                    login.Fields.Add(new() { Name = c.Header, Value = v, Hidden = c.Field == ImportField.HiddenCustomField });

            // The column is parsed only while it stays ignored. If the user maps it as a field,
            // the same text would otherwise be added twice.
            if (BitwardenFieldsColumn >= 0 && BitwardenFieldsColumn < row.Length && Columns[BitwardenFieldsColumn].Field == ImportField.Ignore)
                login.Fields.AddRange(ParseBitwardenFields(row[BitwardenFieldsColumn]));

            // Labels are "Login" for now and get numbered after all rows are read.
            login.Label = login.Username ?? login.Email ?? "Login";

            var key = Key(name, website);
            if (!byKey.TryGetValue(key, out var account))
            {
                account = new() { Name = name, Website = NullIf(website) };
                byKey[key] = account; news.Add(account);
            }
            else if (!news.Contains(account) && !editedCopies.ContainsKey(account.Id))
            {
                account = account.Clone(); byKey[key] = account; editedCopies[account.Id] = account;
            }

            // A login counts as a duplicate when username and email match ignoring case and the
            // password matches exactly. This also catches repeats within the file.
            if (account.Logins.Any(l => SameLogin(l, login))) { dups++; continue; }

            // An existing category is never overwritten, so for a new account the first row's
            // category sticks.
            if (account.Category == null && NullIf(V(ImportField.Category)) is { } category) account.Category = category;
            if (V(ImportField.Favorite).ToLowerInvariant() is "1" or "true" or "yes" or "y") account.Favorite = true;
            foreach (var t in V(ImportField.Tags).Split([',', ';'], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
                if (!account.Tags.Contains(t, StringComparer.CurrentCultureIgnoreCase)) account.Tags.Add(t);
            account.Website ??= NullIf(website);

            account.Logins.Add(login); addedLogins.Add(login); added++;
        }

        // number the imported logins that have no name of their own when an account has several
        foreach (var account in news.Concat(editedCopies.Values))
            for (var i = 0; i < account.Logins.Count; i++)
                if (addedLogins.Contains(account.Logins[i]) && account.Logins[i].Label == "Login")
                    account.Logins[i].Label = account.Logins.Count == 1 ? "Login" : $"Login {i + 1}";

        // The added, duplicate and skipped counts cover every data row exactly once.
        return new(news, editedCopies.Values.ToList(), added, dups, skipped);
    }

    private static bool SameLogin(VaultLogin a, VaultLogin b) =>
        string.Equals(a.Username ?? "", b.Username ?? "", StringComparison.OrdinalIgnoreCase)
        && string.Equals(a.Email ?? "", b.Email ?? "", StringComparison.OrdinalIgnoreCase)
        && ((a.Password ?? "") == (b.Password ?? ""));

    private static string Key(string name, string? website) => name.Trim().ToLowerInvariant() + "\n" + HostOf(website);
    private static string? NullIf(string? s) => string.IsNullOrWhiteSpace(s) ? null : s.Trim();

    // Bitwarden's `name: value` lines, with a bare value named Field.
    private static IEnumerable<CustomField> ParseBitwardenFields(string s)
    {
        const string sep = ": ";
        // Lines are split at the first ": " only, so a value may itself contain ": ".
        foreach (var line in s.Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            var i = line.IndexOf(sep, StringComparison.Ordinal);
            // A line that starts with ": " has i == 0 and is kept whole under the name "Field".
            if (i > 0) yield return new() { Name = line[..i], Value = line[(i + sep.Length)..] };
            else if (line.Length > 0) yield return new() { Name = "Field", Value = line };
        }
    }

    /// <summary>The host of a web address without a leading "www.", or null if there is none.</summary>
    public static string? HostOf(string? website)
    {
        if (string.IsNullOrWhiteSpace(website)) return null;
        var s = website.Trim();
        if (!s.Contains("://")) s = "https://" + s;
        if (!Uri.TryCreate(s, UriKind.Absolute, out var u) || string.IsNullOrEmpty(u.Host)) return null;
        return u.Host.StartsWith("www.", StringComparison.OrdinalIgnoreCase) ? u.Host[4..] : u.Host;
    }
}

/// <summary>What an import would do, computed up front so the user can see it and back out.</summary>
public sealed record ImportPlan(List<VaultAccount> NewAccounts, List<VaultAccount> UpdatedAccounts,
    int LoginsAdded, int Duplicates, int SkippedRows);
