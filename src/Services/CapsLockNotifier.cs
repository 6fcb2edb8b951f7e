namespace ClickForge.Services;

/// <summary>Toasts when Caps Lock is turned on or off.</summary>
public sealed class CapsLockNotifier : StateNotifier
{
    public CapsLockNotifier() : base(TimeSpan.FromMilliseconds(250)) { }

    protected override bool? ReadState() => Console.CapsLock;

    protected override string? MessageFor(bool state) => state
        ? LocalizationService.Get("ToastCapsLockOn", "Caps Lock on")
        : LocalizationService.Get("ToastCapsLockOff", "Caps Lock off");
}
