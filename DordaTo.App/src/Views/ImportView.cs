/*
 * Imports a user-chosen CSV export into the vault in three panels: pick a file, map its columns,
 * then a done screen. Load reads the file under a size cap into a CsvImporter and binds one
 * ColumnRow per column, so that each field picker writes straight into the importer's column.
 * Every change to the mapping or the merge box rebuilds an ImportPlan against the session's
 * accounts and updates the summary text. Import_Click rebuilds that plan once more, may take a
 * safety backup, and saves the result. It then drops the importer but keeps _path, so the source
 * file can still be deleted afterwards.
 */
using System.IO;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Microsoft.Win32;
using DordaTo.App.Services;
using DordaTo.Core;

namespace DordaTo.App.Views;

/// <summary>One row of the column-mapping table: a CSV column, a sample value, a field picker.</summary>
public sealed class ColumnRow
{
    public ImportColumn Column { get; }
    /// <summary>
    /// A blank header falls back to a 1-based label, so a header-less column at Index 2 shows
    /// "(column 3)".
    /// </summary>
    public string Header => string.IsNullOrWhiteSpace(Column.Header) ? "(column " + (Column.Index + 1) + ")" : Column.Header;
    public string Sample { get; }

    /// <summary>
    /// Static and shared: every row's Choices returns this same list instance, so all pickers offer
    /// the same options in this order.
    /// </summary>
    public static readonly List<FieldChoice> AllChoices =
    [
        new FieldChoice(ImportField.Ignore, "Don't import"),
        new FieldChoice(ImportField.AccountName, "Account name"),
        new FieldChoice(ImportField.Website, "Website"),
        new FieldChoice(ImportField.Username, "Username"),
        new FieldChoice(ImportField.Email, "Email"),
        new FieldChoice(ImportField.Password, "Password"),
        new FieldChoice(ImportField.Notes, "Notes"),
        new FieldChoice(ImportField.Category, "Category / folder"),
        new FieldChoice(ImportField.Tags, "Tags"),
        new FieldChoice(ImportField.Favorite, "Favourite (yes/1)"),
        new FieldChoice(ImportField.CustomField, "Custom field"),
        new FieldChoice(ImportField.HiddenCustomField, "Hidden custom field"),
    ];

    public List<FieldChoice> Choices => AllChoices;

    /// <summary>
    /// Writes through to the ImportColumn owned by the importer, so the next Plan call sees the
    /// picker's choice with no copying step.
    /// </summary>
    public ImportField Field
    {
        get => Column.Field;
        set => Column.Field = value;
    }

    public ColumnRow(ImportColumn column, string sample)
    {
        Column = column;
        Sample = sample;
    }
}

/// <summary>Step one: pick a CSV that was already saved somewhere, then map its columns to the
/// vault's fields and import. Works for password managers' exports and plain spreadsheets.</summary>
public partial class ImportView : UserControl
{
    /// <summary>Nothing in a password export is anywhere near this big — a giant file is refused
    /// rather than loaded, since the import reads it into memory as text.</summary>
    private const long MaxBytes = 25L * 1024 * 1024;

    private readonly MainWindow _main;
    /// <summary>
    /// Set only by a successful Load and cleared after an import or by Again_Click; event handlers
    /// check it for null.
    /// </summary>
    private CsvImporter? _importer;
    private ImportPlan? _plan;
    /// <summary>
    /// Not cleared by an import, which lets DeleteCsv_Click remove the source file from the done
    /// panel.
    /// </summary>
    private string? _path;

    public ImportView(MainWindow main)
    {
        _main = main;
        InitializeComponent();
        PreviewKeyDown += (_, e) =>
        {
            // Escape leaves the screen; inside an open field dropdown it is left to the ComboBox
            // so it can close the list.
            if (e.Key == Key.Escape && !AnyDropDownOpen())
            {
                e.Handled = true;
                _main.ShowVault();
            }
        };
    }

    /// <summary>Escape on an open dropdown just shuts the dropdown, rather than closing the
    /// screen.</summary>
    private bool AnyDropDownOpen()
    {
        // With an open list and keyboard navigation, focus sits on a ComboBoxItem rather than on
        // the ComboBox itself, so both cases count as open.
        return Keyboard.FocusedElement is ComboBoxItem
            || (Keyboard.FocusedElement as ComboBox)?.IsDropDownOpen == true;
    }

    // --- Step one: find the file ---------------------------------------------------------------

