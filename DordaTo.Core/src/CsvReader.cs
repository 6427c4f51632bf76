namespace DordaTo.Core;

/// <summary>
/// Parses CSV text (the paste box on the Import page) into rows of raw cell
/// strings. Plain CSV conventions: comma, semicolon or tab delimited, with
/// double-quoted cells that may contain the delimiter, doubled quotes and
/// line breaks. No third-party parser - the Core project stays dependency
/// light and auditable.
/// </summary>
public static class CsvReader
{
    /// <param name="delimiter">
    /// The cell delimiter, or <c>null</c> (default) to detect it from the
    /// text - see <see cref="DetectDelimiter"/>. Pass an explicit character
    /// only when you know better than the detection does.
    /// </param>
    public static List<string[]> Parse(string text, char? delimiter = null)
    {
        // Only one leading U+FEFF is stripped, and before detection so it isn't counted as cell
        // text.
        if (text.Length > 0 && text[0] == '\uFEFF') text = text[1..]; // BOM
        var delim = delimiter ?? DetectDelimiter(text);

        var rows = new List<string[]>();
        var row = new List<string>();
        var cell = new System.Text.StringBuilder();
        bool inQuotes = false;
        bool cellStarted = false; // quoted cells count as "started": "" is a real cell

        for (int i = 0; i < text.Length; i++)
        {
            char c = text[i];

            if (inQuotes)
            {
                if (c == '"')
                {
                    // A doubled quote inside quotes is a literal quote. A closing quote followed
                    // by more text appends that text to the same cell.
                    if (i + 1 < text.Length && text[i + 1] == '"') { cell.Append('"'); i++; }
                    else inQuotes = false;
                }
                else cell.Append(c);
                continue;
            }

            // A quote opens quoting only at the very start of a cell; a quote anywhere else is
            // kept as a literal character.
            if (c == '"' && cell.Length == 0 && !cellStarted)
            {
                inQuotes = true;
                cellStarted = true;
            }
            else if (c == delim)
            {
                row.Add(cell.ToString());
                cell.Clear();
                cellStarted = false;
            }
            else if (c == '\n' || c == '\r')
            {
                // CRLF is consumed as one break; a lone CR or LF also ends a row.
                if (c == '\r' && i + 1 < text.Length && text[i + 1] == '\n') i++;
                row.Add(cell.ToString());
                cell.Clear();
                cellStarted = false;
                FlushRow(rows, row);
                row = new List<string>();
            }
            else
            {
                cell.Append(c);
                cellStarted = true;
            }
        }

        // This flushes a last row that has no trailing newline; text ending in a newline has
        // nothing left here.
        if (cell.Length > 0 || cellStarted || row.Count > 0)
        {
            row.Add(cell.ToString());
            FlushRow(rows, row);
        }
        cell.Clear(); // don't leak credential text into a dead builder
        return rows;
    }

    /// <summary>
    /// The character that most likely splits this CSV's cells: comma,
    /// semicolon or tab, whichever appears most outside double quotes on the
    /// first line. Defaults to comma (also the answer for text with no
    /// delimiter at all - one cell per row, which is exactly what you should
    /// get then). Counting rather than assuming a convention matters because
    /// some locales write semicolon-delimited CSVs.
    /// </summary>
    public static char DetectDelimiter(string text)
    {
        var counts = new Dictionary<char, int> { [','] = 0, [';'] = 0, ['\t'] = 0 };
        bool inQuotes = false;
        foreach (char c in text)
        {
            if (c == '"') { inQuotes = !inQuotes; continue; }
            // Quote toggling is naive: a doubled quote flips the state twice, so it nets out.
            if (!inQuotes && c is '\n' or '\r') break; // header line is the evidence enough
            if (!inQuotes && counts.ContainsKey(c)) counts[c]++;
        }
        // On ties the order of the initializer decides: comma, then semicolon, then tab.
        var best = counts.OrderByDescending(kv => kv.Value).First();
        return best.Value > 0 ? best.Key : ',';
    }

    // A row that is one empty cell is a stray blank line, not data.
    private static void FlushRow(List<string[]> rows, List<string> row)
    {
        // A row of "" from a quoted empty cell is dropped the same way.
        if (row.Count == 1 && row[0].Length == 0) return;
        rows.Add(row.ToArray());
    }
}
