namespace Lorsalin.Common.InstanceLayout;

/// <summary>
/// Where a <see cref="PoolPlacement"/> put its file; the name is written into the ledger's
/// <c>pool</c> field.
/// </summary>
public enum PoolDestination
{
    /// <summary>The framework pool (platform-owned assemblies and pool markers).</summary>
    Framework,
    /// <summary>The shared pool of foreign assemblies.</summary>
    Dlls,
    /// <summary>The <c>runtimes</c> part of the NuGet pool.</summary>
    NugetsRuntimes,
    /// <summary>The <c>NugetLibs</c> part of the NuGet pool.</summary>
    NugetsLibs,
    /// <summary>An instance's own application host directory.</summary>
    HostDirectory,
}
