/*
 * Shows a borderless, draggable stopwatch overlay that one key toggles between running from zero
 * and reset to "00:00". A key press reaches the same toggle through two paths, a global keyboard
 * hook and an in-window key handler, and both share isRunning, stopwatch and uiTimer. Every 100 ms
 * the elapsed time is redrawn, and chosen seconds are shown with some digits in the highlight
 * colour. Settings are loaded once, applied to the controls, reapplied after the settings dialog
 * closes, and saved whenever the window moves. A second timer scrolls a few small ellipses upward
 * behind the text.
 */
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using System.Windows.Threading;

namespace PhasmoChrono
{
    public partial class MainWindow : Window
    {
        private DispatcherTimer uiTimer;
        private Stopwatch stopwatch = new Stopwatch();
        private bool isRunning = false;
        /// <summary>
        /// Stays LeftAlt until ApplySettings parses the saved key name.
        /// </summary>
        private Key activationKey = Key.LeftAlt;
        private KeyboardHook keyboardHook = new KeyboardHook();
        private AppSettings settings;
        /// <summary>
        /// Elapsed whole seconds at which UpdateChronoDisplay draws the highlighted layout instead
        /// of plain text.
        /// </summary>
        private readonly HashSet<int> specialSeconds = new HashSet<int> { 5, 7, 20, 25, 60, 90, 180 };

        private readonly Random random = new Random();
        private readonly List<Ellipse> particles = new();
        /// <summary>
        /// Nullable because it is only created once the window has loaded.
        /// </summary>
        private DispatcherTimer? particleTimer;

        public MainWindow()
        {
            InitializeComponent();
            keyboardHook.KeyPressed += GlobalKeyPressed;
            keyboardHook.Start();
            // Settings must be loaded before UpdateChronoDisplay below, which reads HighlightColor
            // on every call.
            settings = AppSettings.Load();
            ApplySettings();

            // Appliquer la position initiale
            if (!double.IsNaN(settings.WindowLeft))
                this.Left = settings.WindowLeft;
            // The position is restored before the LocationChanged handler is attached, so these
            // assignments do not trigger a save themselves.
            if (!double.IsNaN(settings.WindowTop))
                this.Top = settings.WindowTop;

            // Sauvegarde uniquement de la position
            this.LocationChanged += MainWindow_LocationChanged;

            this.Loaded += (s, e) =>
            {
                // This in-window handler and the global hook can both see the same key press while
                // the window has focus, so OnKeyDown acts only when the hook is not installed.
                Keyboard.AddKeyDownHandler(Application.Current.MainWindow, OnKeyDown);
                // Run on Loaded because ActualWidth and ActualHeight are still zero before layout,
                // which would place every particle at the origin.
                StartParticleSystem();
            };

            UpdateChronoDisplay(TimeSpan.Zero);

            // uiTimer only exists from here on, and both key paths call Start and Stop on it.
            InitTimer();
        }

        private void InitTimer()
        {
            uiTimer = new DispatcherTimer
            {
                Interval = TimeSpan.FromMilliseconds(100)
            };
            uiTimer.Tick += UiTimer_Tick;
        }

        private void UiTimer_Tick(object? sender, EventArgs e)
        {
            // The display follows the stopwatch, not the tick count, so late ticks do not add
            // drift.
            UpdateChronoDisplay(stopwatch.Elapsed);
        }

