using System.Security.Cryptography;
namespace DordaTo.Core;

public sealed class CustomField
{
    public string Name { get; set; } = "";

    public string Value { get; set; } = "";

    public bool Hidden { get; set; }

    public CustomField Clone() => (CustomField)MemberwiseClone();
}

/// <summary>Options for the password generator.</summary>
public sealed class GeneratorOptions
{
    public int Length { get; set; } = 20;

    public bool Upper { get; set; } = true;

    public bool Lower { get; set; } = true;

    public bool Digits { get; set; } = true;

    public bool Symbols { get; set; } = true;

    public bool RequireEachSet { get; set; } = true;

    public bool AvoidAmbiguous { get; set; }

    public string Exclude { get; set; } = "";

    public GeneratorMode Mode { get; set; }

    public int Words { get; set; } = 6;

    public string Separator { get; set; } = "-";

    public bool Capitalize { get; set; } = true;

    public bool AddNumber { get; set; } = true;

    public GeneratorOptions Clone() => (GeneratorOptions)MemberwiseClone();
}

/// <summary>
/// Cryptographically secure password generation. Every character is drawn from
/// RandomNumberGenerator; nothing is derived from the clock or the process.
/// A generator quietly backed by Random is the classic way an otherwise sound
/// manager turns into a guessable one, and the caller cannot see it happen.
/// </summary>
public static class PasswordGenerator
{
    public const int MinLength = 4;

    public const int MaxLength = 128;

    public const int MinWords = 3;

    public const int MaxWords = 12;

    public const string UpperSet = "ABCDEFGHIJKLMNOPQRSTUVWXYZ";

    public const string LowerSet = "abcdefghijklmnopqrstuvwxyz";

    public const string DigitSet = "0123456789";

    public const string SymbolSet = "!@#$%^&*()-_=+[]{};:,.?/~";

    // Characters that are most often misread in proportional fonts.
    private const string Ambiguous = "Il1|O0o`'\";:,.";

    /// <summary>Generates one password using whichever mode the options select.</summary>
    public static string Generate(GeneratorOptions o) =>
        o.Mode == GeneratorMode.Passphrase ? Passphrase(o) : Characters(o);

    /// <summary>The character sets the options enable, with exclusions applied.</summary>
    public static List<string> Sets(GeneratorOptions o)
    {
        var sets = new List<string>();

        // Each enabled set is filtered and kept as its own entry. RequireEachSet checks every
        // entry that survives, so a set emptied by the exclusions is dropped instead of making
        // that check impossible.
        void add(bool on, string s)
        {
            if (!on)
            {
                return;
            }

            // Filter the whole set once rather than character by character in the
            // hot loop.
            var kept = new string(s
                .Where(c => !(o.AvoidAmbiguous && Ambiguous.Contains(c))
                    && !o.Exclude.Contains(c))
                .ToArray());
            if (kept.Length > 0)
            {
                sets.Add(kept);
            }
        }

        // The sets are disjoint, so after concatenation every pool character is equally likely.
        // With the defaults the pool is 26+26+10+25 = 87.
        add(o.Lower, LowerSet);
        add(o.Upper, UpperSet);
        add(o.Digits, DigitSet);
        add(o.Symbols, SymbolSet);
        return sets;
    }

    public static string Characters(GeneratorOptions o)
    {
        // Out-of-range lengths are clamped, not rejected: 200 becomes 128, and 0 becomes 4.
        var length = Math.Clamp(o.Length, MinLength, MaxLength);
        var sets = Sets(o);
        // Also reached when every character of every enabled set is excluded.
        if (sets.Count == 0)
        {
            throw new ArgumentException("Choose at least one type of character.");
        }

        var all = string.Concat(sets);
        var chars = new char[length];
        const int maxAttempts = 1_000;

        // After 1,000 failed draws the loop ends and the last draw is returned as it stands, so
        // the each-set rule is best effort.
        for (var attempt = 0; attempt < maxAttempts; attempt++)
        {
            for (var i = 0; i < length; i++)
            {
                // GetInt32 picks uniformly within the bound, so no character is favoured by a
                // modulo.
                chars[i] = all[RandomNumberGenerator.GetInt32(all.Length)];
            }

            // Requiring one of each type narrows the password under the length,
            // so it is enforced by rejection rather than by seeding characters
            // into fixed positions. A fixed position is a guaranteed structure;
            // a rejected draw is just a draw.
            if (!o.RequireEachSet || length < sets.Count
                || sets.All(s => chars.Any(s.Contains)))
            {
                break;
            }
        }

        var result = new string(chars);
        // This clears only the scratch buffer. The returned string still holds the password.
        Array.Clear(chars);
        return result;
    }

    public static string Passphrase(GeneratorOptions o)
    {
        // The word count is clamped to 3..12, so 1 becomes 3.
        var count = Math.Clamp(o.Words, MinWords, MaxWords);
        var words = new string[count];
        for (var i = 0; i < count; i++)
        {
            var word = WordList.Words[
                RandomNumberGenerator.GetInt32(WordList.Words.Count)];
            words[i] = o.Capitalize
                ? char.ToUpperInvariant(word[0]) + word[1..] : word;
        }

        if (o.AddNumber)
        {
            // The number goes on one word rather than between them.
            var position = RandomNumberGenerator.GetInt32(count);
            // The digit, 0 to 9, is appended to the chosen word, so the separator layout stays
            // unchanged.
            words[position] += RandomNumberGenerator.GetInt32(10).ToString();
        }

        // A null separator joins the words with nothing between them.
        return string.Join(o.Separator ?? "", words);
    }

    /// <summary>An estimate, not a promise of uncrackability.</summary>
    public static double EntropyBits(GeneratorOptions o)
    {
        if (o.Mode == GeneratorMode.Passphrase)
        {
            var n = Math.Clamp(o.Words, MinWords, MaxWords);
            // For example, a list of 8,192 words gives 13 bits per word, so 6 words give 78 bits.
            var bits = n * Math.Log2(WordList.Words.Count);
            // Capitalisation contributes nothing: it is fixed by the flag, not chosen.
            if (o.AddNumber)
            {
                // One chosen digit at one chosen position.
                bits += Math.Log2(10 * n);
            }

            return bits;
        }

        var pool = Sets(o).Sum(s => s.Length);
        // With the defaults this is 20 × log2(87) ≈ 128.9 bits. This uses the same clamp as
        // Characters, so the estimate matches what is generated.
        return pool == 0 ? 0 : Math.Clamp(o.Length, MinLength, MaxLength) * Math.Log2(pool);
    }

    /// <summary>
    /// Human-readable strength. These thresholds describe brute-force resistance
    /// against unthrottled offline guessing. They say nothing about phishing,
    /// reuse, or malware — which are how password managers actually get beaten.
    /// </summary>
    public static string StrengthLabel(double bits) => bits switch
    {
        < 40 => "Weak",
        < 60 => "Fair",
        < 80 => "Strong",
        _ => "Very strong",
    };

    /// <summary>
    /// 0..4 on the same thresholds as StrengthLabel, except that Weak is split at 28 bits.
    /// </summary>
    public static int StrengthScore(double bits) => bits switch
    {
        < 28 => 0,
        < 40 => 1,
        < 60 => 2,
        < 80 => 3,
        _ => 4,
    };
}
