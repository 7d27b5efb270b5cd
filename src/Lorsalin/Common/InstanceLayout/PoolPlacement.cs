namespace Lorsalin.Common.InstanceLayout;

/// <summary>
/// One file placed by <see cref="InstancePoolRouter"/>, as recorded in the pool ledger.
/// </summary>
public sealed class PoolPlacement
{
    public PoolPlacement(
        string relativePath,
        string targetPath,
        PoolDestination destination,
        string category,
        string releaseVersion,
        string flag,
        PlacementAction action,
        string collidedWith = null,
        string backupPath = null)
    {
        RelativePath = relativePath;
        TargetPath = targetPath;
        Destination = destination;
        Category = category;
        ReleaseVersion = releaseVersion;
        Flag = flag;
        Action = action;
        CollidedWith = collidedWith;
        BackupPath = backupPath;
    }

    /// <summary>Path of the file relative to its pool or host directory.</summary>
    public string RelativePath { get; }
    /// <summary>Full path the file was written to.</summary>
    public string TargetPath { get; }
    /// <summary>Pool or host directory the file went to.</summary>
    public PoolDestination Destination { get; }
    /// <summary>Release package category.</summary>
    public string Category { get; }
    /// <summary>Release version the file came with.</summary>
    public string ReleaseVersion { get; }
    /// <summary>Ledger flag, or null.</summary>
    public string Flag { get; }
    /// <summary>What was done with the file.</summary>
    public PlacementAction Action { get; }
    /// <summary>The file already on the probe path that a diverted file collided with, or null.</summary>
    public string CollidedWith { get; }
    /// <summary>Copy of the file this placement replaced, or null.</summary>
    public string BackupPath { get; }
}
