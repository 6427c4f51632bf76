/*
 * Shows one account as a read-only page, filled in the constructor from the VaultAccount. Its
 * buttons only invoke the callbacks the caller passed in, and a null callback makes its button do
 * nothing. An account with DeletedAt set swaps the normal actions for restore and delete-forever,
 * and shows a banner with the purge date.
 */
using System.Linq;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using DordaTo.App.Services;
using DordaTo.Core;

namespace DordaTo.App.Views
{
    public partial class AccountDetailView : UserControl
    {
        private readonly VaultAccount _a;
        private readonly System.Action? _edit, _delete, _toggleFavorite, _restore, _deleteForever;

        public AccountDetailView(VaultAccount a, System.Action? edit = null, System.Action? delete = null,
            System.Action? toggleFavorite = null, System.Action? restore = null, System.Action? deleteForever = null)
        {
            _a = a;
            _edit = edit;
            _delete = delete;
            _toggleFavorite = toggleFavorite;
            _restore = restore;
            _deleteForever = deleteForever;
            InitializeComponent();
            if (a.DeletedAt is { } deleted)
            {
                // Trashed — the same page, but only the ways back out of it on offer.
                NormalActions.Visibility = Visibility.Collapsed;
                TrashActions.Visibility = Visibility.Visible;
                TrashBanner.Visibility = Visibility.Visible;
                // The purge date is the deletion time plus TrashDays, shown in local time. With
                // TrashDays of 30, an entry deleted on 1 March would read 31 March.
                var goes = deleted.AddDays(VaultAccount.TrashDays).ToLocalTime();
                TrashText.Text = $"In the Trash since {deleted.ToLocalTime():d MMM yyyy}. It will be deleted for good on {goes:d MMM yyyy} unless you restore it.";
            }
            Avatar.Background = AvatarBrushConverter.For(a.Name);
            AvatarText.Text = InitialConverter.For(a.Name);
            NameText.Text = a.Name;

            var meta = new System.Collections.Generic.List<string>();
            // Only the parts that are present are added. A host plus two tags gives "example.com
            // ·  #work, #mail", and an empty list hides the line.
            if (Display.Host(a.Website) is { } host) meta.Add(host);
            if (!string.IsNullOrWhiteSpace(a.Category)) meta.Add(a.Category!);
            if (a.Tags.Count > 0) meta.Add(string.Join(", ", a.Tags.Select(t => "#" + t)));
            MetaText.Text = string.Join("  ·  ", meta);
            MetaText.Visibility = meta.Count > 0 ? Visibility.Visible : Visibility.Collapsed;

            // The glyph, the colour and the tooltip all follow the favourite state, and the
            // tooltip text is also used as the button's accessible name.
            FavButton.Content = a.Favorite ? "\uE735" : "\uE734";
            FavButton.SetResourceReference(Control.ForegroundProperty, a.Favorite ? "BrandGoldTextBrush" : "TextFillColorPrimaryBrush");
            FavButton.ToolTip = a.Favorite ? "Remove from favourites" : "Add to favourites";
            AutomationProperties.SetName(FavButton, (string)FavButton.ToolTip);
            // The Open button shows only when Display.OpenableUrl yields a URL; Open_Click checks
            // this again before launching.
            OpenButton.Visibility = Display.OpenableUrl(a.Website) is null ? Visibility.Collapsed : Visibility.Visible;

            LoginList.ItemsSource = a.Logins;
            NoLogins.Visibility = a.Logins.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
            NotesText.Text = a.Notes ?? "";
            // Notes made only of whitespace hide the card, although the text is still set.
            NotesCard.Visibility = string.IsNullOrWhiteSpace(a.Notes) ? Visibility.Collapsed : Visibility.Visible;
            UpdatedText.Text = $"Last changed {a.Updated.ToLocalTime():d MMM yyyy, HH:mm}";
        }

        private void Fav_Click(object sender, RoutedEventArgs e) => _toggleFavorite?.Invoke();
        private void Edit_Click(object sender, RoutedEventArgs e) => _edit?.Invoke();
        private void Delete_Click(object sender, RoutedEventArgs e) => _delete?.Invoke();
        private void Restore_Click(object sender, RoutedEventArgs e) => _restore?.Invoke();
        private void DeleteForever_Click(object sender, RoutedEventArgs e) => _deleteForever?.Invoke();
        private void Open_Click(object sender, RoutedEventArgs e)
        {
            // UseShellExecute hands the address to the system's default handler for that URL.
            if (Display.OpenableUrl(_a.Website) is { } url)
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(url.AbsoluteUri) { UseShellExecute = true });
        }
    }
}
