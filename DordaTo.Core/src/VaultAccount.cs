namespace DordaTo.Core;

/// <summary>
/// One account in the vault, with its logins.
/// </summary>
public sealed class VaultAccount
{
    /// <summary>
    /// How long deleted accounts and logins are kept before they're gone for good.
    /// </summary>
    public const int TrashDays = 30;

    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    public string Name { get; set; } = "";
    public string? Website { get; set; }
    public string? Category { get; set; }
    public List<string> Tags { get; set; } = [];
    public bool Favorite { get; set; }
    public List<VaultLogin> Logins { get; set; } = [];
    public string? Notes { get; set; }

    public DateTimeOffset Created { get; set; } = DateTimeOffset.UtcNow;
    public DateTimeOffset Updated { get; set; } = DateTimeOffset.UtcNow;

    /// <summary>The account is in the trash rather than deleted, until it's <see cref="TrashDays"/> old.</summary>
    public DateTimeOffset? DeletedAt { get; set; }

    /// <summary>
    /// Clone copies the lists, so adding tags or logins to the copy leaves the original untouched.
    /// Id and Created are kept, so the copy stands for the same account.
    /// </summary>
    public VaultAccount Clone()
    {
        // Strings and dates are shared, which is harmless because they are immutable.
        var c = (VaultAccount)MemberwiseClone();
        c.Tags = [.. Tags];
        c.Logins = [.. Logins.Select(l => l.Clone())];
        return c;
    }
}

/// <summary>
/// One account's username and password, with its custom fields.
/// </summary>
public sealed class VaultLogin
{
    /// <summary>How many older passwords to remember, so "I forgot which one I set on Tuesday" can be looked up.</summary>
    public const int MaxHistory = 10;

    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    /// <summary>The heading this login is shown under — several logins on one account are otherwise indistinguishable.</summary>
    public string Label { get; set; } = "";
    public string? Username { get; set; }
    public string? Email { get; set; }
    public string? Password { get; set; }
    public string? Notes { get; set; }
    public List<CustomField> Fields { get; set; } = [];
    /// <summary>The last <see cref="MaxHistory"/> passwords this login had, newest first.</summary>
    public List<PasswordHistoryEntry> PasswordHistory { get; set; } = [];
    public DateTimeOffset? PasswordChanged { get; set; }

    /// <summary>Sets a new password, keeping what it replaces in <see cref="PasswordHistory"/>.</summary>
    public void ChangePassword(string? newPassword, DateTimeOffset? when = null)
    {
        // Setting the same password is a no-op, and neither history nor PasswordChanged moves.
        if (newPassword == Password) return;
        var now = when ?? DateTimeOffset.UtcNow;

        // Undoing a password revives it rather than filing it twice.
        if (!string.IsNullOrEmpty(newPassword)) PasswordHistory.RemoveAll(h => h.Password == newPassword);

        // An empty or null old password is never filed in history.
        if (!string.IsNullOrEmpty(Password))
        {
            // The retiring password is moved to the front rather than listed twice.
            PasswordHistory.RemoveAll(h => h.Password == Password);
            PasswordHistory.Insert(0, new PasswordHistoryEntry { Password = Password, Retired = now });
            // The history is trimmed after the insert, so it holds at most MaxHistory entries and
            // the oldest one drops.
            if (PasswordHistory.Count > MaxHistory) PasswordHistory.RemoveRange(MaxHistory, PasswordHistory.Count - MaxHistory);
        }
        Password = newPassword;
        // Clearing the password also clears PasswordChanged.
        PasswordChanged = string.IsNullOrEmpty(newPassword) ? null : now;
    }

    public VaultLogin Clone()
    {
        // Clone copies the field and history lists so changing the copy's passwords cannot rewrite
        // the original's history.
        var c = (VaultLogin)MemberwiseClone();
        c.Fields = [.. Fields.Select(f => f.Clone())];
        // "with { }" makes a shallow copy of each history record.
        c.PasswordHistory = [.. PasswordHistory.Select(h => h with { })];
        return c;
    }
}