        private void UpdateChronoDisplay(TimeSpan elapsed)
        {
            ChronoText.Inlines.Clear();

            // Minutes is only the minute component (0–59), so past an hour the plain display
            // wraps. For example, 3725 s shows "02:05".
            int totalSeconds = (int)elapsed.TotalSeconds;
            int minutes = elapsed.Minutes;
            int seconds = elapsed.Seconds;

            string minStr = minutes.ToString("D2");
            string secStr = seconds.ToString("D2");

            // Parsed on every tick. An unparseable or non-solid colour falls back to LimeGreen.
            var highlightBrush = ParseBrush(settings.HighlightColor)
                                 ?? Brushes.LimeGreen;

            // The tick is every 100 ms, so a special layout stays visible for about ten ticks
            // until the next whole second.
            if (specialSeconds.Contains(totalSeconds))
            {
                switch (totalSeconds)
                {
                    case 5:
                    case 7:
                        ChronoText.Inlines.Add(new Run("00:0"));
                        // secStr is "05" or "07", so index 1 gives the single digit. The result
                        // reads "00:05" with only the last digit highlighted.
                        ChronoText.Inlines.Add(new Run(secStr[1].ToString())
                        {
                            Foreground = highlightBrush,
                            FontWeight = FontWeights.Bold
                        });
                        break;
                    case 20:
                    case 25:
                        // Shows "00:20" or "00:25" with both second digits highlighted.
                        ChronoText.Inlines.Add(new Run("00:"));
                        ChronoText.Inlines.Add(new Run(secStr)
                        {
                            Foreground = highlightBrush,
                            FontWeight = FontWeights.Bold
                        });
                        break;
                    case 60:
                        // Shows "01:00" with the minute digit and both second digits highlighted.
                        // The strings are fixed, not taken from minStr or secStr.
                        ChronoText.Inlines.Add(new Run("0"));
                        ChronoText.Inlines.Add(new Run("1")
                        {
                            Foreground = highlightBrush,
                            FontWeight = FontWeights.Bold
                        });
                        ChronoText.Inlines.Add(new Run(":"));
                        ChronoText.Inlines.Add(new Run("00")
                        {
                            Foreground = highlightBrush,
                            FontWeight = FontWeights.Bold
                        });
                        break;
                    case 90:
                        // Shows "01:30" with the same highlighted parts as the 60 s case.
                        ChronoText.Inlines.Add(new Run("0"));
                        ChronoText.Inlines.Add(new Run("1")
                        {
                            Foreground = highlightBrush,
                            FontWeight = FontWeights.Bold
                        });
                        ChronoText.Inlines.Add(new Run(":"));
                        ChronoText.Inlines.Add(new Run("30")
                        {
                            Foreground = highlightBrush,
                            FontWeight = FontWeights.Bold
                        });
                        break;
                    case 180:
                        // Shows "03:00", highlighting the "3" and the "00".
                        ChronoText.Inlines.Add(new Run("0"));
                        ChronoText.Inlines.Add(new Run("3")
                        {
                            Foreground = highlightBrush,
                            FontWeight = FontWeights.Bold
                        });
                        ChronoText.Inlines.Add(new Run(":"));
                        ChronoText.Inlines.Add(new Run("00")
                        {
                            Foreground = highlightBrush,
                            FontWeight = FontWeights.Bold
                        });
                        break;
                }
            }
            else
            {
                ChronoText.Inlines.Add(new Run($"{minStr}:{secStr}"));
            }
        }

        private void OnKeyDown(object sender, KeyEventArgs e)
        {
            // Acts only while the hook is not installed, so a press seen by both paths does not
            // toggle twice.
            if (e.Key == activationKey && !keyboardHook.IsInstalled)
            {
                if (!isRunning)
                {
                    // Restart both zeroes and starts the stopwatch, so each run counts from 00:00.
                    stopwatch.Restart();
                    uiTimer.Start();
                    isRunning = true;
                }
                else
                {
                    // réinitialisation : reset + arrêt
                    stopwatch.Reset();
                    uiTimer.Stop();
                    ChronoText.Inlines.Clear();
                    // Redraws "00:00" straight away, since the stopped timer will not tick again.
                    UpdateChronoDisplay(TimeSpan.Zero);
                    isRunning = false;
                }
            }
        }

        private void GlobalKeyPressed(object? sender, Key key)
        {
            if (key == activationKey)
            {
                // Invoke runs the toggle on the window's dispatcher thread, where the stopwatch,
                // timer and text are used, and blocks the caller until it is done.
                Dispatcher.Invoke(() =>
                {
                    if (!isRunning)
                    {
                        stopwatch.Restart();
                        uiTimer.Start();
                        isRunning = true;
                    }
                    else
                    {
                        // réinitialisation : reset + arrêt
                        stopwatch.Reset();
                        uiTimer.Stop();
                        ChronoText.Inlines.Clear();
                        UpdateChronoDisplay(TimeSpan.Zero);
                        isRunning = false;
                    }
                });
            }
        }

        private void OpenSettings_Click(object sender, RoutedEventArgs e)
        {
            // ShowDialog blocks until the dialog closes. ApplySettings then reads this window's
            // settings object again.
            var settingsWindow = new SettingsWindow(settings);
            settingsWindow.ShowDialog();
            ApplySettings();
        }

