/*
 * Checks that settings survive a save and reload, and that an unreadable settings file falls back
 * to defaults. It also checks that account search needs every term of the query to match, ignoring
 * case and accents. Each test gets its own TestFolder, which points the app's data folder at a
 * fresh temp directory and deletes it when the test is disposed.
 */
using DordaTo.Core;

namespace DordaTo.Core.Tests;

public class SettingsSearchTests : IDisposable
{
    /// <summary>
    /// xUnit creates a new class instance for each test, so each test starts with its own empty
    /// folder and no settings file.
    /// </summary>
    private readonly TestFolder _dir = new();
    public void Dispose() => _dir.Dispose();

    [Fact]
    public void Job10And16_SettingsAreSavedAndLoaded()
    {
        var s = AppSettings.Load();
        // Nothing has been saved yet, so these are the defaults: system theme, a 5-minute
        // auto-lock and safety backups on.
        Assert.Equal((AppTheme.System, 5, true), (s.Theme, s.AutoLockMinutes, s.SafetyBackups));
        s.Theme = AppTheme.Dark;
        // Zero must come back as zero after reloading, not be swapped for a default.
        s.ClipboardClearSeconds = 0;
        s.Generator.Mode = GeneratorMode.Passphrase;
        s.Save();
        // Enum values are written by name, so the file contains "Passphrase" and "Dark" rather
        // than numbers.
        var text = File.ReadAllText(AppSettings.DefaultPath);
        Assert.Contains("\"Passphrase\"", text);
        Assert.Contains("\"Dark\"", text);

        var loaded = AppSettings.Load();
        Assert.Equal((AppTheme.Dark, 0, GeneratorMode.Passphrase), (loaded.Theme, loaded.ClipboardClearSeconds, loaded.Generator.Mode));
    }

    [Theory]
    [InlineData("{ not json")]
    [InlineData("null")]
    public void Settings_CorruptFileGivesDefaults(string content)
    {
        // "null" is valid JSON but yields no object, so it must fall back to defaults just like
        // the malformed text does.
        File.WriteAllText(AppSettings.DefaultPath, content);
        Assert.Equal(5, AppSettings.Load().AutoLockMinutes);
    }

    [Fact]
    public void Job6_SearchMatchesEveryTermIgnoringCaseAndAccents()
    {
        var cafe = new VaultAccount
        {
            Name = "Café Crème", Tags = ["food"],
            Logins = [new VaultLogin { Username = "barista", Fields = [new CustomField { Name = "PIN", Value = "4321", Hidden = true },
                new CustomField { Name = "Table", Value = "seven" }] }],
        };
        var bank = new VaultAccount { Name = "Bank", Website = "bank.example", Notes = "cafe account" };
        VaultAccount[] all = [cafe, bank];

        // A query of only spaces filters nothing out.
        Assert.Equal(all, VaultSearch.Filter(all, "  "));
        // "CAFE" matches "Café" in a name and "cafe" in the bank's notes, so both accounts match.
        Assert.Equal([cafe, bank], VaultSearch.Filter(all, "CAFE"));
        Assert.Equal([cafe], VaultSearch.Filter(all, "cafe barista"));
        // The name of a hidden field ("PIN") and the value of a visible field ("seven") are both
        // searched.
        Assert.Equal([cafe], VaultSearch.Filter(all, "pin seven"));
        // The value of a hidden field is never matched.
        Assert.Empty(VaultSearch.Filter(all, "4321"));
        // "crème" matches but "brûlée" appears nowhere, so the account fails: every term must
        // match.
        Assert.False(VaultSearch.Matches(cafe, "crème brûlée"));
        Assert.True(VaultSearch.Matches(bank, "BANK.example"));
    }
}
