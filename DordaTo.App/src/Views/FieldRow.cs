/*
 * Builds three code-only controls for the detail and edit views. FieldRow shows a labelled value:
 * each change to its dependency properties calls Refresh, which redraws masking, icons and
 * screen-reader names, and copying from the button or a double-click passes the raw value to
 * MainWindow.CopySecret. StrengthMeter lights four coloured bars plus a text label, from either a
 * password estimate or a bit count. SecretBox keeps a PasswordBox and a TextBox in step with its
 * Secret property; the _syncing flag stops the change events they trigger from echoing back
 * through the other path.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using DordaTo.App.Services;

namespace DordaTo.App.Views;

/// <summary>
/// One labelled value in the detail pane. Secret rows mask by default; copying
/// always works whether or not the value is revealed.
/// </summary>
public sealed class FieldRow : UserControl
{
    public static readonly DependencyProperty LabelProperty =
        DependencyProperty.Register(nameof(Label), typeof(string), typeof(FieldRow),
            new PropertyMetadata("", Changed));

    public static readonly DependencyProperty ValueProperty =
        DependencyProperty.Register(nameof(Value), typeof(string), typeof(FieldRow),
            new PropertyMetadata(null, Changed));

    public static readonly DependencyProperty IsSecretProperty =
        DependencyProperty.Register(nameof(IsSecret), typeof(bool), typeof(FieldRow),
            new PropertyMetadata(false, Changed));

    public string Label { get => (string)GetValue(LabelProperty); set => SetValue(LabelProperty, value); }
    public string Value { get => (string)GetValue(ValueProperty); set => SetValue(ValueProperty, value); }
    public bool IsSecret { get => (bool)GetValue(IsSecretProperty); set => SetValue(IsSecretProperty, value); }

    /// <summary>
    /// Shared by all three FieldRow properties, so a change to any of them redraws the whole row.
    /// </summary>
    private static void Changed(DependencyObject d, DependencyPropertyChangedEventArgs e) => ((FieldRow)d).Refresh();

    private readonly TextBlock _label;
    private readonly TextBlock _value;
    private readonly Button _show;
    private readonly Button _copy;
    /// <summary>
    /// Refresh never clears this, so a revealed row stays revealed when Value or Label changes.
    /// </summary>
    private bool _revealed;

    public FieldRow()
    {
        _label = new TextBlock { VerticalAlignment = VerticalAlignment.Center, TextTrimming = TextTrimming.CharacterEllipsis };
        _value = new TextBlock { VerticalAlignment = VerticalAlignment.Center, TextTrimming = TextTrimming.CharacterEllipsis, FontSize = 14 };
        var iconStyle = (Style)Application.Current.Resources["IconButton"];
        _show = new Button { Style = iconStyle, Content = "\uE890" };
        _copy = new Button { Style = iconStyle, Content = "\uE8C8", ToolTip = "Copy" };
        _show.Click += (_, _) => { _revealed = !_revealed; Refresh(); };
        // Copies the real Value, never the dots; an empty Label falls back to "Value". If the host
        // window is not a MainWindow, the cast yields null and nothing happens.
        _copy.Click += (_, _) =>
            (Window.GetWindow(this) as MainWindow)?.CopySecret(Value, string.IsNullOrEmpty(Label) ? "Value" : Label);
        _label.SetResourceReference(TextBlock.ForegroundProperty, "TextFillColorSecondaryBrush");

        var grid = new Grid { Margin = new Thickness(0, 2, 0, 2), MinHeight = 36 };
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(150) });
        grid.ColumnDefinitions.Add(new ColumnDefinition());
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        Grid.SetColumn(_value, 1);
        Grid.SetColumn(_show, 2);
        Grid.SetColumn(_copy, 3);
        grid.Children.Add(_label);
        grid.Children.Add(_value);
        grid.Children.Add(_show);
        grid.Children.Add(_copy);
        Content = grid;

        // A double-click anywhere on the row copies exactly as the copy button does.
        grid.MouseLeftButtonDown += (_, e) =>
        {
            if (e.ClickCount == 2)
                (Window.GetWindow(this) as MainWindow)?.CopySecret(Value, string.IsNullOrEmpty(Label) ? "Value" : Label);
        };
        // Property-changed callbacks do not fire for default values, so the initial state has to
        // be drawn here.
        Refresh();
    }

    private void Refresh()
    {
        // A null or empty Value collapses the entire row, label included.
        Visibility = string.IsNullOrEmpty(Value) ? Visibility.Collapsed : Visibility.Visible;
        _label.Text = Label;
        var hidden = IsSecret && !_revealed;
        // The dot count hides the real length within a range: a 5-character secret shows 8 dots, a
        // 12-character one 12, a 30-character one 16.
        _value.Text = hidden ? new string('•', Math.Clamp(Value?.Length ?? 0, 8, 16)) : Value;
        _value.FontFamily = IsSecret ? (FontFamily)Application.Current.Resources["MonoFont"] : System.Windows.SystemFonts.MessageFontFamily;
        _show.Visibility = IsSecret ? Visibility.Visible : Visibility.Collapsed;
        _show.Content = _revealed ? "\uED1A" : "\uE890";
        _show.ToolTip = _revealed ? "Hide" : "Show";
        System.Windows.Automation.AutomationProperties.SetName(_show, $"{(_revealed ? "Hide" : "Show")} {Label}");
        System.Windows.Automation.AutomationProperties.SetName(_copy, $"Copy {Label}");
        // Screen readers get the value only when it is visible on screen; otherwise they hear the
        // label with "(hidden)".
        System.Windows.Automation.AutomationProperties.SetName(_value, hidden ? $"{Label} (hidden)" : $"{Label}: {Value}");
    }
}

/// <summary>
/// Strength indicator: four bars plus a named label, never colour alone.
/// </summary>
public sealed class StrengthMeter : UserControl
{
    private readonly Border[] _bars;
    private readonly TextBlock _text;

    public StrengthMeter()
    {
        _bars = new Border[4];
        var panel = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 6, 0, 0) };
        for (int i = 0; i < 4; i++)
        {
            _bars[i] = new Border { Width = 44, Height = 5, CornerRadius = new CornerRadius(2.5), Margin = new Thickness(0, 0, 4, 0) };
            panel.Children.Add(_bars[i]);
        }
        _text = new TextBlock { Margin = new Thickness(10, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center, FontSize = 12 };
        panel.Children.Add(_text);
        Content = panel;
        // Draws the empty state at construction: with an empty password no bars are lit.
        Update("");
    }

    public DordaTo.Core.StrengthResult Update(string password)
    {
        var r = DordaTo.Core.PasswordStrength.Estimate(password);
        // Any non-empty password lights at least one bar. A score of 0 still lights one bar in the
        // score-0 colour, while the empty string lights none.
        Paint(r.Score, string.IsNullOrEmpty(password) ? 0 : Math.Max(1, r.Score), r.Label);
        return r;
    }

    public void ShowBits(double bits)
    {
        int score = DordaTo.Core.PasswordGenerator.StrengthScore(bits);
        // A bit count of zero or less clears both the bars and the label. Otherwise the label
        // joins the generator's strength name with the bit count rounded to a whole number.
        Paint(score, bits <= 0 ? 0 : Math.Max(1, score),
            bits <= 0 ? "" : $"{DordaTo.Core.PasswordGenerator.StrengthLabel(bits)} · about {Math.Round(bits)} bits");
    }

    private void Paint(int score, int lit, string label)
    {
        // Scores 0 to 2 each get their own colour; every other score, including 3 and above, uses
        // the last one.
        System.Windows.Media.Color colour = score switch
        {
            0 => System.Windows.Media.Color.FromRgb(196, 43, 28),
            1 => System.Windows.Media.Color.FromRgb(216, 106, 30),
            2 => System.Windows.Media.Color.FromRgb(201, 162, 39),
            _ => System.Windows.Media.Color.FromRgb(46, 139, 62),
        };
        for (int i = 0; i < 4; i++)
        {
            // Lit bars get a fixed brush. Unlit bars use a resource reference, so they follow
            // theme changes.
            if (i < lit) _bars[i].Background = new System.Windows.Media.SolidColorBrush(colour);
            else _bars[i].SetResourceReference(Border.BackgroundProperty, "ControlStrokeColorDefaultBrush");
        }
        _text.Text = label;
        System.Windows.Automation.AutomationProperties.SetName(this,
            string.IsNullOrEmpty(label) ? "Password strength" : $"Password strength: {label}");
    }
}

/// <summary>
/// Password with show/hide and a strength meter. Binds to a string via Secret.
/// </summary>
public sealed class SecretBox : UserControl
{
    /// <summary>
    /// Binds two-way by default and updates the source on every change, so the bound string follows
    /// each keystroke.
    /// </summary>
    public static readonly DependencyProperty SecretProperty =
        DependencyProperty.Register(nameof(Secret), typeof(string), typeof(SecretBox),
            new FrameworkPropertyMetadata("", FrameworkPropertyMetadataOptions.BindsTwoWayByDefault,
                (d, _) => ((SecretBox)d).PushSecret())
            { DefaultUpdateSourceTrigger = System.Windows.Data.UpdateSourceTrigger.PropertyChanged });

    /// <summary>
    /// Defaults to true. When false, the plain TextBox is always shown and the eye button is
    /// hidden.
    /// </summary>
    public static readonly DependencyProperty MaskedProperty =
        DependencyProperty.Register(nameof(Masked), typeof(bool), typeof(SecretBox),
            new PropertyMetadata(true, (d, _) => ((SecretBox)d).UpdateMode()));

    public static readonly DependencyProperty LabelProperty =
        DependencyProperty.Register(nameof(Label), typeof(string), typeof(SecretBox),
            new PropertyMetadata("", (d, _) => ((SecretBox)d).UpdateNames()));

    public string Secret { get => (string)GetValue(SecretProperty); set => SetValue(SecretProperty, value); }
    public bool Masked { get => (bool)GetValue(MaskedProperty); set => SetValue(MaskedProperty, value); }
    public string Label { get => (string)GetValue(LabelProperty); set => SetValue(LabelProperty, value); }

    public event EventHandler? SecretChanged;

    private readonly PasswordBox _pb;
    private readonly TextBox _tb;
    private readonly Button _eye;
    /// <summary>
    /// Set while one input is being copied into the other and into Secret, so the change events
    /// raised by those writes return early.
    /// </summary>
    private bool _syncing;
    private bool _revealed;

    public SecretBox()
    {
        _pb = new PasswordBox { VerticalContentAlignment = VerticalAlignment.Center };
        _tb = new TextBox { VerticalContentAlignment = VerticalAlignment.Center };
        _eye = new Button
        {
            Style = (Style)Application.Current.Resources["IconButton"],
            Content = "\uE890",
            VerticalAlignment = VerticalAlignment.Center,
        };
        // After toggling, focus moves to whichever box is now visible, so typing continues without
        // another click.
        _eye.Click += (_, _) => { _revealed = !_revealed; UpdateMode(); (_revealed ? (System.Windows.UIElement)_tb : _pb).Focus(); };

        var grid = new Grid();
        grid.ColumnDefinitions.Add(new ColumnDefinition());
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        // Both inputs share column 0 and overlap; UpdateMode collapses one of them.
        grid.Children.Add(_pb);
        grid.Children.Add(_tb);
        Grid.SetColumn(_eye, 1);
        grid.Children.Add(_eye);
        Content = grid;

        _pb.PasswordChanged += (_, _) => FromInput(_pb.Password);
        _tb.TextChanged += (_, _) => FromInput(_tb.Text);
        UpdateMode();
        UpdateNames();
    }

    private void FromInput(string v)
    {
        if (_syncing) return;
        _syncing = true;
        // These writes raise PasswordChanged or TextChanged again, which return at the guard
        // above.
        if (_pb.Password != v) _pb.Password = v;
        if (_tb.Text != v) _tb.Text = v;
        // Setting Secret runs PushSecret, which also returns early because _syncing is still true.
        Secret = v;
        _syncing = false;
        // Raised after the flag is cleared, so handlers may set Secret again without being
        // ignored.
        SecretChanged?.Invoke(this, EventArgs.Empty);
    }

    private void PushSecret()
    {
        if (_syncing) return;
        _syncing = true;
        // A null Secret is shown as an empty string in both boxes.
        string v = Secret ?? "";
        if (_pb.Password != v) _pb.Password = v;
        if (_tb.Text != v) _tb.Text = v;
        _syncing = false;
        SecretChanged?.Invoke(this, EventArgs.Empty);
    }

    private void UpdateMode()
    {
        // Plain text shows when masking is off, or when it is on and the user has pressed the eye
        // button.
        bool show = !Masked || _revealed;
        _tb.Visibility = show ? Visibility.Visible : Visibility.Collapsed;
        _pb.Visibility = show ? Visibility.Collapsed : Visibility.Visible;
        // The monospace font is used only for a masked secret that has been revealed.
        _tb.FontFamily = Masked ? (FontFamily)Application.Current.Resources["MonoFont"]
                                : System.Windows.SystemFonts.MessageFontFamily;
        _eye.Visibility = Masked ? Visibility.Visible : Visibility.Collapsed;
        _eye.Content = _revealed ? "\uED1A" : "\uE890";
        _eye.ToolTip = _revealed ? "Hide" : "Show";
        UpdateNames();
    }

    private void UpdateNames()
    {
        System.Windows.Automation.AutomationProperties.SetName(_pb, Label);
        System.Windows.Automation.AutomationProperties.SetName(_tb, Label);
        System.Windows.Automation.AutomationProperties.SetName(_eye, (_revealed ? "Hide " : "Show ") + Label);
    }

    /// <summary>
    /// Focuses whichever input is currently visible rather than the UserControl itself.
    /// </summary>
    public void Focus() => (_tb.Visibility == Visibility.Visible ? (System.Windows.UIElement)_tb : _pb).Focus();
}
