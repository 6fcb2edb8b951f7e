/*
 * Takes a button number or virtual scroll number from the hook and picks the first mapping of the
 * active profile that matches it and whose modifier triggers are held. It performs that mapping
 * through SendInputs or by starting a process. Returning true tells MouseHookManager to swallow
 * the original event. Keyboard state and input sending go through two replaceable delegates, so
 * the rules can run without Win32.
 */
using System.Diagnostics;
using ClickForge.Models;
using static ClickForge.Core.NativeMethods;

namespace ClickForge.Core;

/// <summary>
/// Runs the active profile's mapping for a pressed button or a wheel notch.
/// </summary>
public sealed class ButtonMapper
{
    /// <summary>
    /// Win32 virtual-key codes; VK_MENU is Alt.
    /// </summary>
    private const int VK_SHIFT = 0x10, VK_CONTROL = 0x11, VK_MENU = 0x12, VK_LWIN = 0x5B, VK_RWIN = 0x5C;

    /// <summary>
    /// Called on every Execute, so a switch of profile takes effect at the next press.
    /// </summary>
    private readonly Func<TrackballProfile> _getActiveProfile;

    /// <summary>Reads the keyboard and sends input through Win32; tests hand in their own.</summary>
    internal Func<int, bool> IsKeyDown { get; set; } = vk => (GetAsyncKeyState(vk) & 0x8000) != 0;
    /// <summary>
    /// The default IsKeyDown counts a key as held when GetAsyncKeyState sets bit 0x8000. SendInputs
    /// defaults to NativeMethods.Send.
    /// </summary>
    internal Action<INPUT[]> SendInputs { get; set; } = Send;

    public ButtonMapper(Func<TrackballProfile> getActiveProfile)
    {
        _getActiveProfile = getActiveProfile;
    }

    /// <summary>Returns true when a mapping fired, so that the button's own event is swallowed.</summary>
    public bool Execute(int buttonNumber)
    {
        // Left and right are never remapped, whatever the profile holds for them.
        if (buttonNumber is 0 or 1) return false;

        // Profile order decides among mappings of one button. A None action is skipped, and a None
        // trigger always counts as held. Example: with Ctrl held, a Ctrl+Win mapping listed first
        // is passed over for a later Ctrl-only one.
        var mapping = _getActiveProfile().Mappings.FirstOrDefault(m =>
            IsSameButton(m.ButtonNumber, buttonNumber)
            && m.Action != ButtonAction.None
            && IsHeld(m.PrimaryTrigger1)
            && IsHeld(m.PrimaryTrigger2));
        if (mapping == null) return false;

        Perform(mapping);
        // True even when a launch fails, since that failure is only logged.
        return true;
    }

    private static bool IsSameButton(int mapped, int pressed)
    {
        // A wheel number matches any mapped number of the same scroll direction, not only the
        // identical number.
        if (ProfileManager.IsScrollUpVirtualButtonNumber(pressed)) return ProfileManager.IsScrollUpVirtualButtonNumber(mapped);
        if (ProfileManager.IsScrollDownVirtualButtonNumber(pressed)) return ProfileManager.IsScrollDownVirtualButtonNumber(mapped);
        return mapped == pressed;
    }

    private bool IsHeld(ButtonModifierTrigger trigger) => trigger switch
    {
        ButtonModifierTrigger.Shift => IsKeyDown(VK_SHIFT),
        ButtonModifierTrigger.Ctrl => IsKeyDown(VK_CONTROL),
        ButtonModifierTrigger.Alt => IsKeyDown(VK_MENU),
        ButtonModifierTrigger.Win => IsKeyDown(VK_LWIN) || IsKeyDown(VK_RWIN),
        _ => true
    };

    private void Perform(ButtonMapping mapping)
    {
        switch (mapping.Action)
        {
            case ButtonAction.MouseLeftClick:
                // Down and up go out together in one SendInput batch.
                SendInputs(new[] { INPUT.MouseInput(MOUSEEVENTF_LEFTDOWN), INPUT.MouseInput(MOUSEEVENTF_LEFTUP) });
                break;
            case ButtonAction.MouseRightClick:
                SendInputs(new[] { INPUT.MouseInput(MOUSEEVENTF_RIGHTDOWN), INPUT.MouseInput(MOUSEEVENTF_RIGHTUP) });
                break;
            case ButtonAction.MouseMiddleClick:
                SendInputs(new[] { INPUT.MouseInput(MOUSEEVENTF_MIDDLEDOWN), INPUT.MouseInput(MOUSEEVENTF_MIDDLEUP) });
                break;
            case ButtonAction.CustomShortcut:
                SendInputs(ShortcutInputs(mapping.Shortcut));
                // The second shortcut is a separate batch sent after the first, and only when it
                // has a key.
                if (!mapping.SecondaryShortcut.IsEmpty)
                    SendInputs(ShortcutInputs(mapping.SecondaryShortcut));
                break;
            case ButtonAction.LaunchApp:
                try
                {
                    // UseShellExecute lets AppPath be anything the shell can open, not only an
                    // executable.
                    Process.Start(new ProcessStartInfo(mapping.AppPath) { UseShellExecute = true });
                }
                catch (Exception ex)
                {
                    AppLogger.Error($"Failed to launch '{mapping.AppPath}': {ex.Message}");
                }
                break;
        }
    }

    /// <summary>The modifiers down, the key down and up, the modifiers up in reverse.</summary>
    private static INPUT[] ShortcutInputs(CustomShortcut shortcut)
    {
        // An empty shortcut gives an empty array, which Send skips.
        if (shortcut.IsEmpty) return Array.Empty<INPUT>();

        var modifiers = new List<int>();
        // Modifiers go down in the order Ctrl, Shift, Alt, Win. Win always sends the left Win key.
        if (shortcut.Ctrl) modifiers.Add(VK_CONTROL);
        if (shortcut.Shift) modifiers.Add(VK_SHIFT);
        if (shortcut.Alt) modifiers.Add(VK_MENU);
        if (shortcut.Win) modifiers.Add(VK_LWIN);

        // Example: Ctrl+Shift+C gives Ctrl down, Shift down, C down, C up, Shift up, Ctrl up.
        return modifiers.Select(vk => INPUT.KeyInput(vk, up: false))
            .Append(INPUT.KeyInput(shortcut.Key, up: false))
            .Append(INPUT.KeyInput(shortcut.Key, up: true))
            .Concat(Enumerable.Reverse(modifiers).Select(vk => INPUT.KeyInput(vk, up: true)))
            .ToArray();
    }
}
