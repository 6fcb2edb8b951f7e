/*
 * Installs a low-level mouse hook and turns each button or wheel message into a MouseEvent, which
 * LastEvent and the debug log report. It then asks OnButtonEvent whether to swallow the event. A
 * wheel notch may be swallowed and re-sent scaled or reversed, and the re-sent event carries the
 * injected marker so the hook lets it pass. A button whose press was swallowed has its release
 * swallowed too. Start saves the system pointer speed and acceleration before applying MouseSpeed
 * and MouseAcceleration, and Stop writes the saved values back.
 */
using System.ComponentModel;
using System.Runtime.InteropServices;
using static ClickForge.Core.NativeMethods;

namespace ClickForge.Core;

public enum MouseEventType
{
    ButtonDown,
    ButtonUp,
    Wheel,
    HorizontalWheel
}

/// <summary>
/// A button or wheel event seen by the hook. ButtonNumber is the virtual scroll number for a wheel notch, -1 where no button is involved.
/// </summary>
public sealed record MouseEvent(MouseEventType Type, int ButtonNumber, int ScrollDeltaX, int ScrollDeltaY);

/// <summary>
/// Low-level mouse hook (WH_MOUSE_LL) on the thread that starts it: hands button presses and wheel notches to
/// OnButtonEvent, scales and reverses the wheel, and sets the system pointer speed while it runs.
/// </summary>
public sealed class MouseHookManager : INotifyPropertyChanged
{
    /// <summary>Windows' default pointer speed, of 1 to 20; MouseSpeed 1.0 stands for it.</summary>
    private const int DefaultPointerSpeed = 10;

    /// <summary>
    /// Zero while stopped. IsRunning, and through it every pointer update, keys off this handle.
    /// </summary>
    private IntPtr _hook;
    /// <summary>
    /// Kept in a field so the delegate stays reachable while Windows holds a pointer to it.
    /// </summary>
    private LowLevelMouseProc? _proc;
    /// <summary>
    /// Buttons whose press was swallowed, so that their release is swallowed as well.
    /// </summary>
    private readonly HashSet<int> _swallowedButtons = new();
    private int _originalPointerSpeed;
    /// <summary>
    /// Null when the read at Start failed; then the acceleration is neither restored nor used as a
    /// fallback.
    /// </summary>
    private int[]? _originalPointerAcceleration;
    private double _mouseSpeed = 1.0;
    private bool _advancedMouseSpeedEnabled = true;
    private double _mouseAcceleration = 0.6;
    private MouseEvent? _lastEvent;

    public double ScrollSpeedVertical { get; set; } = 1.0;
    public double ScrollSpeedHorizontal { get; set; } = 1.0;
    public bool HorizontalScrollEnabled { get; set; }
    public bool SwapScrollDirection { get; set; }
    public bool DebugMode { get; set; }

    public double MouseSpeed
    {
        get => _mouseSpeed;
        // Applied at once while running. Before Start the value is only stored, and Start applies
        // it.
        set { _mouseSpeed = value; ApplyPointerSettings(); }
    }

    public bool AdvancedMouseSpeedEnabled
    {
        get => _advancedMouseSpeedEnabled;
        set { _advancedMouseSpeedEnabled = value; ApplyPointerSettings(); }
    }

    public double MouseAcceleration
    {
        get => _mouseAcceleration;
        set { _mouseAcceleration = value; ApplyPointerSettings(); }
    }

    /// <summary>Called with the button number of each press, or the virtual scroll number of each wheel notch; true swallows the event.</summary>
    public Func<int, bool>? OnButtonEvent { get; set; }

    public bool IsRunning => _hook != IntPtr.Zero;

    public MouseEvent? LastEvent
    {
        get => _lastEvent;
        private set { _lastEvent = value; OnPropertyChanged(nameof(LastEvent)); }
    }

    public void Start()
    {
        // A second Start does nothing, so the hook is never installed twice.
        if (IsRunning) return;

        _proc = HookCallback;
        // Thread id 0 hooks every thread of the desktop. A low-level hook calls back on this
        // installing thread, which needs a message loop.
        _hook = SetWindowsHookEx(WH_MOUSE_LL, _proc, GetModuleHandle(null), 0);
        if (_hook == IntPtr.Zero)
        {
            AppLogger.Error($"Mouse hook failed: error {Marshal.GetLastWin32Error()}");
            return;
        }

        // Starts at the default, so a read that writes nothing leaves 10 to restore.
        _originalPointerSpeed = DefaultPointerSpeed;
        SystemParametersInfo(SPI_GETMOUSESPEED, 0, ref _originalPointerSpeed, 0);
        _originalPointerAcceleration = new int[3];
        if (!SystemParametersInfo(SPI_GETMOUSE, 0, _originalPointerAcceleration, 0))
            _originalPointerAcceleration = null;
        // Applied only after the originals are saved, so Stop can put back the user's own
        // settings.
        ApplyPointerSettings();

        AppLogger.Info("Mouse hook started");
        OnPropertyChanged(nameof(IsRunning));
    }

    public void Stop()
    {
        if (!IsRunning) return;

        UnhookWindowsHookEx(_hook);
        _hook = IntPtr.Zero;
        // Cleared because releases of earlier swallowed presses will no longer reach the hook.
        _swallowedButtons.Clear();

        // The speed goes in pvParam itself, cast to IntPtr, rather than through a pointer.
        SystemParametersInfo(SPI_SETMOUSESPEED, 0, (IntPtr)_originalPointerSpeed, 0);
        if (_originalPointerAcceleration != null)
            SystemParametersInfo(SPI_SETMOUSE, 0, _originalPointerAcceleration, 0);

        AppLogger.Info("Mouse hook stopped");
        OnPropertyChanged(nameof(IsRunning));
    }

