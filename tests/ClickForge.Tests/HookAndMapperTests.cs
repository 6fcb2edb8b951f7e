/*
 * Drives MouseHookManager.HandleEvent directly, with a ButtonMapper as its OnButtonEvent, held
 * keys kept in a set and sent inputs collected in a list. The tests check what is swallowed, what
 * is sent and what is reported. They cover shortcut and click mappings, trigger order, wheel
 * mappings, scroll scaling and reversal, pointer conversions and debug logging.
 */
using ClickForge.Core;
using ClickForge.Models;
using static ClickForge.Core.NativeMethods;

namespace ClickForge.Tests;

/// <summary>
/// The hook's and the mapper's rules, joined as App joins them, with the keyboard and SendInput handed in.
/// </summary>
public class HookAndMapperTests : TestFolders
{
    /// <summary>
    /// mouseData values with the payload in the high word, as the hook reads it. XButton1 has high
    /// word 1, meaning button 3. The wheel values are ±120, and unchecked keeps the negative one as
    /// a uint.
    /// </summary>
    private const uint XButton1 = 1 << 16, WheelUp = 120 << 16, WheelDown = unchecked((uint)(-120 << 16));

    private readonly List<INPUT> _sent = new();
    private readonly HashSet<int> _heldKeys = new();

    private (MouseHookManager Hook, ButtonMapper Mapper) Join(Func<TrackballProfile> activeProfile)
    {
        // Key state comes from _heldKeys and sent inputs land in _sent, so nothing reaches
        // Windows.
        var mapper = new ButtonMapper(activeProfile) { IsKeyDown = _heldKeys.Contains, SendInputs = _sent.AddRange };
        var hook = new MouseHookManager { OnButtonEvent = mapper.Execute };
        return (hook, mapper);
    }

    private static TrackballProfile Profile(params ButtonMapping[] mappings) => new() { Mappings = mappings.ToList() };

    private static ButtonMapping Map(int button, ButtonAction action, ButtonModifierTrigger trigger1 = ButtonModifierTrigger.None, ButtonModifierTrigger trigger2 = ButtonModifierTrigger.None)
        => new(button, "", action) { PrimaryTrigger1 = trigger1, PrimaryTrigger2 = trigger2 };

    /// <summary>
    /// Reads each input as keyboard data, so it is meaningful only when every sent input is a key
    /// event.
    /// </summary>
    private IEnumerable<(int, bool)> SentKeys() => _sent.Select(i => ((int)i.U.Keyboard.Vk, (i.U.Keyboard.Flags & KEYEVENTF_KEYUP) != 0));

    private IEnumerable<uint> SentMouseFlags() => _sent.Select(i => i.U.Mouse.Flags);

    [Fact]
    public void AMappedButtonSendsItsShortcutsInsteadOfItsOwnPress()
    {
        var manager = new ProfileManager();
        // Cloned so the change reaches the profile only through UpdateMapping.
        var mapping = manager.ActiveProfile.Mappings.Single(m => m.ButtonNumber == 3).Clone();
        mapping.Action = ButtonAction.CustomShortcut;
        mapping.Shortcut = new CustomShortcut { Key = 0x43, Ctrl = true, Shift = true };
        mapping.SecondaryShortcut = new CustomShortcut { Key = 0x56 };
        manager.UpdateMapping(mapping, manager.ActiveProfileID!.Value);
        var (hook, _) = Join(() => manager.ActiveProfile);

        // The press fires the mapping and is swallowed, and its release is then swallowed because
        // the press was.
        Assert.Equal((true, 0), hook.HandleEvent(WM_XBUTTONDOWN, XButton1));
        Assert.Equal((true, 0), hook.HandleEvent(WM_XBUTTONUP, XButton1));
        // Both shortcuts in order: Ctrl and Shift down, C down and up, Shift and Ctrl up, then V
        // down and up.
        Assert.Equal(new[] { (0x11, false), (0x10, false), (0x43, false), (0x43, true), (0x10, true), (0x11, true), (0x56, false), (0x56, true) }, SentKeys());
        Assert.All(_sent, i => Assert.Equal(InjectedMarker, i.U.Keyboard.ExtraInfo));

        _sent.Clear();
        // High word 2 is button 4. Its mapping doesn't fire, so the press and the release both
        // pass and nothing is sent.
        Assert.Equal((false, 0), hook.HandleEvent(WM_XBUTTONDOWN, 2 << 16));
        Assert.Equal((false, 0), hook.HandleEvent(WM_XBUTTONUP, 2 << 16));
        Assert.Empty(_sent);
    }

