namespace Setup.Core.Install;

/// <summary>
/// One app installed by <see cref="StoreAppInstaller"/>.
/// </summary>
public sealed class InstalledAppInfo
{
    public string Name { get; set; } = string.Empty;

    public string Version { get; set; } = string.Empty;
}