    /// <summary>MouseSpeed as Windows' pointer speed: 1.0 is 10, within 1 to 20.</summary>
    internal static int PointerSpeed(double mouseSpeed) => Math.Clamp((int)Math.Round(mouseSpeed * DefaultPointerSpeed), 1, 20);

    /// <summary>SPI_SETMOUSE's thresholds and acceleration: Windows' own (enhance pointer precision) above 0, off at 0.</summary>
    internal static int[] PointerAcceleration(double mouseAcceleration) => mouseAcceleration > 0 ? new[] { 6, 10, 1 } : new[] { 0, 0, 0 };

    private void ApplyPointerSettings()
    {
        if (!IsRunning) return;

        SystemParametersInfo(SPI_SETMOUSESPEED, 0, (IntPtr)PointerSpeed(MouseSpeed), 0);
        // With advanced speed off, acceleration returns to the saved setting. If that setting was
        // never read, the current one is left alone.
        var acceleration = AdvancedMouseSpeedEnabled ? PointerAcceleration(MouseAcceleration) : _originalPointerAcceleration;
        if (acceleration != null)
            SystemParametersInfo(SPI_SETMOUSE, 0, acceleration, 0);
    }

    private IntPtr HookCallback(int nCode, IntPtr wParam, IntPtr lParam)
    {
        // Negative codes are passed on untouched.
        if (nCode >= 0)
        {
            var data = Marshal.PtrToStructure<MSLLHOOKSTRUCT>(lParam);
            // Events this app sent itself, such as re-sent wheel deltas and mapped clicks, pass
            // unhandled, so they are never remapped or scaled again.
            if (data.ExtraInfo != InjectedMarker)
            {
                var message = (int)wParam;
                var (swallow, sendDelta) = HandleEvent(message, data.MouseData);
                if (sendDelta != 0)
                    Send(new[] { INPUT.MouseInput(message == WM_MOUSEHWHEEL ? MOUSEEVENTF_HWHEEL : MOUSEEVENTF_WHEEL, sendDelta) });
                // A non-zero return stops the event from reaching later hooks and the target
                // window.
                if (swallow) return 1;
            }
        }
        return CallNextHookEx(_hook, nCode, wParam, lParam);
    }

    /// <summary>
    /// Whether to swallow an event that is not the app's own and, for the wheel, the delta to send in its place (0: none).
    /// </summary>
    internal (bool Swallow, int SendDelta) HandleEvent(int message, uint mouseData)
    {
        // Signed high word of mouseData: the wheel delta (120 per notch, negative for down or
        // left) or the X button number. Example: -120 << 16 has high word 0xFF88, which reads back
        // as -120.
        var delta = (int)(short)(mouseData >> 16);

        if (message == WM_MOUSEWHEEL)
        {
            // A positive delta is scroll up; any other delta is scroll down.
            var scrollButton = delta > 0 ? ProfileManager.ScrollUpVirtualButtonNumber : ProfileManager.ScrollDownVirtualButtonNumber;
            Report(new MouseEvent(MouseEventType.Wheel, scrollButton, 0, delta));
            // A fired mapping swallows the notch, and nothing is sent in its place.
            if (OnButtonEvent?.Invoke(scrollButton) == true) return (true, 0);
            if (ScrollSpeedVertical == 1.0 && !SwapScrollDirection) return (false, 0);
            // Example: delta 120 at speed 2 sends 240. With reversal on, delta -120 at speed 2
            // gives -240, which is flipped to 240.
            return (true, (int)Math.Round(delta * ScrollSpeedVertical) * (SwapScrollDirection ? -1 : 1));
        }

        if (message == WM_MOUSEHWHEEL)
        {
            Report(new MouseEvent(MouseEventType.HorizontalWheel, -1, delta, 0));
            // While horizontal scroll is off, every horizontal notch is blocked outright.
            if (!HorizontalScrollEnabled) return (true, 0);
            if (ScrollSpeedHorizontal == 1.0) return (false, 0);
            // SwapScrollDirection is not applied here. Example: delta -120 at speed 1.5 sends
            // -180.
            return (true, (int)Math.Round(delta * ScrollSpeedHorizontal));
        }

        var (button, down) = message switch
        {
            WM_LBUTTONDOWN => (0, true),
            WM_LBUTTONUP => (0, false),
            WM_RBUTTONDOWN => (1, true),
            WM_RBUTTONUP => (1, false),
            WM_MBUTTONDOWN => (2, true),
            WM_MBUTTONUP => (2, false),
            WM_XBUTTONDOWN => (delta == 1 ? 3 : 4, true),
            WM_XBUTTONUP => (delta == 1 ? 3 : 4, false),
            _ => (-1, false)
        };
        // Moves and other messages are neither reported nor blocked.
        if (button < 0) return (false, 0);

        Report(new MouseEvent(down ? MouseEventType.ButtonDown : MouseEventType.ButtonUp, button, 0, 0));
        // A release is blocked only when its press was, so no window sees a release without its
        // press or a press without its release.
        if (!down) return (_swallowedButtons.Remove(button), 0);

        // Left and right presses always pass, even when the callback returns true.
        var handled = OnButtonEvent?.Invoke(button) == true && button > 1;
        if (handled) _swallowedButtons.Add(button);
        return (handled, 0);
    }

    private void Report(MouseEvent ev)
    {
        LastEvent = ev;
        if (DebugMode) AppLogger.Info($"Mouse event: {ev}");
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    private void OnPropertyChanged(string name) =>
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
}