    [Theory]
    [InlineData(ButtonAction.MouseLeftClick, MOUSEEVENTF_LEFTDOWN, MOUSEEVENTF_LEFTUP)]
    [InlineData(ButtonAction.MouseRightClick, MOUSEEVENTF_RIGHTDOWN, MOUSEEVENTF_RIGHTUP)]
    [InlineData(ButtonAction.MouseMiddleClick, MOUSEEVENTF_MIDDLEDOWN, MOUSEEVENTF_MIDDLEUP)]
    public void AClickMappingSendsThatClick(ButtonAction action, uint down, uint up)
    {
        var (hook, _) = Join(() => Profile(Map(2, action)));
        // The middle button is button 2, which the profile maps to the tested click.
        Assert.Equal((true, 0), hook.HandleEvent(WM_MBUTTONDOWN, 0));
        Assert.Equal(new[] { down, up }, SentMouseFlags());
    }

    [Fact]
    public void LeftAndRightAreNeverRemapped()
    {
        // The mapper refuses buttons 0 and 1 even with mappings for them.
        var (hook, mapper) = Join(() => Profile(Map(0, ButtonAction.MouseMiddleClick), Map(1, ButtonAction.LaunchApp)));
        Assert.False(mapper.Execute(0));
        Assert.False(mapper.Execute(1));

        // Even a callback that always returns true cannot make the hook swallow left or right.
        hook.OnButtonEvent = _ => true;
        Assert.Equal((false, 0), hook.HandleEvent(WM_LBUTTONDOWN, 0));
        Assert.Equal((false, 0), hook.HandleEvent(WM_RBUTTONUP, 0));
        Assert.Empty(_sent);
    }

    [Fact]
    public void TheFirstMappingWhoseTriggersAreHeldFires()
    {
        var (_, mapper) = Join(() => Profile(
            Map(2, ButtonAction.None),
            Map(2, ButtonAction.MouseLeftClick, ButtonModifierTrigger.Ctrl, ButtonModifierTrigger.Win),
            Map(2, ButtonAction.MouseRightClick, ButtonModifierTrigger.Ctrl)));

        // Nothing is held: the None mapping is skipped and both Ctrl mappings fail.
        Assert.False(mapper.Execute(2));
        _heldKeys.Add(0x11);
        // Ctrl alone fails the Ctrl+Win mapping, so the Ctrl-only one fires a right click.
        Assert.True(mapper.Execute(2));
        _heldKeys.Add(0x5C);
        // Right Win now satisfies the Win trigger, and the earlier Ctrl+Win mapping fires a left
        // click.
        Assert.True(mapper.Execute(2));
        Assert.Equal(new[] { MOUSEEVENTF_RIGHTDOWN, MOUSEEVENTF_RIGHTUP, MOUSEEVENTF_LEFTDOWN, MOUSEEVENTF_LEFTUP }, SentMouseFlags());
    }

    [Fact]
    public void WheelNotchesFireTheScrollMappingsOfTheirDirection()
    {
        var (hook, _) = Join(() => Profile(
            Map(-100, ButtonAction.None),
            Map(-101, ButtonAction.None),
            Map(-102, ButtonAction.MouseLeftClick, ButtonModifierTrigger.Shift),
            Map(-103, ButtonAction.MouseRightClick)));

        // No Shift: the scroll-up mappings are None or need Shift, so the notch passes at speed 1.
        Assert.Equal((false, 0), hook.HandleEvent(WM_MOUSEWHEEL, WheelUp));
        _heldKeys.Add(0x10);
        // With Shift held, -102 counts as scroll up and fires a left click.
        Assert.Equal((true, 0), hook.HandleEvent(WM_MOUSEWHEEL, WheelUp));
        // -103 counts as scroll down and has no trigger, so it fires a right click.
        Assert.Equal((true, 0), hook.HandleEvent(WM_MOUSEWHEEL, WheelDown));
        Assert.Equal(new[] { MOUSEEVENTF_LEFTDOWN, MOUSEEVENTF_LEFTUP, MOUSEEVENTF_RIGHTDOWN, MOUSEEVENTF_RIGHTUP }, SentMouseFlags());
    }