        private void QuitApp_Click(object sender, RoutedEventArgs e)
        {
            Application.Current.Shutdown();
        }

        public void ApplySettings()
        {
            var background = ParseBrush(settings.BackgroundColor);
            var border = ParseBrush(settings.BorderColor);
            var text = ParseBrush(settings.TextColor);

            if (background != null) OverlayBorder.Background = background;
            if (border != null) OverlayBorder.BorderBrush = border;
            if (text != null) ChronoText.Foreground = text;

            // Looks the font up by family name inside the application's Fonts resource folder, not
            // among installed system fonts.
            ChronoText.FontFamily = new FontFamily(new Uri("pack://application:,,,/"), $"./Fonts/#{settings.FontName}");

            ChronoText.FontSize = settings.FontSize;

            // A relative LogoPath is checked against the process's current directory. If the file
            // is missing, the image from the XAML stays.
            if (System.IO.File.Exists(settings.LogoPath))
                LogoImage.Source = new BitmapImage(new Uri(settings.LogoPath, UriKind.RelativeOrAbsolute));

            // An unknown key name leaves the previous activation key in place.
            if (Enum.TryParse(settings.ActivationKey, out Key parsedKey))
                activationKey = parsedKey;
        }

        /// <summary>
        /// Renvoie null pour une couleur illisible, pour que l'appelant garde sa couleur de repli.
        /// </summary>
        internal static SolidColorBrush? ParseBrush(string color)
        {
            // Only FormatException is caught. "as" also gives null when the converter returns
            // something other than a SolidColorBrush.
            try { return new BrushConverter().ConvertFromString(color) as SolidColorBrush; }
            catch (FormatException) { return null; }
        }

        private void Window_MouseDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            // DragMove needs the left button to be down, hence the check.
            if (e.ChangedButton == System.Windows.Input.MouseButton.Left)
                DragMove();
        }

        private void MainWindow_LocationChanged(object? sender, EventArgs e)
        {
            settings.WindowLeft = this.Left;
            settings.WindowTop = this.Top;
            // A drag raises LocationChanged many times, and each one rewrites the settings file.
            settings.Save();
        }

        /// <summary>
        /// The particle count stays at 15. Particles are recycled by UpdateParticles and never
        /// added or removed afterwards.
        /// </summary>
        private void StartParticleSystem()
        {
            // Créer les particules initiales
            for (int i = 0; i < 15; i++)
                CreateParticle();

            particleTimer = new DispatcherTimer
            {
                Interval = TimeSpan.FromMilliseconds(30) // ~33 fps
            };
            particleTimer.Tick += (s, e) => UpdateParticles();
            particleTimer.Start();
        }

        private void CreateParticle()
        {
            // Next's upper bound is exclusive, so the diameter is 2 to 5 px.
            double size = random.Next(2, 6);
            var p = new Ellipse
            {
                Width = size,
                Height = size,
                Fill = new SolidColorBrush(Color.FromArgb(80, 28, 206, 91)),
                Opacity = 0.5
            };

            Canvas.SetLeft(p, random.NextDouble() * ActualWidth);
            Canvas.SetTop(p, random.NextDouble() * ActualHeight);

            ParticleCanvas.Children.Add(p);
            particles.Add(p);
        }

        private void UpdateParticles()
        {
            foreach (var p in particles)
            {
                double top = Canvas.GetTop(p);
                double moveSpeed = 0.5 + random.NextDouble(); // mouvement variable
                // Each 30 ms tick moves a particle up by 0.5 to 1.5 px, about 33 px per second on
                // average.
                top -= moveSpeed;

                if (top < -10) // réapparition en bas
                {
                    // Wraps a particle that has left the top to just below the bottom edge, at a
                    // new random x.
                    top = ActualHeight + 10;
                    Canvas.SetLeft(p, random.NextDouble() * ActualWidth);
                }

                Canvas.SetTop(p, top);
            }
        }

        protected override void OnClosed(EventArgs e)
        {
            base.OnClosed(e);
            // The hook is stopped when the window closes, so it stops raising GlobalKeyPressed for
            // this window.
            keyboardHook.Stop();
        }

    }
}
