/*
 * Presents the unlocked vault: a sidebar of filters built from the session's accounts, a searched
 * and name-sorted account list, and a detail pane that switches between AccountDetailView and
 * AccountEditView. Every change is saved through the session, and then Refresh rebuilds the
 * sidebar and the list from Session.Accounts. Changes are made on clones. Trashing sets DeletedAt
 * instead of removing the account, and permanent deletion asks for confirmation first.
 */
using System.Windows;
using DordaTo.Core;

namespace DordaTo.App.Views;

/// <summary>
/// Kind is all, favorites, heading, category or trash, and Shown switches on it. Count is
/// preformatted text. The Categories heading is the only item built with Selectable false.
/// </summary>
public sealed record FilterItem(string Kind, string Category, string Title, string Icon, string Count, bool Selectable = true);

/// <summary>
/// The vault screen every page returns to: filters with counts, search, the accounts of the chosen
/// filter, and the selected account with its actions. Changes go through the session, so
/// Session.Accounts stays what the store holds.
/// </summary>
public partial class VaultView : System.Windows.Controls.UserControl
{
    private static DordaTo.App.Services.Session S => App.Session;
    /// <summary>
    /// One culture-aware, case-insensitive comparer is used for grouping, ordering and matching, so
    /// Work and work are one category.
    /// </summary>
    private static readonly StringComparer Names = StringComparer.CurrentCultureIgnoreCase;
    private readonly MainWindow _main;

    public VaultView(MainWindow main, string? selectId)
    {
        _main = main;
        InitializeComponent();
        LockButton.Visibility = S.CanLock ? Visibility.Visible : Visibility.Collapsed;
        Refresh(selectId);
        Loaded += (_, _) => SearchBox.Focus();
    }

    private FilterItem? CurrentFilter => FilterList.SelectedItem as FilterItem;

    /// <summary>Rebuilds the filters and the list, keeping the chosen filter, and selects
    /// <paramref name="selectId"/> (switching to All or Trash when the filter doesn't show it).</summary>
    private void Refresh(string? selectId = null)
    {
        var live = S.Accounts.Where(a => a.DeletedAt == null).ToList();
        var filters = new List<FilterItem>
        {
            new("all", "", "All accounts", "\uE8F1", live.Count.ToString()),
            new("favorites", "", "Favourites", "\uE734", live.Count(a => a.Favorite).ToString()),
        };
        // Categories are trimmed and grouped ignoring case, so " Work" and "work" become one
        // filter, keyed by the first account's spelling. Blank categories get no filter.
        var categories = live.Where(a => !string.IsNullOrWhiteSpace(a.Category))
            .GroupBy(a => a.Category!.Trim(), Names).OrderBy(g => g.Key, Names).ToList();
        if (categories.Count > 0) filters.Add(new("heading", "", "Categories", "", "", Selectable: false));
        filters.AddRange(categories.Select(g => new FilterItem("category", g.Key, g.Key, "\uE8B7", g.Count().ToString())));
        // Trash counts the stored accounts that are not live: 10 stored and 7 live gives 3.
        filters.Add(new("trash", "", "Trash", "\uE74D", (S.Accounts.Count - live.Count).ToString()));

        var previous = CurrentFilter;
        var target = selectId is null ? null : S.Accounts.FirstOrDefault(a => a.Id == selectId);
        FilterList.ItemsSource = filters;
        // The previous filter is found again by kind and category. If it is gone, for example a
        // category whose last account was trashed, the list falls back to All accounts.
        FilterList.SelectedItem = filters.FirstOrDefault(f => f.Kind == previous?.Kind && Names.Equals(f.Category, previous.Category))
                                  ?? filters[0];
        // A target hidden by the filter or the search clears the search and switches to All or
        // Trash, whichever holds it.
        if (target != null && !Shown().Contains(target))
        {
            SearchBox.Text = "";
            FilterList.SelectedItem = filters.First(f => f.Kind == (target.DeletedAt == null ? "all" : "trash"));
        }
        ShowList(target);
    }

