namespace Setup.Core.Install;

/// <summary>
/// Outcome of <see cref="StoreAppInstaller.InstallAsync"/>.
/// </summary>
public sealed class StoreAppInstallResult
{
    public bool Success { get; set; }

    /// <summary>What failed, naming the app and the step; null on success.</summary>
    public string? Error { get; set; }

    /// <summary>The apps installed before the run ended.</summary>
    public List<InstalledAppInfo> Installed { get; } = [];
}
