using System.Runtime.InteropServices;

namespace ClickForge.Services;

/// <summary>Toasts once when the battery is at or under 20% while discharging, and again only after it has charged.</summary>
public sealed class LowBatteryNotifier : StateNotifier
{
    private const int LowPercent = 20;
    private int _percent;

    public LowBatteryNotifier() : base(TimeSpan.FromSeconds(30)) { }

    protected override bool? ReadState()
    {
        // ACLineStatus 0: on battery; BatteryFlag 128: no battery; BatteryLifePercent 255: unknown.
        if (!GetSystemPowerStatus(out var status) || status.BatteryFlag == 128 || status.BatteryLifePercent == 255)
            return null;
        _percent = status.BatteryLifePercent;
        return status.ACLineStatus == 0 && _percent <= LowPercent;
    }

    protected override string? MessageFor(bool state) => state
        ? string.Format(LocalizationService.Get("ToastLowBattery", "Battery low: {0}%"), _percent)
        : null;

    [StructLayout(LayoutKind.Sequential)]
    private struct SYSTEM_POWER_STATUS
    {
        public byte ACLineStatus, BatteryFlag, BatteryLifePercent, SystemStatusFlag;
        public int BatteryLifeTime, BatteryFullLifeTime;
    }

    [DllImport("kernel32.dll")]
    private static extern bool GetSystemPowerStatus(out SYSTEM_POWER_STATUS status);
}
