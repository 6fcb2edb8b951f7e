/*
 * These tests read XAML and C# sources as text and compare the resource keys they hold. XAML keys
 * come from the x:Key attributes of the root's direct children. C# keys come from the first regex
 * group. One test requires both string dictionaries to share one key set, and every key used by
 * the window or the toasts to be defined. The other requires the dark theme to define each colour
 * the light theme sets.
 */
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using System.Xml.Linq;

namespace ClickForge.Tests;

/// <summary>
/// WPF can't load the window here, so its resource keys are read as text: a key that no dictionary holds shows nothing.
/// </summary>
public class ResourceKeyTests
{
    /// <summary>
    /// x:Key lives in this XAML namespace, so the attribute lookup needs it.
    /// </summary>
    private static readonly XNamespace Xaml = "http://schemas.microsoft.com/winfx/2006/xaml";

    /// <summary>
    /// CallerFilePath fills in this source file's path at compile time, so src is found relative to
    /// the source tree, not the build output.
    /// </summary>
    private static string Src([CallerFilePath] string here = "") => Path.GetFullPath(Path.Combine(Path.GetDirectoryName(here)!, "../../src"));

    private static HashSet<string> KeysOf(string xamlFile) => XDocument.Load(Path.Combine(Src(), xamlFile)).Root!
        .Elements().Select(e => (string?)e.Attribute(Xaml + "Key")).OfType<string>().ToHashSet();

    private static HashSet<string> Matches(string file, string pattern) => Regex.Matches(File.ReadAllText(Path.Combine(Src(), file)), pattern)
        .Select(m => m.Groups[1].Value).ToHashSet();

    [Fact]
    public void EveryTextOfTheWindowAndTheToastsIsInBothLanguages()
    {
        var english = KeysOf("Resources/Localization/StringResources.en.xaml");
        Assert.Equal(english.Order(), KeysOf("Resources/Localization/StringResources.es.xaml").Order());

        var toasts = new[] { "CapsLockNotifier", "NumLockNotifier", "MicMuteNotifier", "LowBatteryNotifier" }
            .SelectMany(n => Matches($"Services/{n}.cs", @"LocalizationService\.Get\(""(\w+)"""));
        var colours = Matches("Services/ThemeManager.cs", @"lightDict\[""(\w+)""\]");
        // A key passes if it is an English string or a light-theme colour.
        Assert.Empty(Matches("MainWindow.xaml", @"DynamicResource (\w+)\}").Concat(toasts).Except(english).Except(colours));
    }

    [Fact]
    public void TheDarkThemeHoldsEveryColourOfTheLightOne()
    {
        // The trailing " =" limits matches to assignments in the light dictionary, not reads of
        // it.
        var light = Matches("Services/ThemeManager.cs", @"lightDict\[""(\w+)""\] =");
        Assert.Equal(light.Order(), KeysOf("Resources/Themes/DarkTheme.xaml").Order());
    }
}