    private void Choose_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new OpenFileDialog
        {
            Title = "Choose a password export (CSV)",
            Filter = "CSV files (*.csv)|*.csv|Text files (*.txt)|*.txt|All files (*.*)|*.*",
            InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile) + "\\Downloads",
        };
        // ShowDialog returns a nullable bool, and only an explicit true carries on to Load.
        if (dialog.ShowDialog(Window.GetWindow(this)) != true)
        {
            return;
        }
        Load(dialog.FileName);
    }

    public void Load(string path)
    {
        // Clears the message from any earlier failed attempt before the new try.
        PickError.Visibility = Visibility.Collapsed;
        try
        {
            var info = new FileInfo(path);
            // Checked before any read. A missing file makes Length throw FileNotFoundException, an
            // IOException, which is reported below like any other failure.
            if (info.Length > MaxBytes)
            {
                throw new FormatException("That file is too large to be a password export.");
            }
            var text = File.ReadAllText(path, Encoding.UTF8);
            // If parsing throws, _importer and _path keep their earlier values and the panels stay
            // unchanged, because of the early return in the catch.
            _importer = CsvImporter.FromText(text);
            _path = path;
        }
        catch (Exception ex) when (ex is FormatException or IOException or UnauthorizedAccessException)
        {
            PickError.Text = "This file can't be imported: " + ex.Message;
            PickError.Visibility = Visibility.Visible;
            return;
        }

        FileText.Text = Path.GetFileName(path);
        // A FormatName of "CSV" is treated as no known layout. The count takes the singular only
        // for exactly one, giving "1 row" but "0 rows" and "5 rows".
        FormatText.Text = (_importer.FormatName == "CSV"
                              ? "Unrecognised layout — check the columns below"
                              : "Looks like an export from " + _importer.FormatName)
                          + $" · {_importer.Rows.Count} row{(_importer.Rows.Count == 1 ? "" : "s")}";

        // ToList builds the rows once, so each sample is computed at load time and is not
        // recomputed when the mapping changes.
        ColumnList.ItemsSource = _importer.Columns.Select(c => new ColumnRow(c, SampleFor(c))).ToList();
        MergeBox.IsChecked = _importer.MergeIntoExisting;

        PickPanel.Visibility = Visibility.Collapsed;
        MapPanel.Visibility = Visibility.Visible;
        UpdatePreview();
    }

    /// <summary>The first non-empty value in a column, to give an idea of what it holds. Passwords
    /// and hidden fields are obscured rather than shown on screen.</summary>
    private string SampleFor(ImportColumn c)
    {
        // Rows shorter than the column index give "" instead of throwing. FirstOrDefault yields
        // null when every value is empty, hence the ?? "".
        var first = _importer!.Rows
            .Select(r => c.Index < r.Length ? r[c.Index].Trim() : "")
            .FirstOrDefault(s => s.Length > 0) ?? "";

        // Uses the field guessed at load plus a case-insensitive header check, so a column headed
        // "Passphrase" is masked even when it is mapped elsewhere.
        bool secret = c.Field == ImportField.Password
                   || c.Field == ImportField.HiddenCustomField
                   || c.Header.Contains("pass", StringComparison.OrdinalIgnoreCase);
        if (secret)
        {
            // An empty sample stays empty, so a blank password column doesn't look filled.
            return first.Length == 0 ? "" : "••••••••";
        }
        // These can be paragraphs; the mapping table only needs a glance.
        first = first.Replace('\n', ' ').Replace('\r', ' ');
        // A 75-character value shows its first 60 characters followed by an ellipsis; values of up
        // to 60 characters show in full.
        return first.Length <= 60 ? first : first[..60] + "…";
    }

    // --- Mapping and preview -------------------------------------------------------------------

    private void Mapping_Changed(object sender, SelectionChangedEventArgs e)
    {
        // Queued at Background priority, so the preview runs after the current selection change,
        // including any binding write into ColumnRow.Field, has finished.
        Dispatcher.BeginInvoke(UpdatePreview, System.Windows.Threading.DispatcherPriority.Background);
    }

    private void Merge_Changed(object sender, RoutedEventArgs e)
    {
        // Guards events that arrive while no file is loaded.
        if (_importer is null)
        {
            return;
        }
        _importer.MergeIntoExisting = MergeBox.IsChecked == true;
        UpdatePreview();
    }

    private void UpdatePreview()
    {
        if (_importer is null)
        {
            return;
        }
        var summary = new List<string>();
        // Rebuilt from scratch on every call, against the accounts currently in the session.
        _plan = _importer.Plan(App.Session.Accounts);
        if (_plan.LoginsAdded == 0)
        {
            summary.Add("Nothing new to import.");
        }
        else
        {
            summary.Add(Plural(_plan.LoginsAdded, "login") + " will be added");
            var parts = new List<string?>();
            if (_plan.NewAccounts.Count > 0) parts.Add(Plural(_plan.NewAccounts.Count, "new account"));
            if (_plan.UpdatedAccounts.Count > 0) parts.Add(Plural(_plan.UpdatedAccounts.Count, "existing account") + " updated");
            // For example, 3 logins, 2 new accounts and 1 existing account give "3 logins will be
            // added (2 new accounts, 1 existing account updated)."
            summary[0] += parts.Count > 0 ? " (" + string.Join(", ", parts) + ")." : ".";
        }
        if (_plan.Duplicates > 0)
        {
            summary.Add(Plural(_plan.Duplicates, "duplicate login") + " (already saved, or repeated in the file) will be skipped.");
        }
        if (_plan.SkippedRows > 0)
        {
            summary.Add(Plural(_plan.SkippedRows, "row") + " without a username, email or password will be skipped.");
        }
        // Only a warning: the Import button still depends only on LoginsAdded.
        if (!_importer.Columns.Any(c => c.Field == ImportField.Password))
        {
            summary.Add("No column is set as Password.");
        }
        PreviewText.Text = string.Join(" ", summary);
        ImportButton.IsEnabled = _plan.LoginsAdded > 0;
    }

    /// <summary>
    /// Adds "s" unless n is exactly 1, so 0 gives "0 logins".
    /// </summary>
    private static string Plural(int n, string word) => n == 1 ? $"{n} {word}" : $"{n} {word}s";

    // --- Import --------------------------------------------------------------------------------

    private void Import_Click(object sender, RoutedEventArgs e)
    {
        if (_importer is null || !App.Session.IsUnlocked)
        {
            return;
        }
        // Planned again so that the save reflects the vault as it is now, not as it was at the
        // last preview.
        _plan = _importer.Plan(App.Session.Accounts);

        if (App.Session.Settings.SafetyBackups)
        {
            // A null result means the backup succeeded. On failure, the import goes ahead only on
            // an explicit Yes, and No is the default button.
            var backupError = App.Session.TrySafetyBackup(SafetyReason.BeforeImport);
            if (backupError is not null
                && MessageBox.Show(Window.GetWindow(this),
                       "A safety copy of your vault couldn't be made before the import:\n" + backupError + "\n\nImport anyway?",
                       "Import from CSV", MessageBoxButton.YesNo, MessageBoxImage.Warning, MessageBoxResult.No) != MessageBoxResult.Yes)
            {
                return;
            }
        }

        // New and updated accounts go to the session in a single call.
        App.Session.SaveMany(_plan.NewAccounts.Concat(_plan.UpdatedAccounts));

        // The account total is new plus updated, for example "Imported 5 logins into 3 accounts."
        DoneText.Text = $"Imported {Plural(_plan.LoginsAdded, "login")} into {Plural(_plan.NewAccounts.Count + _plan.UpdatedAccounts.Count, "account")}.";
        // Empties the parsed rows before the importer is dropped, so the file's contents aren't
        // kept in that list.
        _importer.Rows.Clear();
        _importer = null;
        _plan = null;
        ColumnList.ItemsSource = null;
        MapPanel.Visibility = Visibility.Collapsed;
        DonePanel.Visibility = Visibility.Visible;
    }

    // --- Extras ---------------------------------------------------------------------------------

    private void DeleteCsv_Click(object sender, RoutedEventArgs e)
    {
        // Also covers a file that was moved or removed after the import.
        if (_path is null || !File.Exists(_path))
        {
            DeletedText.Text = "The file is already gone.";
            DeletedText.Visibility = Visibility.Visible;
            return;
        }
        var answer = MessageBox.Show(Window.GetWindow(this),
            $"Permanently delete this file?\n\n{_path}\n\nIt won't go to the Recycle Bin and can't be recovered.",
            "Delete CSV file", MessageBoxButton.YesNo, MessageBoxImage.Warning, MessageBoxResult.No);
        if (answer != MessageBoxResult.Yes)
        {
            return;
        }
        try
        {
            // File.Delete removes the file outright, bypassing the Recycle Bin, as the prompt
            // warns.
            File.Delete(_path);
            DeletedText.Text = "Deleted " + Path.GetFileName(_path) + ".";
            // Disabled only on success, so a failed delete can be retried.
            DeleteCsvButton.IsEnabled = false;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            DeletedText.Text = "Couldn't delete it: " + ex.Message;
        }
        DeletedText.Visibility = Visibility.Visible;
    }

    private void Again_Click(object sender, RoutedEventArgs e)
    {
        // Returns to the pick panel; _path and _plan stay as they were until the next successful
        // Load or import replaces them.
        _importer = null;
        ColumnList.ItemsSource = null;
        MapPanel.Visibility = Visibility.Collapsed;
        PickPanel.Visibility = Visibility.Visible;
    }

    private void Back_Click(object sender, RoutedEventArgs e)
    {
        _main.ShowVault();
    }
}
