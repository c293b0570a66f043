/*
 * Holds the overlay's colours, font, logo path, activation key and window position, and keeps them
 * in a JSON file next to the executable. Load reads that file and, if it is missing, empty,
 * unreadable or deserializes to null, builds the defaults and writes them at once. Save rewrites
 * the whole file from the current property values. Errors in either direction are shown in a
 * message box and never thrown to the caller.
 */
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Windows;

namespace PhasmoChrono
{
    public class AppSettings
    {
        // Couleurs par défaut
        public string BackgroundColor { get; set; } = "#090013";
        /// <summary>
        /// Colours are kept as strings such as "#1cce5b" and only turned into brushes by the
        /// window, so an invalid value survives here and is skipped there.
        /// </summary>
        public string BorderColor { get; set; } = "#1cce5b";
        public string TextColor { get; set; } = "#dbdbdb";
        public string HighlightColor { get; set; } = "#1cce5b";

        // Police par défaut
        public string FontName { get; set; } = "October Crow";
        public int FontSize { get; set; } = 55;

        // Logo
        public string LogoPath { get; set; } = "Images/Overlay-Logo.png";

        // Touche d'activation du timer
        public string ActivationKey { get; set; } = System.Windows.Input.Key.LeftAlt.ToString();

        // Position de la fenêtre
        public double WindowLeft { get; set; } = double.NaN;
        /// <summary>
        /// NaN means no position has been saved yet, so the window keeps its default placement.
        /// </summary>
        public double WindowTop { get; set; } = double.NaN;

        // Création automatique du fichier : on le sauvegarde juste après l'instanciation
        public static string SettingsFile => Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "settings.json");

        public static AppSettings Load()
        {
            try
            {
                if (File.Exists(SettingsFile))
                {
                    string json = File.ReadAllText(SettingsFile);
                    if (!string.IsNullOrWhiteSpace(json))
                    {
                        var options = new JsonSerializerOptions
                        {
                            NumberHandling = JsonNumberHandling.AllowNamedFloatingPointLiterals
                        };
                        // Properties absent from the JSON keep their initializer defaults, so an
                        // older or partial file still loads.
                        var settings = JsonSerializer.Deserialize<AppSettings>(json, options);
                        // A file containing only "null" deserializes to null and falls through to
                        // the defaults.
                        if (settings != null)
                            return settings;
                    }
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show("Erreur lors du chargement des paramètres :\n" + ex.Message, "Erreur",
                    MessageBoxButton.OK, MessageBoxImage.Warning);
            }

            // Création du fichier par défaut juste après l'instanciation
            var newSettings = new AppSettings();
            // This also overwrites a corrupt file with the defaults once its error has been shown.
            newSettings.Save();
            return newSettings;
        }

        public void Save()
        {
            try
            {
                var options = new JsonSerializerOptions
                {
                    WriteIndented = true,
                    NumberHandling = JsonNumberHandling.AllowNamedFloatingPointLiterals
                };

                // FileMode.Create truncates any existing file. FileShare.None makes a concurrent
                // open of the same file fail with an IOException.
                using (var stream = new FileStream(SettingsFile, FileMode.Create, FileAccess.Write, FileShare.None))
                {
                    JsonSerializer.Serialize(stream, this, options);
                }
            }
            catch (IOException ioEx)
            {
                MessageBox.Show("Le fichier de paramètres est utilisé par une autre instance de l'application.\n\nDétail : " + ioEx.Message,
                                "Fichier en cours d'utilisation", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
            catch (Exception ex)
            {
                MessageBox.Show("Erreur lors de la sauvegarde des paramètres :\n" + ex.Message, "Erreur",
                                MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }
    }
}