    [Fact]
    public void TheWheelIsScaledReversedOrHeldBackByTheScrollSettings()
    {
        // No OnButtonEvent, so only the scroll settings act.
        var hook = new MouseHookManager();
        hook.ScrollSpeedVertical = 2;
        // 120 × 2 = 240.
        Assert.Equal((true, 240), hook.HandleEvent(WM_MOUSEWHEEL, WheelUp));
        hook.SwapScrollDirection = true;
        // -120 × 2 = -240, flipped to 240.
        Assert.Equal((true, 240), hook.HandleEvent(WM_MOUSEWHEEL, WheelDown));
        hook.ScrollSpeedVertical = 1;
        // 120 × 1, flipped to -120. Speed 1 still swallows and re-sends because reversal is on.
        Assert.Equal((true, -120), hook.HandleEvent(WM_MOUSEWHEEL, WheelUp));

        // Horizontal scroll is off, so the notch is blocked with nothing sent.
        Assert.Equal((true, 0), hook.HandleEvent(WM_MOUSEHWHEEL, WheelUp));
        hook.HorizontalScrollEnabled = true;
        Assert.Equal((false, 0), hook.HandleEvent(WM_MOUSEHWHEEL, WheelUp));
        hook.ScrollSpeedHorizontal = 1.5;
        // -120 × 1.5 = -180, with no flip even though reversal is on.
        Assert.Equal((true, -180), hook.HandleEvent(WM_MOUSEHWHEEL, WheelDown));
    }

    [Fact]
    public void PointerSettingsFollowSpeedAndAcceleration()
    {
        // 1.0 gives 10; 0.01 rounds to 0 and is clamped to 1; 5 gives 50, clamped to 20; 1.5 gives
        // 15.
        Assert.Equal(new[] { 10, 1, 20, 15 }, new[] { 1.0, 0.01, 5, 1.5 }.Select(MouseHookManager.PointerSpeed));
        Assert.Equal(new[] { 0, 0, 0 }, MouseHookManager.PointerAcceleration(0));
        // Any positive acceleration switches acceleration on, with 1 as the third value.
        Assert.Equal(1, MouseHookManager.PointerAcceleration(0.6)[2]);
    }

    [Fact]
    public void EachEventIsReportedAndLoggedInDebugMode()
    {
        var hook = new MouseHookManager { DebugMode = true };
        var reported = new List<MouseEvent>();
        hook.PropertyChanged += (_, e) => { if (e.PropertyName == nameof(MouseHookManager.LastEvent)) reported.Add(hook.LastEvent!); };

        // High word 2 is reported as button 4.
        hook.HandleEvent(WM_XBUTTONDOWN, 2 << 16);
        hook.HandleEvent(WM_MOUSEWHEEL, WheelDown);
        hook.HandleEvent(WM_MOUSEHWHEEL, WheelUp);
        // 0x0200 is neither a button nor a wheel message, so it is not reported.
        hook.HandleEvent(0x0200, 0);

        Assert.Equal(new[]
        {
            new MouseEvent(MouseEventType.ButtonDown, 4, 0, 0),
            new MouseEvent(MouseEventType.Wheel, -101, 0, -120),
            new MouseEvent(MouseEventType.HorizontalWheel, -1, 120, 0)
        }, reported);
        // DebugMode writes each reported event's record text to the log file under AppDir.
        Assert.Contains("Mouse event: MouseEvent { Type = Wheel, ButtonNumber = -101", File.ReadAllText(Path.Combine(AppDir, "clickforge.log")));
    }
}
