using System.Globalization;
using System.Text;
using Lorsalin.Common.HostRuntime;

namespace Lorsalin.Common.InstanceLayout;

/// <summary>
/// <para>
/// Routes an extracted Framework release payload into the framework pool of a Platform Base
/// (<see cref="PlatformLayoutPaths.FrameworkCurrent"/>) and/or the shared binary pools
/// (<see cref="PlatformLayoutPaths.DllsRoot"/> + NuGet + runtimes). Other release packages
/// are a complete deploy of a host directory and do not go through the pools — see
/// <see cref="DeployHostDir"/>.
/// </para>
/// <para>
/// In a Framework payload <c>runtimes/**</c> and <c>NugetLibs/**</c> are the only reserved
/// top-level directories and contribute to the NuGet pool. Every other top-level
/// subdirectory fails closed because the framework pool is loaded eagerly AND recursively
/// by Web.Portal/Web.Base.
/// </para>
/// </summary>
public static class InstancePoolRouter
{
    /// <summary>Reserved framework payload root holding .NET runtime-specific files.</summary>
    public const string RuntimesDirectoryName = "runtimes";
    /// <summary>Reserved framework payload root holding NuGet-derived packages.</summary>
    public const string NugetLibsDirectoryName = "NugetLibs";
    /// <summary>Version marker file kept in the framework pool.</summary>
    public const string VersionMarkerFileName = ".version";
    /// <summary>A generated application (<c>CR_*</c>) assembly was placed in the framework
    /// pool.</summary>
    public const string FlagGeneratedAppInFrameworkPool = "generated-app-in-framework-pool";
    /// <summary>A file of the previous install that the payload did not carry and that was
    /// kept in place.</summary>
    public const string FlagRetainedNotInPayload = "retained-not-in-payload";
    /// <summary>A managed file (.dll, .pdb) of the previous install that the payload did not
    /// carry and that was deleted. Opt-in; configuration files are never purged.</summary>
    public const string FlagPurgedNotInPayload = "purged-not-in-payload";
    /// <summary>A payload assembly was NOT put on a shared-pool probe path because a
    /// different file of the same assembly name already occupies that path; the payload
    /// copy is parked under <c>_incoming-&lt;release&gt;</c> instead.</summary>
    public const string FlagSharedPoolCollision = "shared-pool-collision";
    /// <summary>Name prefix of the per-release quarantine directory. Collision scans skip it.</summary>
    public const string IncomingDirectoryPrefix = "_incoming-";
    /// <summary>Pool label of the NugetLibs pool.</summary>
    private const string NugetLibsPoolLabel = "NugetLibs";
    /// <summary>Category recorded for every pool placement made by the router.</summary>
    private const string FrameworkCategoryName = "Framework";

    /// <summary>Ledger summary file (<c>pool-manifest.json</c>) name.</summary>
    public const string LedgerFileName = "pool-manifest.json";

    /// <summary>Path comparison of the host's file system.</summary>
    private static readonly StringComparison PathComparison =
        OperatingSystem.IsWindows() ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal;

    /// <summary>
    /// File names of the markers that live in the framework pool.
    /// </summary>
    private static readonly string[] PoolResidentFileNames = [VersionMarkerFileName];

    /// <summary>True when the file name is one of the pool markers.</summary>
    public static bool IsPoolResidentMarker(string fileName) =>
        PoolResidentFileNames.Any(marker =>
            string.Equals(marker, fileName, StringComparison.OrdinalIgnoreCase));

    private static string Sanitize(string value)
    {
        foreach (var c in Path.GetInvalidFileNameChars())
            value = value.Replace(c, '_');
        return value;
    }

    /// <summary>
    /// Copy one file while carrying its executable mode forward;
    /// <see cref="HostLaunchCore.CarryExecutableMode"/> reports whether a mode was carried.
    /// </summary>
    private static void CopyWithMode(string sourceFile, string target, CopyStats stats)
    {
        File.Copy(sourceFile, target, overwrite: true);
        if (HostLaunchCore.CarryExecutableMode(sourceFile, target) && stats is not null)
            stats.ModesCarried++;
    }

    /// <summary>
    /// The existing directory entry that names <paramref name="target"/>, matched
    /// case-insensitively, or null when none. A path that differs from it only in case is
    /// the same store location on a case-insensitive loader root.
    /// </summary>
    private static string FindExistingEntry(string target)
    {
        var dir = Path.GetDirectoryName(target);
        if (string.IsNullOrEmpty(dir) || !Directory.Exists(dir))
            return null;
        var wanted = Path.GetFileName(target);
        foreach (var entry in Directory.EnumerateFiles(dir, "*", SearchOption.TopDirectoryOnly))
        {
            if (string.Equals(Path.GetFileName(entry), wanted, StringComparison.OrdinalIgnoreCase))
                return entry;
        }
        return null;
    }

    /// <summary>
    /// An I/O error rendered with the exception type, the Win32 error code and the HRESULT.
    /// </summary>
    private static string DescribeIoError(Exception ex)
    {
        // A Win32Exception carries its own native code; otherwise only an HRESULT built from a
        // Win32 error (facility 7, 0x8007xxxx) yields its low 16 bits, e.g. 0x80070005 gives
        // errno=5. Any other HRESULT reports 0.
        var code = ex is System.ComponentModel.Win32Exception win32
            ? win32.NativeErrorCode
            : (ex.HResult & unchecked((int)0xFFFF0000)) == unchecked((int)0x80070000)
                ? ex.HResult & 0xFFFF
                : 0;
        return ex.GetType().Name
               + " errno=" + code.ToString(CultureInfo.InvariantCulture)
               + " hresult=0x" + ex.HResult.ToString("x8", CultureInfo.InvariantCulture);
    }

