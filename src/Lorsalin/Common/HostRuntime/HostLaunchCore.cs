namespace Lorsalin.Common.HostRuntime;

/// <summary>
/// File-mode handling shared by the host launch and deploy code.
/// </summary>
public static class HostLaunchCore
{
    /// <summary>Every execute bit of a Unix file mode.</summary>
    private const UnixFileMode ExecuteBits =
        UnixFileMode.UserExecute | UnixFileMode.GroupExecute | UnixFileMode.OtherExecute;

    /// <summary>
    /// Carries the execute bits of <paramref name="sourceFile"/> over to
    /// <paramref name="targetFile"/> on a Unix file system.
    /// </summary>
    /// <returns>true when the source had execute bits and the target now has them; false when
    /// it had none, and always on Windows.</returns>
    public static bool CarryExecutableMode(string sourceFile, string targetFile)
    {
        if (OperatingSystem.IsWindows())
            return false;
        var execute = File.GetUnixFileMode(sourceFile) & ExecuteBits;
        if (execute == 0)
            return false;
        File.SetUnixFileMode(targetFile, File.GetUnixFileMode(targetFile) | execute);
        return true;
    }
}
