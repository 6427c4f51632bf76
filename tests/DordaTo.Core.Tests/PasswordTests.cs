using DordaTo.Core;

namespace DordaTo.Core.Tests;

public class PasswordTests
{
    [Fact]
    public void Job10_GeneratorMakesCharactersAndPassphrases()
    {
        // AvoidAmbiguous drops I, l, 1, O, 0 and o, Exclude drops "abc", and Symbols off leaves
        // only letters and digits; 40 characters should still include a digit and an uppercase
        // letter.
        var o = new GeneratorOptions { Length = 40, Symbols = false, AvoidAmbiguous = true, Exclude = "abc" };
        var pw = PasswordGenerator.Generate(o);
        Assert.Equal(40, pw.Length);
        Assert.DoesNotContain(pw, c => "abcIl1O0o".Contains(c) || !char.IsLetterOrDigit(c));
        Assert.Contains(pw, char.IsDigit);
        Assert.Contains(pw, char.IsUpper);
        // A length above MaxLength is capped rather than refused.
        Assert.Equal(PasswordGenerator.MaxLength, PasswordGenerator.Characters(new() { Length = 500 }).Length);

        // Words = 1 is below the minimum, so the phrase is raised to MinWords words.
        var words = new GeneratorOptions { Mode = GeneratorMode.Passphrase, Words = 1, Separator = "_", AddNumber = true };
        var phrase = PasswordGenerator.Generate(words).Split('_');
        Assert.Equal(PasswordGenerator.MinWords, phrase.Length);
        Assert.All(phrase, w => Assert.True(char.IsUpper(w[0])));
        // AddNumber puts digits on the end of exactly one word; the rest stay bare.
        Assert.Single(phrase, w => char.IsDigit(w[^1]));
        // Trimming the digits and lowering the case must give back a word-list entry.
        Assert.All(phrase, w => Assert.Contains(w.TrimEnd("0123456789".ToCharArray()).ToLowerInvariant(), WordList.Words));
    }

    [Fact]
    public void Generator_RefusesNoCharactersAndEstimatesEntropy()
    {
        Assert.Throws<ArgumentException>(() => PasswordGenerator.Characters(
            new() { Upper = false, Lower = false, Symbols = false, Exclude = PasswordGenerator.DigitSet }));
        // Default characters: 20 picks from a set of 87, so 20 × log2(87) bits.
        Assert.Equal(20 * Math.Log2(87), PasswordGenerator.EntropyBits(new()), 6);
        // Six words from the list, plus log2(60) more bits.
        Assert.Equal(6 * Math.Log2(WordList.Words.Count) + Math.Log2(60),
            PasswordGenerator.EntropyBits(new() { Mode = GeneratorMode.Passphrase }), 6);
        Assert.Equal("Very strong", PasswordGenerator.StrengthLabel(128));
        // Just under 28 bits still scores 0.
        Assert.Equal(0, PasswordGenerator.StrengthScore(27.9));
        // Passphrase entropy counts the list, so a duplicate word would overstate it.
        Assert.True(WordList.Words.Count == WordList.Words.Distinct().Count());
    }

    [Theory]
    [InlineData("", 0, "")]
    [InlineData("Password", 0, "Very weak")]
    [InlineData("abcdefgh", 0, "Very weak")]
    [InlineData("kq7#Rt", 1, "Weak")]
    [InlineData("Tr0ub4dor&3x", 3, "Strong")]
    [InlineData("correct-Horse-battery-staple-9", 4, "Very strong")]
    public void Job11_StrengthEstimate(string password, int score, string label)
    {
        var r = PasswordStrength.Estimate(password);
        Assert.Equal((score, label), (r.Score, r.Label));
    }

