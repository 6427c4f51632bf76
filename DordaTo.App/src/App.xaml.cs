using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using DordaTo.App.Services;
using DordaTo.App.Views;
using DordaTo.Core;

namespace DordaTo.App
{
    public partial class App : Application
    {
        /// <summary>
        /// Replaced in OnStartup once settings are loaded; the initial value only keeps the
        /// property non-null before then.
        /// </summary>
        public static Session Session { get; private set; } = new(new AppSettings());
        private Mutex? _single;
        private EventWaitHandle? _showSignal;

        /// <summary>The running build, as shown to the user.</summary>
        public static string Version
        {
            get
            {
                var v = typeof(App).Assembly.GetName().Version;
                return v is null ? "0.0.0" : $"{v.Major}.{v.Minor}.{v.Build}";
            }
        }

        protected override void OnStartup(StartupEventArgs e)
        {
            // Only one copy at a time — the vault file is single-user.
            _single = new Mutex(true, "Local\\WelraVan.DordaTo.Single", out bool first);
            // Opened by every copy, first or not, so a later copy can signal this name and the
            // first copy's waiting thread wakes.
            _showSignal = new EventWaitHandle(false, EventResetMode.AutoReset, "Local\\WelraVan.DordaTo.Show");
            if (!first)
            {
                // Auto-reset, so each Set wakes the waiting thread exactly once and the window is
                // brought forward once per extra launch.
                _showSignal.Set();       // ask the running copy to come forward
                Shutdown();
                return;
            }
            DispatcherUnhandledException += OnUiException;
            var settings = AppSettings.Load();
            // Handy for screenshots: set the WHV_THEME environment variable to a theme name.
            if (System.Enum.TryParse(System.Environment.GetEnvironmentVariable("WHV_THEME"), out AppTheme forced))
                settings.Theme = forced;
            // Replaced before any window exists, so every view reads the loaded settings rather
            // than the defaults.
            Session = new Session(settings);
            base.OnStartup(e);
            // Installed after base.OnStartup and before ExtendThemeStyles, because the icon and
            // bump styles are based on the theme's styles and the IconFont resource.
            BrandTheme.Install(this, settings.Theme);
            ExtendThemeStyles();
            var window = new MainWindow();
            MainWindow = window;
            window.Show();

            // A later launch signals us to hop to the front.
            var thread = new Thread(() =>
            {
                // Runs on a background thread, so any window work is marshalled to the dispatcher.
                while (_showSignal.WaitOne())
                    Dispatcher.BeginInvoke(new System.Action(() => (MainWindow as MainWindow)?.BringToFront()));
            })
            { IsBackground = true, Name = "Single instance" };
            thread.Start();
        }

        /// <summary>
        /// Adds an icon-button style: flat, transparent buttons drawn in the icon
        /// font, built on top of the theme's own button style.
        /// </summary>
        private void ExtendThemeStyles()
        {
            var looks = TryFindResource(typeof(System.Windows.Controls.Button)) as Style;
            var icon = new Style(typeof(System.Windows.Controls.Button), looks);
            icon.Setters.Add(new Setter(Control.FontFamilyProperty, Resources["IconFont"]));
            icon.Setters.Add(new Setter(Control.FontSizeProperty, 14.0));
            icon.Setters.Add(new Setter(Control.PaddingProperty, new Thickness(8)));
            icon.Setters.Add(new Setter(FrameworkElement.MarginProperty, new Thickness(4, 0, 0, 0)));
            icon.Setters.Add(new Setter(FrameworkElement.MinWidthProperty, 34.0));
            icon.Setters.Add(new Setter(FrameworkElement.MinHeightProperty, 32.0));
            icon.Setters.Add(new Setter(Control.BackgroundProperty, Brushes.Transparent));
            icon.Setters.Add(new Setter(Control.BorderThicknessProperty, new Thickness(0)));
            Resources["IconButton"] = icon;

            Bump(typeof(System.Windows.Controls.Button), new Thickness(0, 0, 8, 0), new Thickness(14, 7, 14, 7));
            Bump(typeof(System.Windows.Controls.CheckBox), new Thickness(0, 4, 0, 4));
            Bump(typeof(System.Windows.Controls.RadioButton), new Thickness(0, 4, 0, 4));
        }

        private void OnUiException(object sender, System.Windows.Threading.DispatcherUnhandledExceptionEventArgs e)
        {
            // Marking it handled keeps the app running after the message instead of terminating.
            e.Handled = true;
            MessageBox.Show(MainWindow, "Something went wrong: " + e.Exception.Message,
                "GalvoNor Vault", MessageBoxButton.OK, MessageBoxImage.Warning);
        }

        protected override void OnExit(ExitEventArgs e)
        {
            // Clears before locking, so a copied secret does not outlive the process.
            SecureClipboard.ClearIfOurs();
            Session.Lock();
            // Second copies shut down without owning the mutex, so the release is allowed to throw
            // and the exception is ignored.
            try { _single?.ReleaseMutex(); } catch { }
            base.OnExit(e);
        }

        /// <summary>
        /// Layers a margin, and optionally a padding, over the theme's style
        /// for the given control type and makes it that type's default style.
        /// </summary>
        private void Bump(System.Type type, Thickness margin, Thickness? padding = null)
        {
            var looks = TryFindResource(type) as Style;
            var style = new Style(type, looks);
            style.Setters.Add(new Setter(FrameworkElement.MarginProperty, margin));
            if (padding is Thickness p)
                style.Setters.Add(new Setter(Control.PaddingProperty, p));
            // Keyed by the type, so it replaces the implicit style for every control of that type
            // in the app.
            Resources[type] = style;
        }
    }
}
