namespace ClickForge.Models;

/// <summary>
/// A named set of button and scroll mappings.
/// </summary>
public class TrackballProfile
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public string Name { get; set; } = "";
    public List<ButtonMapping> Mappings { get; set; } = new();

    /// <summary>A new profile with left, right, three extra buttons and both scroll directions.</summary>
    public static TrackballProfile DefaultProfile => new()
    {
        Name = "Default",
        Mappings = new()
        {
            new ButtonMapping(buttonNumber: 0, label: "Left Button", action: ButtonAction.MouseLeftClick),
            new ButtonMapping(buttonNumber: 1, label: "Right Button", action: ButtonAction.MouseRightClick),
            new ButtonMapping(buttonNumber: 2, label: "Extra Button 1", action: ButtonAction.None),
            new ButtonMapping(buttonNumber: 3, label: "Extra Button 2", action: ButtonAction.None),
            new ButtonMapping(buttonNumber: 4, label: "Extra Button 3", action: ButtonAction.None),
            new ButtonMapping(buttonNumber: -100, label: "Scroll Up", action: ButtonAction.None),
            new ButtonMapping(buttonNumber: -101, label: "Scroll Down", action: ButtonAction.None)
        }
    };

    /// <summary>A new profile with left and right only.</summary>
    public static TrackballProfile MinimalProfile => new()
    {
        Name = "Default",
        Mappings = new()
        {
            new ButtonMapping(buttonNumber: 0, label: "Left Button", action: ButtonAction.MouseLeftClick),
            new ButtonMapping(buttonNumber: 1, label: "Right Button", action: ButtonAction.MouseRightClick)
        }
    };
}
