/*
 * Holds the user-facing options as plain mutable properties. The initializers are the defaults a
 * new instance starts with, so a property missing from stored JSON keeps its default when
 * deserialized.
 */
namespace ClickForge.Models;

public class AppSettings
{
    // General
    public string GeneralTheme { get; set; } = "System";
    /// <summary>
    /// LocalizationService.NormalizeLanguage maps any value not starting with "Esp" to English.
    /// </summary>
    public string GeneralLanguage { get; set; } = "English";

    // Privacy
    public bool PrivacyShareUsageData { get; set; }
    public bool PrivacyStoreLocalOnly { get; set; } = true;

    // Notifications
    public bool NotifyLowBattery { get; set; } = true;
    public bool NotifyCapsLock { get; set; } = true;
    public bool NotifyNumLock { get; set; } = true;
    public bool NotifyMicMuteUnmute { get; set; } = true;

    // Scrolling
    public double ScrollSpeedVertical { get; set; } = 1.0;
    public double ScrollSpeedHorizontal { get; set; } = 1.0;
    public bool HorizontalScrollEnabled { get; set; }
    public bool SwapScrollDirection { get; set; }

    // Pointer
    public double MouseSpeed { get; set; } = 1.0;
    public bool AdvancedMouseSpeedEnabled { get; set; } = true;
    public double MouseAcceleration { get; set; } = 0.6;

    // Debug
    public bool DebugMode { get; set; }

    // System
    public bool LaunchAtLoginEnabled { get; set; }
}