    [Fact]
    public void Job11_HealthFindsWeakReusedAndOld_SkipsTrashAndEmpty()
    {
        // A fixed "now" makes an age of exactly OldAfterDays land on the limit.
        var now = DateTimeOffset.UtcNow;
        VaultLogin Login(string? pw, int ageDays = 0) => new() { Password = pw, PasswordChanged = now.AddDays(-ageDays) };
        var strong = "vJ8#qLp2!xZr7@Tm";
        var accounts = new List<VaultAccount>
        {
            new() { Name = "b", Logins = [Login(strong), Login(null)] },
            new() { Name = "a", Logins = [Login(strong, PasswordHealth.OldAfterDays)] },
            new() { Name = "c", Logins = [Login("letmein")] },
            new() { Name = "d", Logins = [Login("Q9$wz!Lm4@rT8^kd")] },
            new() { Name = "trash", DeletedAt = now, Logins = [Login("letmein"), Login("Q9$wz!Lm4@rT8^kd")] },
        };

        // The null password and the deleted account are skipped, so Checked is 4; "strong" is in
        // both a and b, so Reused is 2.
        var report = PasswordHealth.Analyze(accounts, now);
        Assert.Equal((4, 1, 2, 1), (report.Checked, report.Weak, report.Reused, report.Old));
        // Only d of the four checked logins has no issue: 1/4 gives 25.
        Assert.Equal(25, report.Score);
        // Items come back sorted by account name, not in input order.
        Assert.Equal(["a", "b", "c", "d"], report.Items.Select(i => i.Account.Name));
        // An age of exactly OldAfterDays counts as old.
        Assert.Equal(HealthIssue.Reused | HealthIssue.Old, report.Items[0].Issues);
        Assert.Equal(2, report.Items[0].ReuseCount);
        // d shares a password only with a deleted account, which does not make it reused.
        Assert.Equal(HealthIssue.None, report.Items[3].Issues);
        Assert.Equal(3, report.WithIssues.Count());
        // Nothing to check scores 100.
        Assert.Equal(100, PasswordHealth.Analyze([]).Score);
    }

    [Fact]
    public void RecoveryKey_FormatsAndParsesLeniently()
    {
        var (text, bytes) = RecoveryKey.Generate();
        Assert.Matches("^([0-9A-HJKMNP-TV-Z]{4}-){7}[0-9A-HJKMNP-TV-Z]{4}$", text);
        Assert.Equal(bytes, RecoveryKey.TryParse(text.ToLowerInvariant().Replace("-", "\n")));
        Assert.Equal(RecoveryKey.TryParse(text.Replace('1', 'L').Replace('0', 'O')), bytes);
        Assert.Equal("0000-0000", RecoveryKey.Format(new byte[5]));
        Assert.Null(RecoveryKey.TryParse(text[..^1]));
        Assert.Null(RecoveryKey.TryParse(text[..^1] + "U"));
    }

    [Fact]
    public void Job8_ChangePasswordKeepsHistory()
    {
        var t = DateTimeOffset.UtcNow;
        var login = new VaultLogin();
        login.ChangePassword("p0", t);
        // The first password has no predecessor, so nothing enters the history.
        Assert.Empty(login.PasswordHistory);
        for (var i = 1; i <= VaultLogin.MaxHistory + 1; i++) login.ChangePassword("p" + i, t.AddDays(i));
        // MaxHistory + 1 changes push one more entry than fits; the oldest drops, newest first.
        Assert.Equal(VaultLogin.MaxHistory, login.PasswordHistory.Count);
        Assert.Equal("p10", login.PasswordHistory[0].Password);
        Assert.Equal(t.AddDays(VaultLogin.MaxHistory + 1), login.PasswordChanged);

        // Setting the current password again keeps the change time and adds no history entry.
        login.ChangePassword("p11", t);
        Assert.Equal(t.AddDays(VaultLogin.MaxHistory + 1), login.PasswordChanged);
        // Reusing a past password takes it out of the history.
        login.ChangePassword("p5", t);
        Assert.Equal(["p11", "p10"], login.PasswordHistory.Take(2).Select(h => h.Password));
        Assert.DoesNotContain(login.PasswordHistory, h => h.Password == "p5");

        // The copy's history is its own: changing it leaves the original untouched.
        var copy = login.Clone();
        copy.ChangePassword("other");
        Assert.Equal("p5", login.Password);
        Assert.DoesNotContain(login.PasswordHistory, h => h.Password == "p5");
        // Clearing the password clears its change time too.
        login.ChangePassword(null);
        Assert.Null(login.PasswordChanged);
    }

    [Theory]
    [InlineData("argon2id;m=1024;t=1;p=1", true)]
    [InlineData("argon2id;m=16;t=1;p=4", false)]
    [InlineData("argon2id;m=2097152;t=1;p=1", false)]
    [InlineData("argon2id;m=1024;t=0;p=1", false)]
    [InlineData("argon2i;m=1024;t=1;p=1", false)]
    [InlineData("argon2id;t=1;m=1024;p=1", false)]
    public void KdfSettingsReadFromAFileAreBounded(string text, bool accepted)
    {
        if (accepted) Assert.Equal(new KdfParams(1024, 1, 1), KdfParams.Parse(text));
        else Assert.Throws<VaultFormatException>(() => KdfParams.Parse(text));
    }
}
