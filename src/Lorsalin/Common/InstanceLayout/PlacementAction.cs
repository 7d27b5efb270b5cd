namespace Lorsalin.Common.InstanceLayout;

/// <summary>
/// What was done with the file of a <see cref="PoolPlacement"/>; the name is written into the
/// ledger's <c>action</c> field.
/// </summary>
public enum PlacementAction
{
    /// <summary>The file was written where none stood, or was kept in place.</summary>
    Added,
    /// <summary>The file replaced an existing one.</summary>
    Overwritten,
    /// <summary>The file was deleted.</summary>
    Removed,
    /// <summary>The file was parked under the release's quarantine directory.</summary>
    DivertedCollision,
}
