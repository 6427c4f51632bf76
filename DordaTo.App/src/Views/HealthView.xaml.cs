/*
 * Analyses every session account once, when the view is built. It shows the score and counts and
 * lists each login with issues, naming only its flagged problems. Clicking a row opens the vault
 * at that account, while Escape and Back return to the vault.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using DordaTo.Core;

namespace DordaTo.App.Views;

/// <summary>A row in the password health list.</summary>
public sealed record HealthRow(string AccountId, string AccountName, string LoginLabel, string Problems);

/// <summary>Password health: weak, reused and stale logins in one list.</summary>
public partial class HealthView : System.Windows.Controls.UserControl
{
    private readonly MainWindow _main;

    public HealthView(MainWindow main)
    {
        _main = main;
        InitializeComponent();
        PreviewKeyDown += (_, e) => { if (e.Key == Key.Escape) { e.Handled = true; _main.ShowVault(null); } };

        var report = PasswordHealth.Analyze(App.Session.Accounts, null);
        // A dash stands in for the score when no passwords were checked.
        ScoreText.Text = report.Checked == 0 ? "–" : report.Score + "%";
        WeakText.Text = report.Weak.ToString();
        ReusedText.Text = report.Reused.ToString();
        OldText.Text = report.Old.ToString();

        var rows = report.WithIssues.Select(i => new HealthRow(
            i.Account.Id, i.Account.Name, i.Login.Label, Describe(i))).ToList();
        IssueList.ItemsSource = rows;
        // The empty message tells apart having no passwords from having passwords that all passed.
        if (rows.Count == 0)
        {
            ListHeader.Visibility = Visibility.Collapsed;
            AllGood.Visibility = Visibility.Visible;
            AllGood.Text = report.Checked == 0
                ? "There are no saved passwords to check yet."
                : $"All {report.Checked} passwords look good. Nice work.";
        }
    }

    /// <summary>Only say what is actually wrong.</summary>
    static string Describe(LoginHealth i)
    {
        var parts = new List<string>();
        if (i.Issues.HasFlag(HealthIssue.Weak)) parts.Add(i.Strength.Label.ToLowerInvariant() + " password");
        if (i.Issues.HasFlag(HealthIssue.Reused)) parts.Add($"same password used for {i.ReuseCount} logins");
        // Months are whole 30-day blocks, so 59 days reads as 1 month.
        if (i.Issues.HasFlag(HealthIssue.Old)) parts.Add($"unchanged for {i.AgeDays / 30} months");
        var text = string.Join(" · ", parts);
        // This needs at least one flag set, so that the joined text is not empty.
        return char.ToUpperInvariant(text[0]) + text[1..];
    }

    private void Open_Click(object sender, RoutedEventArgs e)
    {
        if ((sender as FrameworkElement)?.DataContext is HealthRow row)
            _main.ShowVault(row.AccountId);
    }

    private void Back_Click(object sender, RoutedEventArgs e) => _main.ShowVault(null);
}
