/*
 * Exercises the vault's full lifecycle. It covers creating a vault in password or Windows key
 * mode, unlocking it by password, recovery key or the current user, and changing or removing the
 * password. It also covers saving, editing and deleting accounts, and reading another vault file.
 * Each test creates a vault in its own TestFolder with fast key-derivation settings. Most tests
 * then reopen the file with VaultStore.Open, which returns a locked store, to show what was
 * actually written to disk.
 */
using DordaTo.Core;

namespace DordaTo.Core.Tests;

public class VaultStoreTests : IDisposable
{
    private readonly TestFolder _dir = new();
    public void Dispose() => _dir.Dispose();

    /// <summary>
    /// A single login lets the tests check password changes and password history.
    /// </summary>
    private static VaultAccount Account(string name, string password = "pw-1") =>
        new() { Name = name, Logins = [new VaultLogin { Label = "Login", Username = "me", Password = password }] };

    [Fact]
    public void Job1_CreateWithPassword_GivesARecoveryKeyThatOpensTheVault()
    {
        var store = _dir.CreateVault("correct horse", out var rk);
        Assert.True(store.IsUnlocked);
        Assert.True(store.HasMasterPassword);
        Assert.True(store.HasRecoveryKey);
        Assert.NotNull(RecoveryKey.TryParse(rk));

        var reopened = VaultStore.Open(_dir.VaultPath);
        Assert.False(reopened.IsUnlocked);
        // The recovery key is accepted in lower case with spaces in place of dashes, so parsing
        // ignores both.
        Assert.True(reopened.TryUnlockWithRecoveryKey(rk.ToLowerInvariant().Replace("-", " ")));
        // Creating a vault over an existing file throws instead of overwriting it.
        Assert.Throws<IOException>(() => _dir.CreateVault("again", out _));
    }

    [Fact]
    public void Job2_VaultWithoutPassword_OpensByItselfForTheSameUserOnly()
    {
        // An empty password gives Windows key mode, and no recovery key is returned.
        var store = _dir.CreateVault("", out var rk);
        Assert.Null(rk);
        Assert.Equal(KeyMode.Windows, store.Mode);
        Assert.False(store.HasRecoveryKey);
        store.SaveAccount(Account("Mail"));

        var reopened = VaultStore.Open(_dir.VaultPath);
        Assert.False(reopened.HasMasterPassword);
        Assert.True(reopened.TryUnlockWithWindows());
        Assert.Equal("Mail", Assert.Single(reopened.LoadAccounts()).Name);

        // Switching user moves the per-user data folder that Windows key mode depends on, so the
        // vault no longer opens by itself.
        _dir.SwitchWindowsUser("someone-else");
        Assert.False(VaultStore.Open(_dir.VaultPath).TryUnlockWithWindows());
    }

    [Fact]
    public void Job3_UnlockWithPassword_WrongPasswordIsRefused()
    {
        _dir.CreateVault("correct horse", out _).SaveAccount(Account("Bank"));
        var store = VaultStore.Open(_dir.VaultPath);
        // A password vault cannot be opened through Windows mode.
        Assert.False(store.TryUnlockWithWindows());
        // The password check is case-sensitive.
        Assert.False(store.TryUnlock("Correct horse"));
        Assert.False(store.IsUnlocked);
        // Reading accounts from a locked store throws.
        Assert.Throws<InvalidOperationException>(() => store.LoadAccounts());
        Assert.True(store.TryUnlock("correct horse"));
        Assert.Equal("Bank", Assert.Single(store.LoadAccounts()).Name);
        store.Lock();
        Assert.False(store.IsUnlocked);
    }

