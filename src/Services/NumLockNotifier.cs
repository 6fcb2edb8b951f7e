namespace ClickForge.Services;

/// <summary>Toasts when Num Lock is turned on or off.</summary>
public sealed class NumLockNotifier : StateNotifier
{
    public NumLockNotifier() : base(TimeSpan.FromMilliseconds(250)) { }

    protected override bool? ReadState() => Console.NumberLock;

    protected override string? MessageFor(bool state) => state
        ? LocalizationService.Get("ToastNumLockOn", "Num Lock on")
        : LocalizationService.Get("ToastNumLockOff", "Num Lock off");
}
