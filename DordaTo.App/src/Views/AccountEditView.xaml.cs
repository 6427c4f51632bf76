/*
 * Hosts the editor for one vault account, bound to an AccountEditVm, and reports the outcome only
 * through the save and cancel callbacks its creator passes in. Saving needs a name that isn't
 * blank, then hands the view model's ToModel result to the save callback. Cancelling asks for
 * confirmation only when something would be lost. For a new record that means a name or a
 * non-blank login; for an existing record it means a serialized JSON comparison against the stored
 * account. Login and field buttons find their target through the clicked element's DataContext.
 */
using System;
using System.Linq;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using DordaTo.App.ViewModels;
using DordaTo.Core;

namespace DordaTo.App.Views;

public partial class AccountEditView : UserControl
{
    private readonly AccountEditVm _vm;
    private readonly Action<VaultAccount> _save;
    private readonly Action _cancel;

    public AccountEditView(AccountEditVm vm, Action<VaultAccount> save, Action cancel)
    {
        _vm = vm; _save = save; _cancel = cancel;
        InitializeComponent();
        DataContext = vm;
        Heading.Text = vm.IsNew ? "New account" : "Edit account";
        // Category suggestions are the trimmed, non-empty categories of every session account,
        // deduplicated and sorted case-insensitively in the current culture, so "Work" and " work
        // " appear once under the first spelling met.
        CategoryBox.ItemsSource = App.Session.Accounts.Select(a => a.Category?.Trim()).Where(c => !string.IsNullOrEmpty(c))
            .Distinct(StringComparer.CurrentCultureIgnoreCase).OrderBy(c => c, StringComparer.CurrentCultureIgnoreCase).ToList();

        // Ctrl+S saves; Esc cancels — unless the category dropdown is open.
        InputBindings.Add(new KeyBinding(new RelayCommand(Save), Key.S, ModifierKeys.Control));
        // While the dropdown is open, Esc is left unhandled here so the combo box can close itself
        // instead of the editor cancelling.
        PreviewKeyDown += (_, e) => { if (e.Key == Key.Escape && !CategoryBox.IsDropDownOpen) { e.Handled = true; Cancel(); } };
        Loaded += (_, _) => { NameBox.Focus(); NameBox.SelectAll(); };
    }

    private void Save_Click(object sender, RoutedEventArgs e) => Save();
    private void Cancel_Click(object sender, RoutedEventArgs e) => Cancel();

    private void Save()
    {
        // A blank or whitespace-only name blocks saving: the error is shown, and the view scrolls
        // to the top and focuses the name box so the user sees both.
        if (string.IsNullOrWhiteSpace(_vm.Name)) { NameError.Visibility = Visibility.Visible; Scroller.ScrollToTop(); NameBox.Focus(); return; }
        _save(_vm.ToModel());
    }

    private void Cancel()
    {
        var hasChanges = _vm.IsNew
            ? !string.IsNullOrWhiteSpace(_vm.Name) || _vm.Logins.Any(l => !l.IsBlank)
            : HasChanges();
        if (hasChanges && MessageBox.Show(Window.GetWindow(this), "Discard your changes?", "GalvoNor Vault",
            MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.No) != MessageBoxResult.Yes) return;
        _cancel();
    }

    /// <summary>Is the edited record different from the stored one? Compared as serialized
    /// JSON so every change counts.</summary>
    private bool HasChanges()
    {
        // The record is looked up by Id; if no stored account has that Id, it counts as changed.
        var original = App.Session.Accounts.FirstOrDefault(a => a.Id == _vm.ToModel().Id);
        if (original == null) return true;
        var edited = _vm.ToModel();
        // Fields that are stamped on each build are copied from the original, so that they alone
        // never count as a change.
        edited.Updated = original.Updated;                 // a timestamp alone is not a change
        // Zip pairs logins by position and stops at the shorter list; a stamp is copied only where
        // the paired Ids match, so added, removed or reordered logins still differ.
        foreach (var (l, o) in edited.Logins.Zip(original.Logins))
            if (l.Id == o.Id) l.PasswordChanged = o.PasswordChanged;
        return JsonSerializer.Serialize(edited) != JsonSerializer.Serialize(original);
    }

    // --- logins -----------------------------------------------------------------------------

    private void AddLogin_Click(object sender, RoutedEventArgs e)
    {
        _vm.AddLogin();
        // The scroll is deferred to Loaded priority so the new login's row is laid out first;
        // scrolling at once could stop short of it.
        Dispatcher.BeginInvoke(new Action(Scroller.ScrollToBottom), DispatcherPriority.Loaded);
    }

    private void RemoveLogin_Click(object sender, RoutedEventArgs e)
    {
        if ((sender as FrameworkElement)?.DataContext is not LoginEditVm login) return;
        if (!login.IsBlank) // nothing would be lost by dropping a blank login silently
        {
            var name = string.IsNullOrWhiteSpace(login.Label) ? "(no label)" : login.Label;
            if (MessageBox.Show(Window.GetWindow(this), $"Remove the login “{name}”?\n\nIt's removed when you save.",
                "GalvoNor Vault", MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.No) != MessageBoxResult.Yes)
                return;
        }
        _vm.Logins.Remove(login);
    }

    private void Generate_Click(object sender, RoutedEventArgs e)
    {
        if ((sender as FrameworkElement)?.DataContext is not LoginEditVm login) return;
        var dlg = new GeneratorDialog { Owner = Window.GetWindow(this) };
        // Nothing happens if the dialog was cancelled, gave no result, or the session locked while
        // it was open.
        if (dlg.ShowDialog() != true || dlg.Result is not { } pw || !App.Session.IsUnlocked) return;
        // The prompt appears only when an existing, different password would be overwritten.
        if (!string.IsNullOrEmpty(login.Password) && login.Password != pw &&
            MessageBox.Show(Window.GetWindow(this), "Replace the current password? The old one is kept in this login's password history when you save.",
                "GalvoNor Vault", MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.Yes) != MessageBoxResult.Yes)
            return;
        login.Password = pw;
    }

    private void AddField_Click(object sender, RoutedEventArgs e)
    {
        if ((sender as FrameworkElement)?.DataContext is LoginEditVm login) login.Fields.Add(new FieldEditVm());
    }

    private void RemoveField_Click(object sender, RoutedEventArgs e)
    {
        if ((sender as FrameworkElement)?.DataContext is not FieldEditVm field) return;
        // The field's owning login is unknown, so each login is tried in turn until one removes
        // it.
        foreach (var login in _vm.Logins)
            if (login.Fields.Remove(field)) break;
    }
}
