namespace ClickForge.Models;

/// <summary>
/// What a button (0 left, 1 right, 2+ extra) or a virtual scroll button (-100 and below) does.
/// </summary>
public class ButtonMapping
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public int ButtonNumber { get; set; }
    public string Label { get; set; } = "";
    public ButtonAction Action { get; set; }
    public ButtonModifierTrigger PrimaryTrigger1 { get; set; }
    public ButtonModifierTrigger PrimaryTrigger2 { get; set; }
    public CustomShortcut Shortcut { get; set; } = new();
    public CustomShortcut SecondaryShortcut { get; set; } = new();
    public string AppPath { get; set; } = "";

    public ButtonMapping() { }

    public ButtonMapping(int buttonNumber, string label, ButtonAction action)
    {
        ButtonNumber = buttonNumber;
        Label = label;
        Action = action;
    }

    public ButtonMapping Clone()
    {
        var copy = (ButtonMapping)MemberwiseClone();
        copy.Shortcut = Shortcut.Clone();
        copy.SecondaryShortcut = SecondaryShortcut.Clone();
        return copy;
    }
}

public enum ButtonAction
{
    /// <summary>The button keeps its own behaviour.</summary>
    None,
    MouseLeftClick,
    MouseRightClick,
    MouseMiddleClick,
    /// <summary>Sends Shortcut, then SecondaryShortcut when that is set.</summary>
    CustomShortcut,
    /// <summary>Starts AppPath.</summary>
    LaunchApp
}

/// <summary>A key that must be held for a mapping to fire; None sets no condition.</summary>
public enum ButtonModifierTrigger
{
    None,
    Shift,
    Ctrl,
    Alt,
    Win
}

/// <summary>
/// A key (Win32 virtual-key code, 0 when empty) and its modifiers.
/// </summary>
public class CustomShortcut
{
    public int Key { get; set; }
    public bool Ctrl { get; set; }
    public bool Shift { get; set; }
    public bool Alt { get; set; }
    public bool Win { get; set; }

    public bool IsEmpty => Key == 0;

    public CustomShortcut Clone() => (CustomShortcut)MemberwiseClone();

    public override string ToString()
    {
        if (IsEmpty) return "";
        var parts = new List<string>();
        if (Ctrl) parts.Add("Ctrl");
        if (Shift) parts.Add("Shift");
        if (Alt) parts.Add("Alt");
        if (Win) parts.Add("Win");
        parts.Add(Key switch
        {
            >= 0x30 and <= 0x39 or >= 0x41 and <= 0x5A => ((char)Key).ToString(),
            >= 0x70 and <= 0x87 => $"F{Key - 0x6F}",
            _ => $"0x{Key:X2}"
        });
        return string.Join("+", parts);
    }
}
