using System.Text;

namespace DordaTo.Core;

/// <summary>
/// The vault's recovery key: 160 random bits shown once at creation, displayed in Crockford
/// Base32 with dashes.
/// </summary>
public static class RecoveryKey
{
    /// <summary>
    /// This is the Crockford alphabet, with I, L, O and U omitted. Its order fixes each character's
    /// 5-bit value.
    /// </summary>
    private const string Alphabet = "0123456789ABCDEFGHJKMNPQRSTVWXYZ";

    /// <summary>Generates a new recovery key: (formatted text as shown to the user, raw bytes to store).</summary>
    public static (string Text, byte[] Bytes) Generate()
    {
        // 20 bytes is 160 bits, which is exactly 32 Base32 characters, shown as 8 groups of four.
        var bytes = VaultCrypto.RandomBytes(20);
        return (Format(bytes), bytes);
    }

    /// <summary>Formats bytes as Crockford Base32 in groups of four separated by dashes.</summary>
    public static string Format(byte[] bytes)
    {
        var sb = new StringBuilder();
        int buffer = 0, bits = 0;
        foreach (var b in bytes)
        {
            buffer = (buffer << 8) | b;
            bits += 8;
            while (bits >= 5)
            {
                // Emits the top 5 pending bits. Bits already consumed stay in buffer but are
                // masked off by & 31.
                sb.Append(Alphabet[(buffer >> (bits - 5)) & 31]);
                bits -= 5;
            }
        }
        // Pads a partial final group with zero bits. This never happens for 20 bytes.
        if (bits > 0) sb.Append(Alphabet[(buffer << (5 - bits)) & 31]);
        var s = sb.ToString();
        // Groups of four, with a shorter last group if the length is not a multiple of 4.
        return string.Join("-", Enumerable.Range(0, (s.Length + 3) / 4).Select(i => s.Substring(i * 4, Math.Min(4, s.Length - i * 4))));
    }

    /// <summary>
    /// Decodes user-entered recovery-key text (lowercase, dashes, spaces, tabs, line breaks, and
    /// Crockford substitutions — I/L→1, O→0 — are accepted).
    /// </summary>
    /// <returns>The 20-byte key, or null if the text is not a valid recovery key.</returns>
    public static byte[]? TryParse(string text)
    {
        var sb = new StringBuilder();
        foreach (var ch in text.ToUpperInvariant())
        {
            if (ch is ' ' or '\t' or '\n' or '\r' or '-') continue;
            var c = ch switch { 'I' or 'L' => '1', 'O' => '0', _ => ch };
            // Any other character, including the excluded U, rejects the whole input.
            if (Alphabet.IndexOf(c) < 0) return null;
            sb.Append(c);
        }
        // Only exactly 32 characters are accepted, so every decoded key is 20 bytes with no
        // leftover bits.
        if (sb.Length != 32) return null;
        var bytes = new byte[20];
        int buffer = 0, bits = 0, i = 0;
        foreach (var c in sb.ToString())
        {
            buffer = (buffer << 5) | Alphabet.IndexOf(c);
            bits += 5;
            if (bits >= 8)
            {
                // The cast keeps the low 8 of the pending bits. The older bits left in buffer are
                // dropped.
                bytes[i++] = (byte)(buffer >> (bits - 8));
                bits -= 8;
            }
        }
        return bytes;
    }
}
