/*
 * Two WPF controls share the saved generator options. GeneratorPanel loads those options into its
 * controls. Each later change is written back into the same options object, the settings are
 * saved, and a new password and strength reading are produced. GeneratorView hosts one panel, adds
 * each copied password to the session history and redraws that list.
 */
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using DordaTo.Core;

namespace DordaTo.App.Views;

/// <summary>The password generator panel.</summary>
public partial class GeneratorPanel : UserControl
{
    /// <summary>
    /// This is the options object from the session settings; the handlers edit it in place and then
    /// save the settings.
    /// </summary>
    private readonly GeneratorOptions _o;
    /// <summary>
    /// Stays true while the constructor fills the controls, so the change handlers those
    /// assignments raise return early.
    /// </summary>
    private bool _loading = true;

    /// <summary>Fired after the user copies what is currently generated.</summary>
    public event Action<string>? Copied;

    /// <summary>The password currently shown in the field.</summary>
    public string Current => Output.Text;

    public GeneratorPanel()
    {
        InitializeComponent();
        _o = App.Session.Settings.Generator;

        ModeChars.IsChecked = _o.Mode == GeneratorMode.Characters;
        ModeWords.IsChecked = _o.Mode == GeneratorMode.Passphrase;
        // The slider is moved no higher than 64, while the box shows the full length; a saved 100
        // puts the slider at 64 and the box at 100.
        LengthSlider.Value = Math.Min(_o.Length, 64);
        LengthBox.Text = _o.Length.ToString();
        Upper.IsChecked = _o.Upper;
        Lower.IsChecked = _o.Lower;
        Digits.IsChecked = _o.Digits;
        Symbols.IsChecked = _o.Symbols;
        AvoidAmbiguous.IsChecked = _o.AvoidAmbiguous;
        ExcludeBox.Text = _o.Exclude;
        WordsSlider.Value = _o.Words;
        // Selects the item whose Tag equals the saved separator, or the first item if none
        // matches.
        SeparatorBox.SelectedItem = SeparatorBox.Items.Cast<ComboBoxItem>()
            .FirstOrDefault(i => (string)i.Tag == _o.Separator) ?? SeparatorBox.Items[0];
        Capitalize.IsChecked = _o.Capitalize;
        AddNumber.IsChecked = _o.AddNumber;
        _loading = false;

        Unloaded += (_, _) => Output.Text = ""; // never keep it across dialogs
        PreviewKeyDown += (_, e) =>
        {
            if (e.Key == Key.F5) { Generate(); e.Handled = true; }
        };

        Generate();
    }

    void Option_Changed(object sender, RoutedEventArgs e)
    {
        if (_loading) return;
        Read();
        Generate();
    }

    void Length_Changed(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        if (_loading) return;
        // Truncates the slider value into the box first, because Read takes the length from the
        // box.
        LengthBox.Text = ((int)LengthSlider.Value).ToString();
        Read();
        Generate();
    }

    void LengthBox_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter) { LengthBox_Commit(sender, e); e.Handled = true; }
    }

    void LengthBox_Commit(object sender, RoutedEventArgs e)
    {
        // Text that does not parse keeps the current length; a number that parses is clamped to
        // the generator's bounds.
        var num = int.TryParse(LengthBox.Text, out var l) ? Math.Clamp(l, PasswordGenerator.MinLength, PasswordGenerator.MaxLength) : _o.Length;
        LengthBox.Text = num.ToString();
        // Without this guard, moving the slider would raise Length_Changed and overwrite a typed
        // 100 with the slider's capped 64.
        _loading = true;
        LengthSlider.Value = Math.Min(num, 64);
        _loading = false;
        _o.Length = num;
        Save();
        Generate();
    }

    void Read()
    {
        _o.Mode = ModeWords.IsChecked == true ? GeneratorMode.Passphrase : GeneratorMode.Characters;
        if (int.TryParse(LengthBox.Text, out var len))
            _o.Length = Math.Clamp(len, PasswordGenerator.MinLength, PasswordGenerator.MaxLength);
        _o.Upper = Upper.IsChecked == true;
        _o.Lower = Lower.IsChecked == true;
        _o.Digits = Digits.IsChecked == true;
        _o.Symbols = Symbols.IsChecked == true;
        _o.AvoidAmbiguous = AvoidAmbiguous.IsChecked == true;
        _o.Exclude = ExcludeBox.Text;
        _o.Words = (int)WordsSlider.Value;
        _o.Separator = (SeparatorBox.SelectedItem as ComboBoxItem)?.Tag as string ?? "-";
        _o.Capitalize = Capitalize.IsChecked == true;
        _o.AddNumber = AddNumber.IsChecked == true;
        Save();
    }

    static void Save()
    {
        try { App.Session.Settings.Save(null); } catch { /* non-fatal */ }
    }

    public void Generate()
    {
        var words = _o.Mode == GeneratorMode.Passphrase;
        CharsPanel.Visibility = words ? Visibility.Collapsed : Visibility.Visible;
        WordsPanel.Visibility = words ? Visibility.Visible : Visibility.Collapsed;
        WordsText.Text = _o.Words.ToString();

        // Only character mode needs a character set; with none chosen, the output is cleared and
        // the meter shows zero bits.
        if (!words && PasswordGenerator.Sets(_o).Count == 0)
        {
            Output.Text = "";
            Error.Text = "Choose at least one type of character.";
            Error.Visibility = Visibility.Visible;
            Meter.ShowBits(0);
            return;
        }
        Error.Visibility = Visibility.Collapsed;
        Output.Text = PasswordGenerator.Generate(_o);
        Meter.ShowBits(PasswordGenerator.EntropyBits(_o));
    }

    void Regenerate_Click(object sender, RoutedEventArgs e) => Generate();

    void Copy_Click(object sender, RoutedEventArgs e)
    {
        if (Output.Text.Length == 0) return;
        ((Window.GetWindow(this) as MainWindow) ?? Application.Current.MainWindow as MainWindow)?.CopySecret(Output.Text, "Password");
        Copied?.Invoke(Output.Text);
    }
}

/// <summary>The standalone generator screen with a history of what was copied.</summary>
public partial class GeneratorView : UserControl
{
    private readonly MainWindow _main;

    public GeneratorView(MainWindow main)
    {
        _main = main;
        InitializeComponent();
        Panel.Copied += pw => { App.Session.RememberGenerated(pw); RefreshHistory(); };
        PreviewKeyDown += (_, e) => { if (e.Key == Key.Escape) { e.Handled = true; _main.ShowVault(null); } };
        RefreshHistory();
    }

    void RefreshHistory()
    {
        var rows = App.Session.GeneratedHistory
            .Select(g => new { When = g.Item2.ToString("HH:mm:ss"), Password = g.Item1 })
            .ToList();
        HistoryList.ItemsSource = rows;
        NoHistory.Visibility = rows.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
    }

    private void Back_Click(object sender, RoutedEventArgs e) => _main.ShowVault(null);
}
