/*
 * Switches the WPF app's string resources between an English and a Spanish dictionary, and reads
 * localized strings with a caller-supplied fallback.
 */
using System;
using System.Linq;
using WpfApp = System.Windows.Application;

namespace ClickForge.Services;

public static class LocalizationService
{
    private const string EnPath = "Resources/Localization/StringResources.en.xaml";
    private const string EsPath = "Resources/Localization/StringResources.es.xaml";

    public static string NormalizeLanguage(string language)
    {
        if (string.IsNullOrWhiteSpace(language))
            return "English";

        // Any value starting with "Esp", in any case, maps to Español; everything else, including
        // null or blank, becomes English.
        if (language.StartsWith("Esp", StringComparison.OrdinalIgnoreCase))
            return "Español";

        return "English";
    }

    public static void ApplyLanguage(string language)
    {
        var app = WpfApp.Current;
        if (app is null)
            return;

        var normalized = NormalizeLanguage(language);
        var source = normalized == "Español" ? EsPath : EnPath;

        // Remove existing string resource dictionaries
        var merged = app.Resources.MergedDictionaries;
        // Walks backwards so RemoveAt does not shift entries not yet visited. Every localization
        // dictionary is dropped, so only one language stays loaded.
        for (var i = merged.Count - 1; i >= 0; i--)
        {
            var entry = merged[i];
            var entrySource = entry.Source?.OriginalString;

            if (entrySource is not null && entrySource.Contains("Resources/Localization/StringResources.", StringComparison.OrdinalIgnoreCase))
                merged.RemoveAt(i);
        }

        // Insert new language resource
        merged.Insert(0, new System.Windows.ResourceDictionary
        {
            Source = new Uri(source, UriKind.Relative)
        });
    }

    public static string Get(string key, string fallback)
    {
        // Returns the fallback when no application is running, the key is missing, or the resource
        // is not a string.
        return WpfApp.Current?.TryFindResource(key) as string ?? fallback;
    }
}