    [Fact]
    public void Job4_ForgotPassword_RecoveryKeyThenNewPasswordAndNewKey()
    {
        _dir.CreateVault("forgotten", out var oldKey);
        var store = VaultStore.Open(_dir.VaultPath);
        Assert.False(store.TryUnlockWithRecoveryKey("not a key"));
        Assert.True(store.TryUnlockWithRecoveryKey(oldKey));

        // Setting a new password returns a new recovery key; after a reopen, the old password and
        // the old key both stop working.
        var newKey = store.SetMasterPassword("remembered", TestFolder.FastKdf);
        Assert.NotEqual(oldKey, newKey);

        var again = VaultStore.Open(_dir.VaultPath);
        Assert.False(again.TryUnlock("forgotten"));
        Assert.False(again.TryUnlockWithRecoveryKey(oldKey));
        Assert.True(again.TryUnlockWithRecoveryKey(newKey));
        Assert.True(again.TryUnlock("remembered"));
    }

    [Fact]
    public void Job5_DamagedVaultFile_IsRefusedAndSafetyCopiesAreListed()
    {
        var store = _dir.CreateVault("pw", out _);
        SafetyBackups.Create(store, SafetyReason.Daily, 10);
        // The file is overwritten with text, so the failure can come from either the vault format
        // check or SQLite, and the test accepts either.
        File.WriteAllText(_dir.VaultPath, "this is not a database, just some text that fills the first page of it");
        var ex = Record.Exception(() => VaultStore.Open(_dir.VaultPath));
        Assert.True(ex is VaultFormatException or Microsoft.Data.Sqlite.SqliteException, ex?.ToString());
        // The backup made before the damage is still listed.
        Assert.Single(SafetyBackups.List());

        // Opening a missing path throws rather than creating a vault.
        Assert.Throws<FileNotFoundException>(() => VaultStore.Open(Path.Combine(_dir.Path, "none.db")));
    }

    [Fact]
    public void Job16_SetChangeAndRemovePassword_AndNewRecoveryKey()
    {
        var store = _dir.CreateVault("", out _);
        // A Windows-mode vault has no recovery key to regenerate, and an empty new password is
        // rejected.
        Assert.Throws<InvalidOperationException>(() => store.RegenerateRecoveryKey());
        Assert.Throws<ArgumentException>(() => store.SetMasterPassword(""));

        var first = store.SetMasterPassword("one", TestFolder.FastKdf);
        Assert.True(store.HasMasterPassword);
        // Once a password is set, a freshly opened store no longer unlocks through Windows mode.
        Assert.False(VaultStore.Open(_dir.VaultPath).TryUnlockWithWindows());

        // Regenerating the key invalidates the one returned by SetMasterPassword.
        var second = store.RegenerateRecoveryKey();
        var reopened = VaultStore.Open(_dir.VaultPath);
        Assert.False(reopened.TryUnlockWithRecoveryKey(first));
        Assert.True(reopened.TryUnlockWithRecoveryKey(second));
        Assert.True(store.VerifyPassword("one"));
        Assert.False(store.VerifyPassword("two"));

        // Removing the password returns the vault to Windows mode and drops its recovery key, so
        // the old password and key both fail.
        store.RemoveMasterPassword();
        var windows = VaultStore.Open(_dir.VaultPath);
        Assert.False(windows.HasRecoveryKey);
        Assert.False(windows.TryUnlock("one"));
        Assert.False(windows.TryUnlockWithRecoveryKey(second));
        Assert.True(windows.TryUnlockWithWindows());
    }

    [Fact]
    public void Job8And9_SaveEditAndDeleteAccounts()
    {
        var store = _dir.CreateVault("pw", out _);
        var account = Account("Shop");
        store.SaveAccount(account);
        // Changing the password keeps "pw-1" in the login's history, and saving the same account
        // again replaces it rather than adding a second one.
        account.Logins[0].ChangePassword("pw-2");
        store.SaveAccount(account);

        var reopened = VaultStore.Open(_dir.VaultPath);
        Assert.True(reopened.TryUnlock("pw"));
        var loaded = Assert.Single(reopened.LoadAccounts());
        Assert.Equal("pw-2", loaded.Logins[0].Password);
        Assert.Equal("pw-1", Assert.Single(loaded.Logins[0].PasswordHistory).Password);

        store.DeleteAccount(account.Id);
        Assert.Empty(store.LoadAccounts());
    }

