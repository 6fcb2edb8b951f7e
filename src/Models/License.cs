namespace ClickForge.Models;

public enum LicensePlan
{
    Trial,
    Expired,
    Pro15,
    Plus22
}

/// <summary>
/// What license.json holds for this install.
/// </summary>
public class LicenseRecord
{
    public string InstallId { get; set; } = "";
    public DateTime TrialStartUtc { get; set; }
    public string? LicenseKey { get; set; }
    public string? ActivatedPlan { get; set; }
}

/// <summary>
/// The license state that the window shows and unlocks features by.
/// </summary>
public class LicenseSnapshot
{
    public LicensePlan Plan { get; set; }
    public int TrialDaysRemaining { get; set; }
    public string InstallCode { get; set; } = "";
}