    /// <summary>true for platform-owned shared assemblies that belong in
    /// <see cref="PlatformLayoutPaths.FrameworkCurrent"/> (Lorsalin.*, CR_*).</summary>
    public static bool IsPlatformOwned(string fileName)
        => fileName.StartsWith("Lorsalin.", StringComparison.OrdinalIgnoreCase)
           || fileName.StartsWith("CR_", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// <c>CR_*</c> is the generated-application assembly contract. Such an assembly placed in
    /// the framework pool is flagged in the ledger.
    /// </summary>
    public static bool IsGeneratedApplication(string fileName)
        => fileName.StartsWith("CR_", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Resolves the actual binary payload root inside a release archive extraction: the
    /// inner <c>Binaries/</c> subdir if it exists, otherwise the extraction root itself.
    /// </summary>
    public static string ResolveBinariesDir(string unpackDir)
    {
        var nested = Path.Combine(unpackDir, "Binaries");
        return Directory.Exists(nested) ? nested : unpackDir;
    }

    /// <summary>
    /// Route one extracted Framework payload root into the shared pool roots. The caller
    /// must already have unpacked the release-package archive.
    /// </summary>
    /// <param name="binariesDir">Unpack dir of the Framework package.</param>
    /// <param name="frameworkDir"><see cref="PlatformLayoutPaths.FrameworkCurrent"/> (platform-owned assemblies).</param>
    /// <param name="dllsRoot"><see cref="PlatformLayoutPaths.DllsRoot"/> (foreign plugin assemblies).</param>
    /// <param name="nugetsRoot"><see cref="PlatformLayoutPaths.NugetsRoot"/> (NuGet libs + runtime packs).</param>
    /// <param name="releaseVersion">release version stamped on each placement's ledger entry.</param>
    /// <param name="log">optional progress sink.</param>
    /// <param name="sharedPoolBackupRoot">optional directory receiving a copy of every overwritten shared-pool file.</param>
    public static IReadOnlyList<PoolPlacement> RouteFrameworkPayload(
        string binariesDir,
        string frameworkDir,
        string dllsRoot,
        string nugetsRoot,
        string releaseVersion,
        Action<string> log = null,
        string sharedPoolBackupRoot = null)
    {
        if (string.IsNullOrWhiteSpace(binariesDir)) throw new ArgumentException("binariesDir is required.", nameof(binariesDir));
        if (string.IsNullOrWhiteSpace(frameworkDir)) throw new ArgumentException("frameworkDir is required.", nameof(frameworkDir));
        if (string.IsNullOrWhiteSpace(dllsRoot)) throw new ArgumentException("dllsRoot is required.", nameof(dllsRoot));
        if (string.IsNullOrWhiteSpace(nugetsRoot)) throw new ArgumentException("nugetsRoot is required.", nameof(nugetsRoot));

        // A Platform Base release is Framework-only. Only the runtimes and NuGet roots may
        // appear as top-level directories; reject the complete residual set before creating
        // or updating anything.
        var runtimesLeaf = ResolveRuntimesLeaf(binariesDir, log);
        var nugetLibsLeaf = ResolveNugetLibsLeaf(binariesDir, log);
        // Top-level directories are compared ordinally with the resolved leaves, so a second case
        // variant next to the exact name still counts as unexpected and fails the run.
        var unexpectedRoots = Directory.EnumerateDirectories(binariesDir, "*", SearchOption.TopDirectoryOnly)
            .Select(Path.GetFileName)
            .Where(leaf =>
                (runtimesLeaf == null || !string.Equals(leaf, runtimesLeaf, StringComparison.Ordinal)) &&
                (nugetLibsLeaf == null || !string.Equals(leaf, nugetLibsLeaf, StringComparison.Ordinal)))
            .ToList();
        if (unexpectedRoots.Count > 0)
            throw new PoolLayoutException(
                $"Framework payload carries {unexpectedRoots.Count} unexpected top-level " +
                $"{(unexpectedRoots.Count == 1 ? "subdirectory" : "subdirectories")}: " +
                $"{string.Join(", ", unexpectedRoots)}. Only 'runtimes' and 'NugetLibs' are routable. " +
                "The framework pool is loaded eagerly AND recursively by Web.Portal/Web.Base, so an " +
                "unknown subtree would become a boot-time load candidate. Either route the subtree " +
                "explicitly in InstancePoolRouter or keep it out of the Framework category package.");

        // The pool roots are created only after every layout check has passed, so a rejected
        // payload leaves no new directories behind.
        Directory.CreateDirectory(frameworkDir);
        Directory.CreateDirectory(dllsRoot);
        Directory.CreateDirectory(nugetsRoot);

        var placements = new List<PoolPlacement>();
        var stats = new CopyStats();
        try
        {
            // Placements are appended as each file is written, which lets the catch block undo
            // exactly what was done before the failure.
            RouteCore(
                binariesDir,
                frameworkDir,
                dllsRoot,
                nugetsRoot,
                releaseVersion,
                log,
                sharedPoolBackupRoot,
                placements,
                runtimesLeaf,
                nugetLibsLeaf,
                stats);
        }
        catch
        {
            // Roll back what this run wrote into the shared pools so a failed run does not
            // leave them half updated.
            var sharedPoolStillChanged = UndoSharedPoolChanges(placements, log);
            if (sharedPoolStillChanged.Count > 0 && log is not null)
                log(
                    $"[warn] route[{FrameworkCategoryName}]: routing failed AND {sharedPoolStillChanged.Count} shared-pool " +
                    $"write(s) could not be undone; the pools are in a mixed state: {string.Join("; ", sharedPoolStillChanged)}");
            // The original exception is rethrown after the undo attempt, so callers always see the
            // routing failure rather than an undo result.
            throw;
        }

        // Diverted files are reported, not refused; the caller decides.
        var diverted = placements.Count(p => p.Action == PlacementAction.DivertedCollision);
        if (log is not null)
            log($"[pool] placed={placements.Count(p => p.Action != PlacementAction.DivertedCollision)} " +
                $"backed-up={placements.Count(p => !string.IsNullOrEmpty(p.BackupPath))} " +
                $"diverted={diverted} modes-carried={stats.ModesCarried}");
        if (diverted > 0 && log is not null)
            log(
                $"[warn] route[{FrameworkCategoryName}]: {diverted} payload file(s) were NOT put into the shared pools " +
                $"because a different file of the same assembly name already occupies the probe path. They are " +
                $"parked under '{IncomingDirectoryPrefix}{releaseVersion}' and listed in the pool ledger as " +
                $"'{FlagSharedPoolCollision}'. The instance keeps the assembly it was already binding to; adopting " +
                $"the new one is a deliberate, separate decision.");

        // Only .dll diversions are listed here, because those are the files the instance keeps
        // loading from the previous copy.
        var divertedAssemblies = placements
            .Where(p => p.Action == PlacementAction.DivertedCollision
                        && p.RelativePath.EndsWith(".dll", StringComparison.OrdinalIgnoreCase))
            .Select(p => Path.GetFileName(p.RelativePath)).ToList();
        if (divertedAssemblies.Count > 0)
        {
            var preview = string.Join(", ", divertedAssemblies.Take(10));
            // At most ten names are shown, e.g. twelve diversions print ten names and "(+2 more)".
            if (divertedAssemblies.Count > 10) preview += $", ... (+{divertedAssemblies.Count - 10} more)";
            if (log is not null)
                log($"route[{FrameworkCategoryName}]: WARNING {divertedAssemblies.Count} assembly(ies) parked under " +
                    $"'{IncomingDirectoryPrefix}{releaseVersion}' and are NOT on any probe path: {preview}. " +
                    "The instance will keep loading the copies already in the pool, so this release's version of " +
                    "each of these is INSTALLED BUT NOT IN USE.");
        }
        return placements;
    }

    /// <summary>
    /// Finds the release-owned <c>runtimes</c> root, preferring the exact reserved name and
    /// falling back, with a warning, to a directory whose name differs only in case.
    /// </summary>
    private static string ResolveRuntimesLeaf(string binariesDir, Action<string> log)
    {
        string exactLeaf = null;
        string driftLeaf = null;
        foreach (var directory in Directory.EnumerateDirectories(binariesDir, "*", SearchOption.TopDirectoryOnly))
        {
            var leaf = Path.GetFileName(directory);
            if (string.IsNullOrEmpty(leaf) || !string.Equals(leaf, RuntimesDirectoryName, StringComparison.OrdinalIgnoreCase))
                continue;
            // The exact reserved name wins even when it is enumerated after a case variant; of
            // several variants only the first seen is kept.
            if (string.Equals(leaf, RuntimesDirectoryName, StringComparison.Ordinal)) exactLeaf = leaf;
            else driftLeaf ??= leaf;
        }
        if (exactLeaf is not null)
        {
            if (driftLeaf is not null && log is not null)
                log($"[warn] runtimes payload carries BOTH '{exactLeaf}' and '{driftLeaf}'; routing '{exactLeaf}' — " +
                    $"'{driftLeaf}' will be rejected by the unexpected-subdirectory guard rather than dropped.");
            return exactLeaf;
        }
        if (driftLeaf is not null)
        {
            if (log is not null)
                log($"[warn] runtimes payload directory '{driftLeaf}' differs in case from " +
                    $"'{RuntimesDirectoryName}' — using '{driftLeaf}'.");
            return driftLeaf;
        }
        if (log is not null) log("[info] runtimes payload not present");
        return null;
    }

    /// <summary>
    /// Finds the release-owned <c>NugetLibs</c> root, preferring the exact name and
    /// falling back, with a warning, to a directory whose name differs only in case.
    /// </summary>
    private static string ResolveNugetLibsLeaf(string binariesDir, Action<string> log)
    {
        string exactLeaf = null;
        string driftLeaf = null;
        foreach (var directory in Directory.EnumerateDirectories(binariesDir, "*", SearchOption.TopDirectoryOnly))
        {
            var leaf = Path.GetFileName(directory);
            if (string.IsNullOrEmpty(leaf)
                || !string.Equals(leaf, NugetLibsDirectoryName, StringComparison.OrdinalIgnoreCase))
                continue;
            if (string.Equals(leaf, NugetLibsDirectoryName, StringComparison.Ordinal)) exactLeaf = leaf;
            else driftLeaf ??= leaf;
        }
        if (exactLeaf is not null)
        {
            if (driftLeaf is not null && log is not null)
                log($"[warn] {NugetLibsDirectoryName} payload carries BOTH '{exactLeaf}' and '{driftLeaf}'; routing '{exactLeaf}' — " +
                    $"'{driftLeaf}' will be rejected by the unexpected-subdirectory guard rather than dropped.");
            return exactLeaf;
        }
        if (driftLeaf is not null)
        {
            if (log is not null)
                log($"[warn] {NugetLibsDirectoryName} payload directory '{driftLeaf}' differs in case from " +
                    $"'{NugetLibsDirectoryName}' — using '{driftLeaf}'.");
            return driftLeaf;
        }
        if (log is not null) log($"[info] {NugetLibsDirectoryName} payload not present");
        return null;
    }

    private static void RouteCore(
        string binariesDir,
        string frameworkDir,
        string dllsRoot,
        string nugetsRoot,
        string releaseVersion,
        Action<string> log,
        string sharedPoolBackupRoot,
        List<PoolPlacement> placements,
        string runtimesLeaf,
        string nugetLibsLeaf,
        CopyStats stats)
    {
        // ---- nugets/runtimes/**, nugets/NugetLibs/** -------------------------------------------
        // Resolved in the caller; internal payload structure below those leaves is kept as is.
        // A leaf can be absent.
        if (runtimesLeaf is not null)
        {
            var runtimesSrc = Path.Combine(binariesDir, runtimesLeaf);
            var runtimesDest = Path.Combine(nugetsRoot, RuntimesDirectoryName);
            Directory.CreateDirectory(runtimesDest);
            var count = 0;
            foreach (var file in Directory.EnumerateFiles(runtimesSrc, "*", SearchOption.AllDirectories))
            {
                var rel = Path.GetRelativePath(runtimesSrc, file);
                placements.Add(PlaceIntoSharedPool(
                    file, runtimesDest, rel, nugetsRoot,
                    PoolDestination.NugetsRuntimes,
                    Path.Combine(RuntimesDirectoryName, rel),
                    releaseVersion, sharedPoolBackupRoot, "Nugets", log, stats));
                count++;
            }
            if (log is not null) log($"route[{FrameworkCategoryName}]: {count} file(s) from '{runtimesLeaf}/**' -> {runtimesDest}");
        }

        if (nugetLibsLeaf is not null)
        {
            var nugetsSrc = Path.Combine(binariesDir, nugetLibsLeaf);
            var nugetsDest = Path.Combine(nugetsRoot, NugetLibsDirectoryName);
            Directory.CreateDirectory(nugetsDest);
            var count = 0;
            foreach (var file in Directory.EnumerateFiles(nugetsSrc, "*", SearchOption.AllDirectories))
            {
                var rel = Path.GetRelativePath(nugetsSrc, file);
                placements.Add(PlaceIntoSharedPool(
                    file, nugetsDest, rel, nugetsRoot,
                    PoolDestination.NugetsLibs,
                    Path.Combine(NugetLibsDirectoryName, rel),
                    releaseVersion, sharedPoolBackupRoot, NugetLibsPoolLabel, log, stats));
                count++;
            }
            if (log is not null) log($"route[{FrameworkCategoryName}]: {count} file(s) from '{nugetLibsLeaf}/**' -> {nugetsDest}");
        }

        // ---- top-level files of the payload root -----------------------------------------------
        // platform-owned (Lorsalin.*, CR_*) and pool markers -> FrameworkCurrent; every other
        // file -> DllsRoot. A CR_* assembly landing in FrameworkCurrent is flagged.
        var fwCount = 0;
        var dllsCount = 0;
        var generatedAppInFramework = new List<string>();
        foreach (var file in Directory.EnumerateFiles(binariesDir, "*", SearchOption.TopDirectoryOnly))
        {
            var fileName = Path.GetFileName(file);
            // Marker files such as .version belong with the framework pool even though they are
            // not assemblies.
            if (IsPlatformOwned(fileName) || IsPoolResidentMarker(fileName))
            {
                string flag = null;
                if (IsGeneratedApplication(fileName))
                {
                    flag = FlagGeneratedAppInFrameworkPool;
                    generatedAppInFramework.Add(fileName);
                }
                var frameworkTarget = Path.Combine(frameworkDir, fileName);
                // Framework pool files are overwritten without collision check or backup, and are
                // recorded as Added even when they replaced a file.
                CopyWithMode(file, frameworkTarget, stats);
                placements.Add(new PoolPlacement(
                    fileName, frameworkTarget,
                    PoolDestination.Framework, FrameworkCategoryName,
                    releaseVersion, flag,
                    PlacementAction.Added));
                fwCount++;
            }
            else
            {
                // Files not platform-owned go to the Dlls pool and are scanned for collisions
                // across the whole Dlls root.
                placements.Add(PlaceIntoSharedPool(
                    file, dllsRoot, fileName, dllsRoot,
                    PoolDestination.Dlls,
                    fileName,
                    releaseVersion, sharedPoolBackupRoot, "Dlls", log, stats));
                dllsCount++;
            }
        }
        if (log is not null) log($"route[{FrameworkCategoryName}]: {fwCount} platform-owned -> {frameworkDir}; {dllsCount} foreign -> {dllsRoot}");
        if (generatedAppInFramework.Count > 0 && log is not null)
            log($"[warn] route[{FrameworkCategoryName}]: {generatedAppInFramework.Count} generated-application " +
                $"{(generatedAppInFramework.Count == 1 ? "assembly" : "assemblies")} placed in the framework pool " +
                $"({string.Join(", ", generatedAppInFramework)}). A CR_* assembly here can collide with the same " +
                "types shipped by an installed application. Flagged as 'generated-app-in-framework-pool' in the " +
                "pool ledger.");
    }

    /// <summary>
    /// One payload file into a shared pool. A managed assembly whose name is already taken by
    /// a different file on the pool's probe path is parked under the release's quarantine
    /// directory instead; a same-named file already at the target is backed up before the
    /// overwrite when a backup location was chosen.
    /// </summary>
    private static PoolPlacement PlaceIntoSharedPool(
        string sourceFile,
        string destDirRoot,
        string relativeInDest,
        string collisionScanRoot,
        PoolDestination destination,
        string ledgerRelativePath,
        string releaseVersion,
        string backupRoot,
        string poolLabel,
        Action<string> log,
        CopyStats stats = null)
    {
        var target = Path.Combine(destDirRoot, relativeInDest);

        // Collision: a payload assembly must not overwrite or merely trail the identically
        // named assembly already visible elsewhere on the pool's probe path.
        if (IsManagedProbeCandidate(relativeInDest, poolLabel))
        {
            var rival = FindRivalInPool(collisionScanRoot, Path.GetFileName(relativeInDest), target, poolLabel);
            if (rival is not null)
            {
                // The release version is sanitized because it becomes one directory name; the
                // relative path is kept so the parked tree mirrors where the file would have gone.
                var diverted = Path.Combine(collisionScanRoot, IncomingDirectoryPrefix + Sanitize(releaseVersion), relativeInDest);
                Directory.CreateDirectory(Path.GetDirectoryName(diverted));
                CopyWithMode(sourceFile, diverted, stats);
                if (log is not null)
                    log($"[warn] shared-pool collision [{poolLabel}]: '{Path.GetFileName(relativeInDest)}' already present as " +
                        $"'{rival}'; payload copy parked at '{diverted}' and NOT added to the probe path.");
                return new PoolPlacement(
                    ledgerRelativePath, diverted, destination, FrameworkCategoryName, releaseVersion,
                    FlagSharedPoolCollision, PlacementAction.DivertedCollision, collidedWith: rival);
            }
        }

        Directory.CreateDirectory(Path.GetDirectoryName(target));
        // An entry whose path differs from the payload's only in case refers to the same file
        // on a case-insensitive file system; overwrite it instead of writing a second entry.
        var existingEntry = FindExistingEntry(target);
        string backupSource = null;

        var action = PlacementAction.Added;
        if (existingEntry is not null)
        {
            action = PlacementAction.Overwritten;
            // The comparison uses the host's path rules, so on Windows a case-only difference
            // counts as the same path and logs no drift, while on other systems the existing
            // differently-cased entry becomes the target.
            if (!string.Equals(existingEntry, target, PathComparison))
            {
                if (log is not null)
                    log($"[warn] shared-pool case drift [{poolLabel}]: payload '{Path.GetFileName(relativeInDest)}' matches existing " +
                        $"'{Path.GetFileName(existingEntry)}' at '{existingEntry}'; overwriting that entry instead of " +
                        "writing a second file with the same simple name.");
                target = existingEntry;
            }
            // The backup is taken from the entry actually being replaced and keyed by pool label
            // plus the payload's relative path, which is where the rollback reads it from.
            if (!string.IsNullOrWhiteSpace(backupRoot))
            {
                backupSource = Path.Combine(backupRoot, poolLabel, relativeInDest);
                Directory.CreateDirectory(Path.GetDirectoryName(backupSource));
                CopyWithMode(existingEntry, backupSource, null);
            }
        }

        // Placements are returned only after the copy succeeds, so a copy that throws leaves no
        // ledger or undo entry for that file.
        CopyWithMode(sourceFile, target, stats);
        return new PoolPlacement(
            ledgerRelativePath, target, destination, FrameworkCategoryName, releaseVersion, null, action,
            backupPath: backupSource);
    }

    private static bool IsManagedProbeCandidate(string relativePath, string poolLabel)
    {
        // Dlls counts every .dll as probed; NugetLibs never takes part in collision checks; under
        // runtimes only files with a "lib" path segment do, e.g. "win-x64/lib/net8.0/A.dll" is a
        // candidate while "win-x64/native/A.dll" is not.
        if (!relativePath.EndsWith(".dll", StringComparison.OrdinalIgnoreCase)) return false;
        if (string.Equals(poolLabel, "Dlls", PathComparison)) return true;
        if (string.Equals(poolLabel, NugetLibsPoolLabel, PathComparison)) return false;
        // In the runtimes pool only assemblies below a lib directory are managed probe candidates.
        var segments = relativePath.Split(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        return segments.Any(s => string.Equals(s, "lib", PathComparison));
    }

    private static string FindRivalInPool(string poolRoot, string fileName, string target, string poolLabel)
    {
        if (!Directory.Exists(poolRoot)) return null;
        foreach (var candidate in Directory.EnumerateFiles(poolRoot, "*", SearchOption.AllDirectories))
        {
            if (!string.Equals(Path.GetFileName(candidate), fileName, StringComparison.OrdinalIgnoreCase)) continue;
            // The target itself is not a rival: a file already at the exact probe path is an
            // overwrite, handled after the collision check by backup and replace.
            if (string.Equals(candidate, target, PathComparison)) continue;
            var rel = Path.GetRelativePath(poolRoot, candidate);
            // Earlier quarantined copies sit under the scan root but on no probe path, so they
            // must never count as a rival or every later release would divert again.
            if (rel.StartsWith(IncomingDirectoryPrefix, PathComparison)) continue;
            if (!IsManagedProbeCandidate(rel, poolLabel)) continue;
            // runtimes/<rid>/ holds one probe path per platform identifier, so a copy under
            // another identifier, e.g. "runtimes/linux-x64/lib/..." for "runtimes/win-x64/lib/...",
            // is no rival.
            var relSegments = rel.Split(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            var targetSegments = Path.GetRelativePath(poolRoot, target).Split(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            if (relSegments.Length > 2 && targetSegments.Length > 2
                && string.Equals(relSegments[0], RuntimesDirectoryName, PathComparison)
                && string.Equals(targetSegments[0], RuntimesDirectoryName, PathComparison)
                && !string.Equals(relSegments[1], targetSegments[1], PathComparison)) continue;
            return candidate;
        }
        return null;
    }

    /// <summary>
    /// Inverse of one router run over the shared pools: restore every overwritten file
    /// from its backup and delete placements this run created. Framework and host-directory
    /// placements are never undone here.
    /// </summary>
    /// <returns>Paths that could not be restored, for the caller's diagnostics.</returns>
    public static IReadOnlyList<string> UndoSharedPoolChanges(
        IEnumerable<PoolPlacement> placements,
        Action<string> log = null)
    {
        var unrestored = new List<string>();
        // Undo runs newest first so that, when one run both added and overwrote the same path, the
        // earliest state is the one left behind. Framework pool files are copied straight over and
        // have no backup, so they are left as written.
        foreach (var placement in placements.Where(p => p.Destination is PoolDestination.Dlls
                                                  or PoolDestination.NugetsRuntimes
                                                  or PoolDestination.NugetsLibs).Reverse())
        {
            try
            {
                switch (placement.Action)
                {
                    // A restore is attempted only when the backup file still exists; otherwise the
                    // overwrite cannot be reversed and is reported instead of guessed.
                    case PlacementAction.Overwritten
                        when !string.IsNullOrWhiteSpace(placement.BackupPath) && File.Exists(placement.BackupPath):
                        CopyWithMode(placement.BackupPath, placement.TargetPath, null);
                        break;
                    case PlacementAction.Overwritten:
                        unrestored.Add(placement.TargetPath + " (overwritten with no backup)");
                        break;
                    case PlacementAction.Added:
                    // A diverted copy lives only under the quarantine directory, so deleting it
                    // touches no probe path.
                    case PlacementAction.DivertedCollision:
                        if (File.Exists(placement.TargetPath)) File.Delete(placement.TargetPath);
                        break;
                }
            }
            catch (Exception ex)
            {
                unrestored.Add(placement.TargetPath + " (" + ex.Message + ")");
            }
        }
        if (log is not null)
            log(unrestored.Count == 0
                ? "shared pools restored to their pre-apply state"
                : $"[warn] shared-pool restore incomplete: {unrestored.Count} item(s) could not be undone");
        return unrestored;
    }

    /// <summary>
    /// Deploy <paramref name="binariesDir"/> into an instance's own application host
    /// directory, RESTORING the prior instance content from <paramref name="backupPath"/>
    /// first, so files the release does not carry keep their prior content. The instance's
    /// own configuration files survive the overlay.
    /// </summary>
    /// <param name="purgeManagedNotInPayload">
    /// Opts into purge: managed files (.dll/.pdb) of the previous install that the payload
    /// does NOT carry are deleted rather than retained. Default is RETAIN. Configuration
    /// files are never purged.
    /// </param>
    public static IReadOnlyList<PoolPlacement> DeployHostDir(
        string binariesDir,
        string targetDir,
        string backupPath,
        string category,
        string releaseVersion,
        Action<string> log = null,
        bool purgeManagedNotInPayload = false)
    {
        if (string.IsNullOrWhiteSpace(binariesDir)) throw new ArgumentException("binariesDir is required.", nameof(binariesDir));
        if (string.IsNullOrWhiteSpace(targetDir)) throw new ArgumentException("targetDir is required.", nameof(targetDir));

        Directory.CreateDirectory(targetDir);

        var stats = new CopyStats();
        // Restoring the backup first means the overlay starts from the prior instance content, so
        // files missing from the payload keep their earlier bytes.
        if (!string.IsNullOrWhiteSpace(backupPath) && Directory.Exists(backupPath))
        {
            CopyTreeOverwrite(backupPath, targetDir, stats);
            if (log is not null) log($"deploy[{category}]: restored {backupPath} -> {targetDir}; payload will be overlaid on top");
        }

        // Configuration that belongs to THIS instance, not to the package. It is snapshotted
        // before the overlay and written back afterwards, so the package's copy never replaces it.
        var preservedConfig = SnapshotConfigFiles(targetDir, log);

        // Snapshot the old catalog before the overlay; what the payload does not overwrite is
        // left over from the previous install.
        var oldCatalog = Directory.Exists(targetDir)
            ? new HashSet<string>(Directory.EnumerateFiles(targetDir, "*", SearchOption.AllDirectories)
                .Select(f => Path.GetRelativePath(targetDir, f)), StringComparer.OrdinalIgnoreCase)
            : new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        var placements = new List<PoolPlacement>();
        foreach (var file in Directory.EnumerateFiles(binariesDir, "*", SearchOption.AllDirectories))
        {
            var rel = Path.GetRelativePath(binariesDir, file);
            var target = Path.Combine(targetDir, rel);
            Directory.CreateDirectory(Path.GetDirectoryName(target));
            CopyWithMode(file, target, stats);
            oldCatalog.Remove(rel);
            placements.Add(new PoolPlacement(
                rel, target, PoolDestination.HostDirectory, category, releaseVersion, null, PlacementAction.Added));
        }

        // Restored over the payload on purpose — see the comment above.
        RestoreConfigFiles(targetDir, preservedConfig, log);

        var fromPayload = placements.Count;
        var purged = 0;
        var retained = 0;
        var purgeFailed = 0;
        foreach (var rel in oldCatalog)
        {
            var leftover = Path.Combine(targetDir, rel);
            var isManaged = rel.EndsWith(".dll", StringComparison.OrdinalIgnoreCase)
                            || rel.EndsWith(".pdb", StringComparison.OrdinalIgnoreCase);

            // Configuration files are excluded from purge even if a name ends in .dll or .pdb, and
            // only .dll and .pdb are ever deleted.
            if (purgeManagedNotInPayload && isManaged && !IsPreservedConfigFile(rel))
            {
                try
                {
                    if (File.Exists(leftover)) File.Delete(leftover);
                    placements.Add(new PoolPlacement(
                        rel, leftover, PoolDestination.HostDirectory, category, releaseVersion,
                        FlagPurgedNotInPayload, PlacementAction.Removed));
                    purged++;
                    // A successful purge records a Removed placement; falling through after a
                    // failed delete records the file as retained instead.
                    continue; // purged - don't also flag retained
                }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
                {
                    purgeFailed++;
                    if (log is not null)
                        log($"[warn] deploy[{category}]: could not purge '{rel}': {DescribeIoError(ex)}. " +
                            $"Kept and reported as retained.");
                }
            }

            // Retained leftovers are recorded as Added with a flag so the ledger lists every file
            // that is present in the host directory.
            placements.Add(new PoolPlacement(
                rel, leftover, PoolDestination.HostDirectory, category, releaseVersion,
                FlagRetainedNotInPayload, PlacementAction.Added));
            retained++;
        }

        if (log is not null)
            log($"deploy[{category}]: {fromPayload} from payload, {retained} retained from the previous install, " +
                $"{purged} purged (not in payload), " +
                $"{preservedConfig.Count} config file(s) preserved, {stats.ModesCarried} executable mode(s) carried");
        if (purgeFailed > 0 && log is not null)
            log($"[warn] deploy[{category}]: {purgeFailed} stale managed file(s) could not be deleted " +
                $"and remain in the host directory. They stay eligible for local assembly resolution, " +
                $"so a stale copy may still win over the pooled one.");
        return placements;
    }

    /// <summary>
    /// Configuration that describes a specific instance rather than the package that was
    /// deployed into it, and is therefore preserved by <see cref="DeployHostDir"/>:
    /// <list type="bullet">
    /// <item><description><c>web.config</c> and any other <c>*.config</c>.</description></item>
    /// <item><description><c>appsettings*.json</c>.</description></item>
    /// </list>
    /// </summary>
    public static bool IsPreservedConfigFile(string path)
    {
        var name = Path.GetFileName(path);
        if (string.Equals(name, "web.config", StringComparison.OrdinalIgnoreCase)) return true;
        // Names ending in ".runtimeconfig.json" do not end in ".config" anyway; the extra check
        // keeps them out if the rule is widened.
        if (name.EndsWith(".config", StringComparison.OrdinalIgnoreCase)
            && !name.EndsWith(".runtimeconfig.json", StringComparison.OrdinalIgnoreCase))
            return true;
        if (name.StartsWith("appsettings", StringComparison.OrdinalIgnoreCase)
            && name.EndsWith(".json", StringComparison.OrdinalIgnoreCase)) return true;
        return false;
    }

    /// <summary>Read-only snapshot of the preserved configuration files currently in a
    /// host directory, keyed by their path relative to it.</summary>
    private static Dictionary<string, byte[]> SnapshotConfigFiles(string targetDir, Action<string> log)
    {
        var snapshot = new Dictionary<string, byte[]>(StringComparer.OrdinalIgnoreCase);
        if (!Directory.Exists(targetDir)) return snapshot;
        var unreadable = 0;
        foreach (var file in Directory.EnumerateFiles(targetDir, "*", SearchOption.AllDirectories))
        {
            if (!IsPreservedConfigFile(file)) continue;
            var rel = Path.GetRelativePath(targetDir, file);
            try { snapshot[rel] = File.ReadAllBytes(file); }
            catch (Exception ex)
            {
                // A config file we could not snapshot is simply NOT preserved — the payload's
                // copy of it survives the deploy.
                unreadable++;
                if (log is not null) log("[config] snapshot skipped '" + rel + "': " + DescribeIoError(ex));
            }
        }
        if (unreadable > 0 && log is not null)
            log($"[warn] config snapshot incomplete: {unreadable} of {unreadable + snapshot.Count} preserved config " +
                $"file(s) could not be read; the payload's copy of each will survive this deploy.");
        return snapshot;
    }

    private static void RestoreConfigFiles(string targetDir, Dictionary<string, byte[]> snapshot, Action<string> log)
    {
        // On a first install the snapshot is empty by definition; warn only when the target
        // does hold preserved-shape config files.
        if (snapshot.Count == 0)
        {
            if (Directory.Exists(targetDir)
                && Directory.EnumerateFiles(targetDir, "*", SearchOption.AllDirectories).Any(IsPreservedConfigFile)
                && log is not null)
                log("[warn] 0 config file(s) preserved — payload config will win. The target directory does " +
                    "hold preserved-shape config files, so this is a snapshot failure, not an empty instance.");
            return;
        }
        foreach (var (rel, content) in snapshot)
        {
            var target = Path.Combine(targetDir, rel);
            Directory.CreateDirectory(Path.GetDirectoryName(target));
            File.WriteAllBytes(target, content);
        }
    }

    /// <summary>Copies a directory tree over another, overwriting files present in both.</summary>
    public static void CopyTreeOverwrite(string source, string dest) => CopyTreeOverwrite(source, dest, null);

    private static void CopyTreeOverwrite(string source, string dest, CopyStats stats)
    {
        Directory.CreateDirectory(dest);
        // Directories are created in a first pass so empty source directories are reproduced too.
        foreach (var directory in Directory.EnumerateDirectories(source, "*", SearchOption.AllDirectories))
        {
            var rel = Path.GetRelativePath(source, directory);
            Directory.CreateDirectory(Path.Combine(dest, rel));
        }
        foreach (var file in Directory.EnumerateFiles(source, "*", SearchOption.AllDirectories))
        {
            var rel = Path.GetRelativePath(source, file);
            var target = Path.Combine(dest, rel);
            Directory.CreateDirectory(Path.GetDirectoryName(target));
            CopyWithMode(file, target, stats);
        }
    }

    public static void WriteLedger(string versionCurrentRoot, IEnumerable<PoolPlacement> placements, Action<string> log = null)
    {
        if (string.IsNullOrWhiteSpace(versionCurrentRoot))
            return;
        var ledgerPath = Path.Combine(versionCurrentRoot, LedgerFileName);

        // Key the ledger by target path so a retry (same files) doesn't multiply entries.
        var unique = new Dictionary<string, PoolPlacement>(StringComparer.OrdinalIgnoreCase);
        // Later placements for the same target replace earlier ones, so the ledger shows the last
        // action taken for each file, e.g. a purge after a retain.
        foreach (var placement in placements) unique[placement.TargetPath] = placement;

        var sb = new StringBuilder();
        sb.Append("{\n  \"schema\": \"lorsalin.instance.pool-ledger@1\",\n");
        // The timestamp uses the invariant culture and a fixed UTC pattern so the ledger stays
        // comparable across hosts.
        sb.Append("  \"updatedUtc\": \"").Append(DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ssZ", CultureInfo.InvariantCulture)).Append("\",\n  \"placements\": [\n");
        var first = true;
        foreach (var p in unique.Values)
        {
            if (!first) sb.Append(",\n");
            first = false;
            sb.Append("    { \"file\": \"").Append(JsonEscape(p.RelativePath))
              .Append("\", \"target\": \"").Append(JsonEscape(p.TargetPath))
              .Append("\", \"pool\": \"").Append(p.Destination.ToString())
              .Append("\", \"category\": \"").Append(JsonEscape(p.Category))
              .Append("\", \"release\": \"").Append(JsonEscape(p.ReleaseVersion))
              .Append("\", \"action\": \"").Append(p.Action.ToString()).Append('"');
            if (!string.IsNullOrEmpty(p.Flag))
                sb.Append(", \"flag\": \"").Append(JsonEscape(p.Flag)).Append('"');
            if (!string.IsNullOrEmpty(p.CollidedWith))
                sb.Append(", \"collidedWith\": \"").Append(JsonEscape(p.CollidedWith)).Append('"');
            sb.Append(" }");
        }
        sb.Append("\n  ]\n}\n");
        Directory.CreateDirectory(versionCurrentRoot);
        // UTF-8 without a byte order mark keeps the file a plain JSON document for readers that
        // reject a BOM.
        File.WriteAllText(ledgerPath, sb.ToString(), new UTF8Encoding(false));
        if (log is not null) log($"ledger: {unique.Count} placement(s) written to {ledgerPath}");
    }

    /// <summary>
    /// Escape a string for embedding inside a JSON string literal: <c>"</c> and <c>\</c>,
    /// the named escapes <c>\n \r \t</c>, and every other control character below U+0020
    /// as a <c>\u00XX</c> code-escape.
    /// </summary>
    private static string JsonEscape(string value)
    {
        var sb = new StringBuilder(value.Length + 8);
        foreach (var ch in value)
        {
            switch (ch)
            {
                case '"': sb.Append("\\\""); break;
                case '\\': sb.Append("\\\\"); break;
                case '\n': sb.Append("\\n"); break;
                case '\r': sb.Append("\\r"); break;
                case '\t': sb.Append("\\t"); break;
                default:
                    if (ch < 0x20)
                        sb.Append("\\u").Append(((int)ch).ToString("x4", CultureInfo.InvariantCulture));
                    else
                        sb.Append(ch);
                    break;
            }
        }
        return sb.ToString();
    }

    private sealed class CopyStats
    {
        internal int ModesCarried;
    }
}