    /// <summary>The accounts of the chosen filter and search, by name.</summary>
    private List<VaultAccount> Shown()
    {
        var f = CurrentFilter;
        // A null filter or any other kind, such as the heading, falls back to all live accounts.
        var accounts = f?.Kind switch
        {
            "trash" => S.Accounts.Where(a => a.DeletedAt != null),
            "favorites" => S.Accounts.Where(a => a.DeletedAt == null && a.Favorite),
            "category" => S.Accounts.Where(a => a.DeletedAt == null && Names.Equals(a.Category?.Trim(), f.Category)),
            _ => S.Accounts.Where(a => a.DeletedAt == null),
        };
        return VaultSearch.Filter(accounts, SearchBox.Text).OrderBy(a => a.Name, Names).ToList();
    }

    private void ShowList(VaultAccount? select = null)
    {
        var shown = Shown();
        AccountList.ItemsSource = shown;
        NoAccounts.Visibility = shown.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        // Null clears the selection, and ShowDetail then rebuilds the pane from whatever is
        // selected.
        AccountList.SelectedItem = select;
        if (select != null) AccountList.ScrollIntoView(select);
        ShowDetail();
    }

    private void Filter_Changed(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
    {
        // Changes with nothing newly selected are ignored.
        if (e.AddedItems.Count > 0) ShowList();
    }

    private void Search_Changed(object sender, System.Windows.Controls.TextChangedEventArgs e)
    {
        ShowList(AccountList.SelectedItem as VaultAccount);
    }

    private void Account_Changed(object sender, System.Windows.Controls.SelectionChangedEventArgs e) => ShowDetail();

    private void ShowDetail()
    {
        // Any open editor is dropped and the lists are enabled again.
        SetEditing(false);
        Detail.Content = AccountList.SelectedItem is VaultAccount a
            ? new AccountDetailView(a, edit: () => Edit(a), delete: () => MoveToTrash(a),
                toggleFavorite: () => Save(a, c => c.Favorite = !c.Favorite),
                restore: () => Save(a, c => c.DeletedAt = null), deleteForever: () => DeleteForever(a))
            : null;
    }

    /// <summary>The lists stay out of reach while the editor is open, so no edit is left behind.</summary>
    private void SetEditing(bool editing) => FilterList.IsEnabled = SearchBox.IsEnabled = AccountList.IsEnabled = !editing;

    private void Edit(VaultAccount a)
    {
        SetEditing(true);
        // Cancelling returns to ShowDetail, which re-enables the lists.
        Detail.Content = new AccountEditView(new ViewModels.AccountEditVm(a), saved => Save(saved), ShowDetail);
    }

    private void New_Click(object sender, RoutedEventArgs e)
    {
        SetEditing(true);
        Detail.Content = new AccountEditView(new ViewModels.AccountEditVm(), saved => Save(saved), ShowDetail);
    }

    private void Save(VaultAccount account)
    {
        // Saves a one-item batch, then reselects the account by id, switching filter if it is no
        // longer shown.
        S.SaveMany([account]);
        Refresh(account.Id);
    }

    /// <summary>Saves a changed copy of the account, so nothing changes if saving fails.</summary>
    private void Save(VaultAccount a, Action<VaultAccount> change)
    {
        var copy = a.Clone();
        change(copy);
        Save(copy);
    }

    private void MoveToTrash(VaultAccount a)
    {
        var copy = a.Clone();
        // DeletedAt is stamped in UTC. Restore sets it back to null, and the account stays in
        // Session.Accounts meanwhile.
        copy.DeletedAt = DateTimeOffset.UtcNow;
        S.SaveMany([copy]);
        Refresh();
        _main.ShowToast($"“{a.Name}” moved to the Trash");
    }

    private void DeleteForever(VaultAccount a)
    {
        // The default button is No, so pressing Enter alone does not delete.
        if (MessageBox.Show(Window.GetWindow(this), $"Delete “{a.Name}” for good?\n\nThis can't be undone.",
                "GalvoNor Vault", MessageBoxButton.YesNo, MessageBoxImage.Warning, MessageBoxResult.No) != MessageBoxResult.Yes)
            return;
        S.DeleteForever(a.Id);
        Refresh();
    }

    private void Generator_Click(object sender, RoutedEventArgs e) => _main.ShowGenerator();
    private void Import_Click(object sender, RoutedEventArgs e) => _main.ShowImport();
    private void Health_Click(object sender, RoutedEventArgs e) => _main.ShowHealth();
    private void Backup_Click(object sender, RoutedEventArgs e) => _main.ShowBackup();
    private void Settings_Click(object sender, RoutedEventArgs e) => _main.ShowSettings();
    private void Lock_Click(object sender, RoutedEventArgs e) => _main.LockNow();
}