    [Fact]
    public void WriteAccounts_AddsOrReplacesAll()
    {
        var store = _dir.CreateVault("pw", out _);
        var kept = Account("Kept");
        store.SaveAccount(kept);
        // With replaceAll false, the new accounts are added to the one already there (1 + 2 = 3);
        // with true, only "Only" remains.
        store.WriteAccounts([Account("A"), Account("B")], replaceAll: false);
        Assert.Equal(3, store.LoadAccounts().Count);

        store.WriteAccounts([Account("Only")], replaceAll: true);
        Assert.Equal("Only", Assert.Single(store.LoadAccounts()).Name);
    }

    [Fact]
    public void ReadVaultFile_SameVaultCopyReadsWithTheOpenKey()
    {
        var store = _dir.CreateVault("pw", out _);
        store.SaveAccount(Account("Copied"));
        var copy = Path.Combine(_dir.Path, "copy.db");
        store.CopyTo(copy);

        // An empty password is enough because the copy is the same vault and reads with the open
        // store's key; the store stays unlocked afterwards.
        var read = VaultStore.ReadVaultFile(copy, store, "");
        Assert.Equal(VaultStore.ReadStatus.Ok, read.Status);
        Assert.True(read.SameVault);
        Assert.Equal("Copied", Assert.Single(read.Accounts).Name);
        Assert.True(store.IsUnlocked);
        Assert.Equal("Copied", Assert.Single(store.LoadAccounts()).Name);

        // Reading the open vault's own path is refused.
        Assert.Throws<VaultFormatException>(() => VaultStore.ReadVaultFile(_dir.VaultPath, store, ""));
    }

    [Fact]
    public void ReadVaultFile_AnotherVaultNeedsItsPasswordOrRecoveryKey()
    {
        var current = _dir.CreateVault("mine", out _);
        var other = Path.Combine(_dir.Path, "other.db");
        _dir.CreateVault("theirs", out var theirKey, other).SaveAccount(Account("Theirs"));

        // For a different vault, an empty password gives NeedsPassword, and a wrong one gives
        // WrongPassword with no accounts.
        Assert.Equal(VaultStore.ReadStatus.NeedsPassword, VaultStore.ReadVaultFile(other, current, "").Status);
        var wrong = VaultStore.ReadVaultFile(other, current, "mine");
        Assert.Equal(VaultStore.ReadStatus.WrongPassword, wrong.Status);
        Assert.Empty(wrong.Accounts);

        var byPassword = VaultStore.ReadVaultFile(other, current, "theirs");
        Assert.Equal(VaultStore.ReadStatus.Ok, byPassword.Status);
        Assert.False(byPassword.SameVault);
        Assert.Equal(KeyMode.MasterPassword, byPassword.Mode);
        // The password argument also accepts the other vault's recovery key.
        Assert.Equal("Theirs", Assert.Single(VaultStore.ReadVaultFile(other, current, theirKey).Accounts).Name);
    }

    [Fact]
    public void ReadVaultFile_WindowsVaultOfAnotherUser_AndNotAVault()
    {
        var current = _dir.CreateVault("mine", out _);
        var other = Path.Combine(_dir.Path, "windows.db");
        _dir.CreateVault("", out _, other).SaveAccount(Account("Win"));
        // A Windows-mode vault of the same user reads without any password.
        Assert.Equal("Win", Assert.Single(VaultStore.ReadVaultFile(other, current, "").Accounts).Name);

        _dir.SwitchWindowsUser("someone-else");
        Assert.Equal(VaultStore.ReadStatus.OtherWindowsUser, VaultStore.ReadVaultFile(other, current, "").Status);

        var text = Path.Combine(_dir.Path, "notes.db");
        File.WriteAllText(text, "plain text, not a vault, long enough to look like a page of something");
        // A file that is not a vault throws, and the file is left in place.
        Assert.Throws<VaultFormatException>(() => VaultStore.ReadVaultFile(text, current, ""));
        Assert.True(File.Exists(text));
    }
}
