using DordaTo.Core;

namespace DordaTo.Core.Tests;

public class BackupTests : IDisposable
{
    private readonly TestFolder _dir = new();
    public void Dispose() => _dir.Dispose();

    private string BackupPath => Path.Combine(_dir.Path, "out", "vault" + MegaBackup.Extension);

    private static VaultAccount Account(string name, DateTimeOffset updated) =>
        new() { Name = name, Updated = updated, Logins = [new VaultLogin { Username = name, Password = "p" }] };

    [Fact]
    public void Job13_BackupIsWrittenAndReadBack()
    {
        var accounts = new List<VaultAccount> { Account("Mail", DateTimeOffset.UtcNow) };
        // TestFolder.FastKdf keeps the key derivation cheap so the test runs quickly.
        MegaBackup.Write(BackupPath, accounts, "backup pw", "1.2.3", TestFolder.FastKdf);

        Assert.True(MegaBackup.LooksLikeBackup(BackupPath));
        var read = MegaBackup.Read(BackupPath, "backup pw");
        Assert.Equal("Mail", Assert.Single(read.Accounts).Name);
        Assert.Equal(accounts[0].Id, read.Accounts[0].Id);
        Assert.Equal("1.2.3", read.AppVersion);
        // ReadCreated takes no password, yet must agree with the time read from inside the backup.
        Assert.Equal(read.Created, MegaBackup.ReadCreated(BackupPath));

        var settings = new AppSettings { LastBackupAt = read.Created };
        settings.Save();
        Assert.Equal(read.Created, AppSettings.Load().LastBackupAt);
    }

    [Fact]
    public void Read_RefusesWrongPasswordChangedBytesAndOtherFiles()
    {
        // An empty password is refused when writing, but reading with one is treated as a wrong
        // password.
        Assert.Throws<ArgumentException>(() => MegaBackup.Write(BackupPath, [], "", kdf: TestFolder.FastKdf));
        MegaBackup.Write(BackupPath, [Account("A", DateTimeOffset.UtcNow)], "right", kdf: TestFolder.FastKdf);
        Assert.Throws<WrongBackupPasswordException>(() => MegaBackup.Read(BackupPath, "wrong"));
        Assert.Throws<WrongBackupPasswordException>(() => MegaBackup.Read(BackupPath, ""));

        var bytes = File.ReadAllBytes(BackupPath);
        // A single flipped bit is reported as a wrong password, so callers cannot tell changed
        // bytes from a mistyped password.
        bytes[^1] ^= 1;
        File.WriteAllBytes(BackupPath, bytes);
        Assert.Throws<WrongBackupPasswordException>(() => MegaBackup.Read(BackupPath, "right"));

        var other = Path.Combine(_dir.Path, "other.megabak");
        File.WriteAllText(other, "name,url,username,password");
        Assert.False(MegaBackup.LooksLikeBackup(other));
        // A file that is not a backup gives a format error, not a password error.
        Assert.Throws<VaultFormatException>(() => MegaBackup.Read(other, "right"));
        Assert.Throws<FileNotFoundException>(() => MegaBackup.Read(Path.Combine(_dir.Path, "none"), "right"));
    }

    [Fact]
    public void Job14_RestoreMerge_TakesNewerAndNewAccounts_RemovesNothing()
    {
        var t = DateTimeOffset.UtcNow;
        var current = new List<VaultAccount> { Account("Old", t), Account("Same", t), Account("Newer here", t) };
        // Old is newer in the backup, so it is taken. Newer here is older there, so it counts as
        // unchanged. Same is absent, and Merge never removes it.
        var incoming = new List<VaultAccount> { current[0].Clone(), current[2].Clone(), Account("New", t) };
        incoming[0].Updated = t.AddDays(1);
        incoming[1].Updated = t.AddDays(-1);

        var plan = RestorePlanner.Plan(current, incoming, RestoreMode.Merge);
        Assert.Equal((1, 1, 1, 0), (plan.Added, plan.Updated, plan.Unchanged, plan.Removed));
        Assert.Equal(["Old", "New"], plan.ToWrite.Select(a => a.Name));
        // ToWrite holds a copy, not the incoming object.
        Assert.NotSame(incoming[0], plan.ToWrite[0]);
    }

    [Fact]
    public void Job14_RestoreReplace_WritesTheWholeBackupAndCountsRemovals()
    {
        var store = _dir.CreateVault("pw", out _);
        var t = DateTimeOffset.UtcNow;
        var current = new List<VaultAccount> { Account("Gone", t), Account("Kept", t), Account("Older", t) };
        store.WriteAccounts(current, replaceAll: false);
        var incoming = new List<VaultAccount> { current[1].Clone(), current[2].Clone() };
        // In Replace mode the backup wins even when it is older, so Older counts as updated.
        incoming[1].Updated = t.AddDays(-1);

        var plan = RestorePlanner.Plan(store.LoadAccounts(), incoming, RestoreMode.Replace);
        Assert.Equal((0, 1, 1, 1), (plan.Added, plan.Updated, plan.Unchanged, plan.Removed));
        // replaceAll must follow the mode, or Gone would survive the restore.
        store.WriteAccounts(plan.ToWrite, replaceAll: plan.Mode == RestoreMode.Replace);
        Assert.Equal(["Kept", "Older"], store.LoadAccounts().Select(a => a.Name).Order());
    }

    [Fact]
    public void Job15_SafetyCopies_MadeListedPrunedAndRestorable()
    {
        var store = _dir.CreateVault("pw", out _);
        store.SaveAccount(Account("Saved", DateTimeOffset.UtcNow));
        var day = new DateTime(2026, 3, 1, 9, 0, 0);
        Assert.True(SafetyBackups.DailyDue(now: day));

        var first = SafetyBackups.Create(store, SafetyReason.Daily, 2, now: day);
        // A second copy in the same second is stamped a second later. With a keep count of 2, the
        // third copy then prunes the first.
        SafetyBackups.Create(store, SafetyReason.Daily, 2, now: day);
        // The next daily copy is due 24 hours after the last one: not at 23, but at 25.
        Assert.False(SafetyBackups.DailyDue(now: day.AddHours(23)));
        Assert.True(SafetyBackups.DailyDue(now: day.AddHours(25)));
        var newest = SafetyBackups.Create(store, SafetyReason.BeforeImport, 2, now: day.AddHours(1));

        var list = SafetyBackups.List();
        Assert.Equal(2, list.Count);
        Assert.Equal(newest.Path, list[0].Path);
        Assert.Equal(SafetyReason.BeforeImport, list[0].Reason);
        Assert.Equal(day.AddSeconds(1), list[1].Created);
        Assert.False(File.Exists(first.Path));

        File.WriteAllText(Path.Combine(SafetyBackups.Folder, "vault notes.db"), "");
        // Prune(0) clears every safety copy but leaves other files in the folder alone.
        SafetyBackups.Prune(0);
        Assert.Empty(SafetyBackups.List());
        Assert.True(File.Exists(Path.Combine(SafetyBackups.Folder, "vault notes.db")));

        var copy = SafetyBackups.Create(store, SafetyReason.Manual, 10);
        var read = VaultStore.ReadVaultFile(copy.Path, store, "");
        Assert.Equal("Saved", Assert.Single(read.Accounts).Name);
        SafetyBackups.Delete(copy);
        Assert.Empty(SafetyBackups.List());
    }
}
