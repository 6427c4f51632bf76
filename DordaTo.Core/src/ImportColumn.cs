namespace DordaTo.Core;

/// <summary>How one CSV column is interpreted during import.</summary>
public sealed class ImportColumn
{
    /// <summary>
    /// A zero-based position within each parsed row.
    /// </summary>
    public int Index { get; init; }
    public string Header { get; init; } = "";
    /// <summary>What the column is; Ignore = not imported.</summary>
    public ImportField Field { get; set; }
}
