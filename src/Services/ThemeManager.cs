/*
 * Swaps the app-wide theme by removing every merged dictionary that holds a marker key and adding
 * one new dictionary. The new one is either the dark theme loaded from a XAML pack URI or a light
 * palette built in code. Because both variants carry the marker, repeated calls replace the theme
 * rather than piling up dictionaries. The System option reads the Windows per-user
 * AppsUseLightTheme value when the theme is applied, so the result reflects that setting at the
 * time of the call.
 */
using System;
using System.Windows;
using WpfApp = System.Windows.Application;

namespace ClickForge.Services
{
    /// <summary>
    /// Manages application theme switching by replacing the merged resource dictionaries.
    /// </summary>
    public static class ThemeManager
    {
        /// <summary>
        /// Marker key put into each theme dictionary added here, so ApplyTheme can find and remove
        /// them without relying on their Source.
        /// </summary>
        private const string ThemeTag = "__ClickForgeTheme__";

        /// <summary>
        /// Starts as System and changes only through the CurrentTheme setter, so calling ApplyTheme
        /// directly leaves CurrentTheme unchanged.
        /// </summary>
        private static AppTheme _currentTheme = AppTheme.System;

        /// <summary>
        /// Gets or sets the current theme. Setting this property applies the theme immediately.
        /// </summary>
        public static AppTheme CurrentTheme
        {
            get => _currentTheme;
            set
            {
                _currentTheme = value;
                // Assigning the same value still reapplies the theme, which re-reads the system
                // setting when the value is System.
                ApplyTheme(value);
            }
        }

        /// <summary>
        /// Applies the specified theme by replacing the tagged resource dictionaries.
        /// </summary>
        /// <param name="theme">The theme to apply.</param>
        public static void ApplyTheme(AppTheme theme)
        {
            var app = WpfApp.Current;
            if (app == null)
                return;

            // Any undefined enum value falls back to light.
            bool useDark = theme switch
            {
                AppTheme.Dark => true,
                AppTheme.Light => false,
                AppTheme.System => IsSystemDarkTheme(),
                _ => false
            };

            var merged = app.Resources.MergedDictionaries;

            // Remove previously loaded theme dictionaries (tagged ones).
            for (int i = merged.Count - 1; i >= 0; i--)
            {
                if (merged[i].Contains(ThemeTag))
                {
                    merged.RemoveAt(i);
                }
            }

            if (useDark)
            {
                var darkDict = new ResourceDictionary { Source = new Uri("pack://application:,,,/Resources/Themes/DarkTheme.xaml") };
                // Tagged after Source is set, because loading from Source replaces the
                // dictionary's entries.
                darkDict[ThemeTag] = true;
                // Added last, so its keys win over same-named keys in earlier merged dictionaries.
                merged.Add(darkDict);
            }
            else
            {
                // Built in code rather than from a file, so each call creates new brush instances.
                var lightDict = new ResourceDictionary();
                lightDict[ThemeTag] = true;

                // --- Core backgrounds ---
                lightDict["BgDeepBrush"] = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(240, 242, 245));
                lightDict["BgBaseBrush"] = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(248, 249, 251));
                lightDict["BgCardBrush"] = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Colors.White);
                lightDict["BgCardHoverBrush"] = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(245, 246, 248));
                lightDict["BgInputBrush"] = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(245, 246, 248));
                lightDict["BgInputHoverBrush"] = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(238, 240, 243));
                lightDict["SidebarBgBrush"] = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(233, 236, 240));

                // --- Borders ---
                lightDict["BorderDefaultBrush"] = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(210, 215, 222));
                lightDict["BorderSubtleBrush"] = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(222, 226, 232));
                lightDict["BorderFocusBrush"] = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(59, 168, 247));

                // --- Text ---
                lightDict["TextPrimaryBrush"] = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(28, 30, 36));
                lightDict["TextSecondaryBrush"] = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(90, 98, 112));
                lightDict["TextMutedBrush"] = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(140, 148, 162));

                // --- Accent ---
                lightDict["AccentBrush"] = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(59, 168, 247));
                lightDict["AccentLightBrush"] = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(92, 187, 255));

                // --- Status ---
                lightDict["SuccessBrush"] = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(76, 175, 80));
                lightDict["DangerBrush"] = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(239, 83, 80));

                // --- Semantic aliases ---
                lightDict["WindowBackground"] = lightDict["BgDeepBrush"];
                lightDict["SidebarBackground"] = lightDict["SidebarBgBrush"];
                lightDict["CardBackground"] = lightDict["BgCardBrush"];

                merged.Add(lightDict);
            }
        }

        /// <summary>
        /// Detects whether the Windows system is using a dark theme by reading the
        /// AppsUseLightTheme registry value.
        /// </summary>
        private static bool IsSystemDarkTheme()
        {
            try
            {
                using var key = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(
                    @"Software\Microsoft\Windows\CurrentVersion\Themes\Personalize");
                // A value of 0 means apps use the dark theme. A missing key, a missing value or a
                // non-integer value leaves the light default.
                if (key?.GetValue("AppsUseLightTheme") is int value)
                {
                    return value == 0;
                }
            }
            catch
            {
                // Fall back to light if we cannot read the registry.
            }

            return false;
        }
    }
}
