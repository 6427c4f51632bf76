using System.Linq;

namespace DordaTo.Core;

/// <summary>
/// Rough strength estimate for the meter. Uses a character-class pool plus a light penalty for
/// repetition and sequences, which roughly tracks how guessable a password is. This is a UI aid,
/// not a cryptographic guarantee.
/// </summary>
public static class PasswordStrength
{
    /// <summary>Password strength: 0 = Very weak … 4 = Very strong, with an entropy estimate.</summary>
    public static StrengthResult Estimate(string password)
    {
        // An empty or null password gets an empty label, so the meter shows nothing rather than
        // "Very weak".
        if (string.IsNullOrEmpty(password)) return new StrengthResult(0, "", 0);
        // Listed common passwords score zero whatever their length or character mix; the lookup
        // ignores case.
        if (Common.Contains(password)) return new StrengthResult(0, "Very weak", 0);

        var pool = 0;
        if (password.Any(char.IsLower)) pool += 26;
        if (password.Any(char.IsUpper)) pool += 26;
        if (password.Any(char.IsDigit)) pool += 10;
        if (password.Any(c => !char.IsLetterOrDigit(c) && c < 128)) pool += 33;
        // Any character at or above 128 adds a flat 100 to the pool, so one accented letter raises
        // the estimate sharply.
        if (password.Any(c => c >= 128)) pool += 100;

        double effective = 0;
        for (var i = 0; i < password.Length; i++)
        {
            var c = password[i];
            var repeat = i > 0 && password[i - 1] == c;
            var sequence = i > 0 && Math.Abs(c - password[i - 1]) == 1;
            // A repeated character counts a quarter and a neighbouring code point counts half. For
            // example, "aab" scores 1 + 0.25 + 0.5 = 1.75 characters.
            effective += repeat ? 0.25 : sequence ? 0.5 : 1.0;
        }
        // Max(pool, 1) keeps Log2 finite. A pool of 26 gives about 4.7 bits per effective
        // character.
        var entropy = effective * Math.Log2(Math.Max(pool, 1));

        var level = entropy switch
        {
            < 28 => 0,
            < 40 => 1,
            < 60 => 2,
            < 80 => 3,
            _ => 4,
        };
        var label = new[] { "Very weak", "Weak", "Fair", "Strong", "Very strong" }[level];
        return new StrengthResult(level, label, entropy);
    }

    private static readonly HashSet<string> Common = new(StringComparer.OrdinalIgnoreCase)
    {
        "password", "123456", "12345678", "123456789", "qwerty", "abc123", "letmein", "welcome",
        "iloveyou", "admin", "monkey", "dragon", "football", "baseball", "sunshine", "princess",
        "master", "passw0rd", "password1", "trustno1", "111111", "000000", "qwerty123", "1q2w3e4r",
        "zaq12wsx", "starwars", "shadow", "superman", "michael", "liverpool",
    };
}
