namespace SELVEZO.CleanUninstaller.Models;

/// <summary>
/// The rating AppSafetyService gives an app, with the same rules as InstalledApp's.
/// </summary>
public sealed record AppSafetyAssessment(AppSafetyLevel Level, string Reason)
{
    public bool CanStandardUninstall => Level != AppSafetyLevel.Protected;

    public bool CanDeepClean => Level == AppSafetyLevel.Normal;
}
