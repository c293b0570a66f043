/*
 * Lets the user edit the application settings on a copy, then writes them back only when the user
 * saves. The constructor deep-copies the given AppSettings into settingsTemp. Each picker handler
 * writes into that copy and refreshes its preview, and most also push the value straight onto the
 * main window's overlay so the change shows at once. Save_Click copies the edited fields into the
 * caller's object, saves it to disk and asks the main window to reapply it. A help window opens
 * once this window has loaded and follows it, 10 px to its right, as it is dragged.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Microsoft.Win32;
using System.Windows.Input;
using System.Diagnostics;

namespace PhasmoChrono
{
    public partial class SettingsWindow : Window
    {
        /// <summary>
        /// The caller's object; only Save_Click writes to it, so closing without saving leaves its
        /// values as they were.
        /// </summary>
        private AppSettings settingsOriginal; // référence à l'objet original
        private AppSettings settingsTemp;     // objet temporaire pour modification avant sauvegarde
        /// <summary>
        /// Set by ChangeKey_Click; SettingsWindow_KeyDown ignores keys unless it is true.
        /// </summary>
        private bool isWaitingForKey = false; // en attente de la touche d'activation
        /// <summary>
        /// Stays null until SettingsWindow_Loaded runs, which is why the handlers below check it
        /// before use.
        /// </summary>
        private HelpWindow helpWindow;
        public SettingsWindow(AppSettings appSettings)
        {
            InitializeComponent();

            // Référence à l'objet original
            settingsOriginal = appSettings;

            // clone profond
            var jsonOptions = new JsonSerializerOptions { NumberHandling = System.Text.Json.Serialization.JsonNumberHandling.AllowNamedFloatingPointLiterals };
            // A JSON round trip yields a separate object, so edits to settingsTemp do not reach
            // the original. AllowNamedFloatingPointLiterals lets NaN or Infinity in a
            // floating-point property be written and read back instead of throwing.
            settingsTemp = JsonSerializer.Deserialize<AppSettings>(JsonSerializer.Serialize(appSettings, jsonOptions), jsonOptions);

            // Fills the colour previews, logo, key and size from the copy; the font list is built
            // and selected separately just after.
            ApplyTempSettingsToUI();
            LoadAvailableFonts();

            //gere l'endroit d'affichage de la fenetre d'aide contextuelle
            this.Loaded += SettingsWindow_Loaded;
            this.LocationChanged += SettingsWindow_LocationChanged;
        }
        private void SettingsWindow_Loaded(object sender, RoutedEventArgs e) //pour chargement de la fenetre d'aide contextuelle
        {
            helpWindow = new HelpWindow();
            // As an owned window it stays above this one and is closed by WPF when this window
            // closes.
            helpWindow.Owner = this;
            helpWindow.WindowStartupLocation = WindowStartupLocation.Manual;

            // placer juste à droite de la fenêtre settings
            helpWindow.Left = this.Left + this.Width + 10; // 10 px de marge
            helpWindow.Top = this.Top;

            helpWindow.Show();
        }
        /// <summary>
        /// Pushes settingsTemp into the controls. The logo is loaded only when the path names an
        /// existing file; otherwise the previous preview stays.
        /// </summary>
        private void ApplyTempSettingsToUI()
        {
            // Couleurs
            if (BackgroundColorPreview != null)
                BackgroundColorPreview.Fill = MainWindow.ParseBrush(settingsTemp.BackgroundColor);

            if (BorderColorPreview != null)
                BorderColorPreview.Fill = MainWindow.ParseBrush(settingsTemp.BorderColor);

            if (TextColorPreview != null)
                TextColorPreview.Fill = MainWindow.ParseBrush(settingsTemp.TextColor);

            if (HighlightColorPreview != null)
                HighlightColorPreview.Fill = MainWindow.ParseBrush(settingsTemp.HighlightColor);

            // Logo
            if (!string.IsNullOrWhiteSpace(settingsTemp.LogoPath) && File.Exists(settingsTemp.LogoPath))
                LogoPreview.Source = new System.Windows.Media.Imaging.BitmapImage(new Uri(settingsTemp.LogoPath, UriKind.RelativeOrAbsolute));

            // Touche
            ChangeKeyButton.Content = settingsTemp.ActivationKey.ToUpper();

            // Taille
            foreach (ComboBoxItem item in SizeComboBox.Items)
            {
                // Matches by text, so FontSize 24 selects the item whose content is "24"; with no
                // matching item the current selection is kept. Selecting an item raises
                // SizeComboBox_SelectionChanged.
                if (item.Content?.ToString() == settingsTemp.FontSize.ToString())
                {
                    SizeComboBox.SelectedItem = item;
                    break;
                }
            }
        }
        private void LoadAvailableFonts()
        {
            try
            {
                // Lists the font families embedded as application resources under the Fonts
                // folder.
                var fonts = Fonts.GetFontFamilies(new Uri("pack://application:,,,/"), "./Fonts/");
                foreach (var font in fonts)
                {
                    // A family source ends in "#" plus the family name, so "./Fonts/#Foo" gives
                    // "Foo".
                    var name = font.Source.Split('#').Last();
                    // Skips names already listed, whether declared in XAML or seen in an earlier
                    // font file of the same family.
                    if (!FontComboBox.Items.OfType<ComboBoxItem>().Any(i => i.Content?.ToString() == name))
                    {
                        FontComboBox.Items.Add(new ComboBoxItem { Content = name });
                    }
                }

                // Sélection actuelle
                foreach (ComboBoxItem item in FontComboBox.Items)
                {
                    // If the saved FontName is not listed, nothing is selected.
                    if (item.Content?.ToString() == settingsTemp.FontName)
                    {
                        FontComboBox.SelectedItem = item;
                        break;
                    }
                }
            }
            catch (Exception ex)
            {
                // A failure only shows a warning; the window stays open with whatever fonts were
                // added.
                MessageBox.Show("Erreur chargement des polices : " + ex.Message, "Erreur", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }

        // Couleurs temporaires uniquement
        private void ChangeBackgroundColor_Click(object sender, RoutedEventArgs e)
        {
            // The WinForms colour dialog is disposable, hence the using block.
            using (var dialog = new System.Windows.Forms.ColorDialog())
            {
                // Opens the dialog on the colour currently shown in the preview.
                if (BackgroundColorPreview?.Fill is SolidColorBrush backgroundBrush)
                {
                    dialog.Color = System.Drawing.Color.FromArgb(
                            backgroundBrush.Color.A,
                            backgroundBrush.Color.R,
                            backgroundBrush.Color.G,
                            backgroundBrush.Color.B
                        );
                }
                if (dialog.ShowDialog() == System.Windows.Forms.DialogResult.OK)
                {
                    var c = System.Windows.Media.Color.FromArgb(dialog.Color.A, dialog.Color.R, dialog.Color.G, dialog.Color.B);
                    // Only red, green and blue are stored, as "#RRGGBB"; alpha is dropped. R 18, G
                    // 52, B 86 gives "#123456".
                    settingsTemp.BackgroundColor = $"#{c.R:X2}{c.G:X2}{c.B:X2}";
                    if (BackgroundColorPreview != null)
                        BackgroundColorPreview.Fill = new SolidColorBrush(c);

                    // Shows the colour on the overlay at once, before any save.
                    if (Application.Current.MainWindow is MainWindow main)
                        main.OverlayBorder.Background = new SolidColorBrush(c);
                }
            }
        }
        private void ChangeBorderColor_Click(object sender, RoutedEventArgs e)
        {
            using (var dialog = new System.Windows.Forms.ColorDialog())
            {
                if (BorderColorPreview?.Fill is SolidColorBrush borderBrush)
                {
                    dialog.Color = System.Drawing.Color.FromArgb(
                            borderBrush.Color.A,
                            borderBrush.Color.R,
                            borderBrush.Color.G,
                            borderBrush.Color.B
                        );
                }
                if (dialog.ShowDialog() == System.Windows.Forms.DialogResult.OK)
                {
                    var c = System.Windows.Media.Color.FromArgb(dialog.Color.A, dialog.Color.R, dialog.Color.G, dialog.Color.B);
                    settingsTemp.BorderColor = $"#{c.R:X2}{c.G:X2}{c.B:X2}";
                    if (BorderColorPreview != null)
                        BorderColorPreview.Fill = new SolidColorBrush(c);

                    if (Application.Current.MainWindow is MainWindow main)
                        main.OverlayBorder.BorderBrush = new SolidColorBrush(c);
                }
            }
        }
        private void ChangeTextColor_Click(object sender, RoutedEventArgs e)
        {
            using (var dialog = new System.Windows.Forms.ColorDialog())
            {
                // Unlike the two handlers above, the dialog is not seeded with the current colour.
                if (dialog.ShowDialog() == System.Windows.Forms.DialogResult.OK)
                {
                    var c = System.Windows.Media.Color.FromArgb(dialog.Color.A, dialog.Color.R, dialog.Color.G, dialog.Color.B);
                    settingsTemp.TextColor = $"#{c.R:X2}{c.G:X2}{c.B:X2}";
                    TextColorPreview.Fill = new SolidColorBrush(c);

                    if (Application.Current.MainWindow is MainWindow main)
                        main.ChronoText.Foreground = new SolidColorBrush(c);
                }
            }
        }
        private void ChangeHighlightColor_Click(object sender, RoutedEventArgs e) //meme chose pour la couleur trouvee
        {
            using (var dialog = new System.Windows.Forms.ColorDialog())
            {
                if (dialog.ShowDialog() == System.Windows.Forms.DialogResult.OK)
                {
                    var c = System.Windows.Media.Color.FromArgb(dialog.Color.A, dialog.Color.R, dialog.Color.G, dialog.Color.B);
                    // Only the copy and the preview change here; the overlay gets this colour
                    // through ApplySettings after a save.
                    settingsTemp.HighlightColor = $"#{c.R:X2}{c.G:X2}{c.B:X2}";
                    HighlightColorPreview.Fill = new SolidColorBrush(c);
                }
            }
        }
        private void ChangeLogo_Click(object sender, RoutedEventArgs e)
        {
            // Limits the picker to PNG, JPEG and BMP files.
            var dialog = new OpenFileDialog { Filter = "Images|*.png;*.jpg;*.jpeg;*.bmp" };
            if (dialog.ShowDialog() == true)
            {
                settingsTemp.LogoPath = dialog.FileName;
                LogoPreview.Source = new System.Windows.Media.Imaging.BitmapImage(new Uri(dialog.FileName));

                // The overlay reuses the same image source as the preview.
                if (Application.Current.MainWindow is MainWindow main)
                    main.LogoImage.Source = LogoPreview.Source;
            }
        }
        private void ChangeKey_Click(object sender, RoutedEventArgs e)
        {
            ChangeKeyButton.Content = "Appuyez sur une touche...";
            // Puts the window in capture mode; the next key pressed in this window becomes the
            // activation key.
            isWaitingForKey = true;
            // Retiré d'abord : plusieurs clics n'attachent qu'un seul handler
            this.KeyDown -= SettingsWindow_KeyDown;
            this.KeyDown += SettingsWindow_KeyDown;
        }
        private void SettingsWindow_KeyDown(object sender, System.Windows.Input.KeyEventArgs e)
        {
            // Also guards against a key arriving after capture ended.
            if (!isWaitingForKey) return;

            // Stores the Key enum name, for example "F5" for Key.F5. Alt arrives as Key.System,
            // with the real key in SystemKey.
            var key = e.Key == Key.System ? e.SystemKey : e.Key;
            settingsTemp.ActivationKey = key.ToString();
            ChangeKeyButton.Content = key.ToString().ToUpper();

            // Capture takes one key only, then the handler detaches until the button is clicked
            // again.
            isWaitingForKey = false;
            this.KeyDown -= SettingsWindow_KeyDown;
        }
        private void FontComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (FontComboBox.SelectedItem is ComboBoxItem item && item.Content is string fontName)
            {
                settingsTemp.FontName = fontName;
                // Builds the same pack URI plus "#" form that LoadAvailableFonts read the names
                // from, so only embedded fonts resolve.
                var newFont = new FontFamily(new Uri("pack://application:,,,/"), "./Fonts/#" + fontName);

                if (Application.Current.MainWindow is MainWindow main)
                    main.ChronoText.FontFamily = newFont;
            }
        }
        private void SizeComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Items whose text is not an integer are ignored.
            if (SizeComboBox.SelectedItem is ComboBoxItem item &&
                int.TryParse(item.Content?.ToString(), out int size))
            {
                settingsTemp.FontSize = size;

                if (Application.Current.MainWindow is MainWindow main)
                    main.ChronoText.FontSize = size;
            }
        }
        /// <summary>
        /// Copies the eight edited fields one by one; any other AppSettings property in
        /// settingsTemp is not carried over.
        /// </summary>
        private void Save_Click(object sender, RoutedEventArgs e)
        {
            // Copier temp dans original
            settingsOriginal.BackgroundColor = settingsTemp.BackgroundColor;
            settingsOriginal.BorderColor = settingsTemp.BorderColor;
            settingsOriginal.TextColor = settingsTemp.TextColor;
            settingsOriginal.FontName = settingsTemp.FontName;
            settingsOriginal.FontSize = settingsTemp.FontSize;
            settingsOriginal.LogoPath = settingsTemp.LogoPath;
            settingsOriginal.ActivationKey = settingsTemp.ActivationKey;
            settingsOriginal.HighlightColor = settingsTemp.HighlightColor;
            // Sauvegarde sur disque
            settingsOriginal.Save();

            if (Application.Current.MainWindow is MainWindow mainWindow)
            {
                // Reapplies the saved values to the overlay, including the highlight colour, which
                // is not pushed live.
                mainWindow.ApplySettings();
            }
            Close();
        }
        private void Close_Click(object sender, RoutedEventArgs e)
        {
            // The help window may still be null if this window never finished loading.
            helpWindow?.Close();
            Close();
        }
        private void Reset_Click(object sender, RoutedEventArgs e)
        {
            // Replaces the copy with defaults; the original is untouched until a save.
            settingsTemp = new AppSettings(); // réinitialise avec des valeurs par défaut

            // Colours reach only the previews here. The size reaches the overlay because selecting
            // it raises SizeComboBox_SelectionChanged. The font is reselected in the list (none if
            // it is not embedded) and applied to the overlay below.
            ApplyTempSettingsToUI();  // met à jour la fenêtre sans fermer
            FontComboBox.SelectedItem = FontComboBox.Items.OfType<ComboBoxItem>().FirstOrDefault(i => i.Content?.ToString() == settingsTemp.FontName);

            if (Application.Current.MainWindow is MainWindow main)
            {
                // Loads the logo from the default LogoPath, relative or absolute, without the
                // file-exists check that ApplyTempSettingsToUI makes.
                main.LogoImage.Source = new System.Windows.Media.Imaging.BitmapImage(new Uri(settingsTemp.LogoPath, UriKind.RelativeOrAbsolute));
                main.ChronoText.FontFamily = new FontFamily(new Uri("pack://application:,,,/"), "./Fonts/#" + settingsTemp.FontName);
            }
        }

        /// <summary>
        /// Lets a left press on any part of the window that does not handle the mouse itself drag
        /// the window.
        /// </summary>
        protected override void OnMouseDown(System.Windows.Input.MouseButtonEventArgs e)
        {
            base.OnMouseDown(e);
            // DragMove throws InvalidOperationException when the left button is not down; the
            // catch absorbs that case.
            if (e.ChangedButton == System.Windows.Input.MouseButton.Left && e.ButtonState == System.Windows.Input.MouseButtonState.Pressed)
            {
                // Déplacement de la fenêtre
                try { this.DragMove(); }
                catch (InvalidOperationException) { /* rien à faire si déjà en drag */ }
            }
        }
        /// <summary>
        /// Applies the same 10 px offset as SettingsWindow_Loaded each time this window moves.
        /// </summary>
        private void SettingsWindow_LocationChanged(object sender, EventArgs e) //pour replacer la fenetre help lorsqu'on la déplace
        {
            if (helpWindow != null)
            {
                helpWindow.Left = this.Left + this.Width + 10;
                helpWindow.Top = this.Top;
            }
        }
        // Ouvrir le lien
        private void Hyperlink_RequestNavigate(object sender, System.Windows.Navigation.RequestNavigateEventArgs e)
        {
            // UseShellExecute must be true for a URL to open in the default browser on .NET Core
            // and later.
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(e.Uri.AbsoluteUri)
            {
                UseShellExecute = true
            });
            // Marks the navigation as handled so the hyperlink does nothing more with it.
            e.Handled = true;
        }
    }
}
