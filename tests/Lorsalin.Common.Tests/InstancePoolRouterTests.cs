/*
 * Tests InstancePoolRouter against real files in a temporary root that each test instance creates
 * and Dispose deletes. Write builds payload, pool and backup trees under that root. Route calls
 * RouteFrameworkPayload with fixed fw, dlls and nugets pools, so each test varies only the
 * payload, the release and the backup folder. The tests cover framework routing with its
 * collision, case and failure handling, the undo of shared-pool changes, host-directory deployment
 * with and without purge, the ledger's JSON, tree copying and the file classification predicates.
 */
using Lorsalin.Common.InstanceLayout;

namespace Lorsalin.Common.Tests;

public sealed class InstancePoolRouterTests : IDisposable
{
    /// <summary>
    /// xUnit creates a new class instance for each test, so every test gets its own root; the
    /// prefix only names the folder.
    /// </summary>
    private readonly string _root = Directory.CreateTempSubdirectory("pool-router-").FullName;

    /// <summary>
    /// The recursive delete removes everything a test made under the root, including pools, backups
    /// and quarantine folders.
    /// </summary>
    public void Dispose() => Directory.Delete(_root, recursive: true);

    private string P(string rel) => Path.Combine(_root, rel);

    /// <summary>
    /// Creates any missing parent folders first, so a deep path such as
    /// rel/Binaries/NugetLibs/Pkg/lib/Pkg.dll takes one call; returns the full path for assertions.
    /// </summary>
    private string Write(string rel, string content)
    {
        var path = P(rel);
        Directory.CreateDirectory(Path.GetDirectoryName(path));
        File.WriteAllText(path, content);
        return path;
    }

    /// <summary>
    /// Passes no log, and passes a backup folder only when one is named. The default release 2.0 is
    /// what names the quarantine folder _incoming-2.0 checked below.
    /// </summary>
    private IReadOnlyList<PoolPlacement> Route(string payload, string release = "2.0", string backup = null) =>
        InstancePoolRouter.RouteFrameworkPayload(
            InstancePoolRouter.ResolveBinariesDir(P(payload)), P("fw"), P("dlls"), P("nugets"), release, null,
            backup is null ? null : P(backup));

    [Fact]
    public void RouteFrameworkPayload_RoutesEachFileToItsPool()
    {
        Write("rel/Binaries/Lorsalin.Core.dll", "core");
        Write("rel/Binaries/CR_Sales.dll", "cr");
        Write("rel/Binaries/.version", "2.0");
        Write("rel/Binaries/Foreign.dll", "new foreign");
        Write("rel/Binaries/Taken.dll", "new taken");
        Write("rel/Binaries/runtimes/linux-x64/native/libz.so", "native");
        Write("rel/Binaries/NugetLibs/Pkg/lib/Pkg.dll", "pkg");
        // Foreign.dll already sits at the dlls root, so it is expected to be overwritten with a
        // backup. Taken.dll exists only in a subfolder, which still counts as a rival and diverts
        // the payload copy.
        Write("dlls/Foreign.dll", "old foreign");
        Write("dlls/plugins/Taken.dll", "rival");

        var placements = Route("rel", backup: "backup");

        // Platform-owned assemblies and the .version marker go to the framework pool; a CR_
        // assembly also lands there but carries the generated-app flag.
        Assert.Equal("core", File.ReadAllText(P("fw/Lorsalin.Core.dll")));
        Assert.Equal("2.0", File.ReadAllText(P("fw/.version")));
        Assert.Equal(InstancePoolRouter.FlagGeneratedAppInFrameworkPool,
            placements.Single(p => p.RelativePath == "CR_Sales.dll").Flag);
        Assert.Equal("new foreign", File.ReadAllText(P("dlls/Foreign.dll")));
        // The backup keeps the replaced file under a folder named after its pool (Dlls) with the
        // same relative path.
        Assert.Equal("old foreign", File.ReadAllText(P("backup/Dlls/Foreign.dll")));
        Assert.Equal(PlacementAction.Overwritten, placements.Single(p => p.RelativePath == "Foreign.dll").Action);
        Assert.Equal("native", File.ReadAllText(P("nugets/runtimes/linux-x64/native/libz.so")));
        Assert.Equal("pkg", File.ReadAllText(P("nugets/NugetLibs/Pkg/lib/Pkg.dll")));
        // The colliding file is parked under dlls/_incoming-<release> rather than the dlls root,
        // and its placement records the full path of the rival it met.
        var parked = placements.Single(p => p.RelativePath == "Taken.dll");
        Assert.Equal(PlacementAction.DivertedCollision, parked.Action);
        Assert.Equal(InstancePoolRouter.FlagSharedPoolCollision, parked.Flag);
        Assert.Equal(P("dlls/plugins/Taken.dll"), parked.CollidedWith);
        Assert.Equal("new taken", File.ReadAllText(P("dlls/_incoming-2.0/Taken.dll")));
        Assert.False(File.Exists(P("dlls/Taken.dll")));
    }

    [Fact]
    public void RouteFrameworkPayload_UnexpectedTopLevelDirectory_RefusedBeforeAnyDirectoryIsCreated()
    {
        // No Binaries folder exists here, so the payload root itself is routed. The lowercase
        // runtimes folder is a routed pool folder in the first test; the case-differing Runtimes
        // and the unknown Extra are what the refusal must name.
        Write("rel/Lorsalin.Core.dll", "core");
        Write("rel/runtimes/a.so", "a");
        Write("rel/Runtimes/b.so", "b");
        Write("rel/Extra/x.dll", "x");

        var ex = Assert.Throws<PoolLayoutException>(() => Route("rel"));

        Assert.Contains("Runtimes", ex.Message);
        Assert.Contains("Extra", ex.Message);
        // Only rel remains, which shows the layout check runs before fw, dlls or nugets are
        // created.
        Assert.Equal(["rel"], Directory.GetDirectories(_root).Select(Path.GetFileName));
    }

    [Fact]
    public void RouteFrameworkPayload_ParkedIncomingCopyIsNoRivalOnTheNextRun()
    {
        Write("rel/Taken.dll", "payload");
        Write("dlls/plugins/Taken.dll", "rival");
        // The first run parks Taken.dll under dlls/_incoming-1.0 because of the plugins rival.
        // Deleting the rival leaves that parked copy as the only other Taken.dll in dlls.
        Route("rel", "1.0");
        File.Delete(P("dlls/plugins/Taken.dll"));

        // With release 1.1 the file must land at the dlls root as Added, so the earlier parked
        // copy does not count as a rival.
        var placement = Route("rel", "1.1").Single();

        Assert.Equal(PlacementAction.Added, placement.Action);
        Assert.Equal(P("dlls/Taken.dll"), placement.TargetPath);
    }

    [Fact]
    public void RouteFrameworkPayload_CaseDriftOverwritesTheExistingEntry()
    {
        // The payload and pool names differ only in case. The write goes through the existing
        // entry, keeping the pool's spelling in TargetPath, while the backup is stored under the
        // payload's spelling.
        Write("rel/Helper.xml", "new");
        Write("dlls/helper.xml", "old");

        var placement = Route("rel", backup: "backup").Single();

        Assert.Equal(PlacementAction.Overwritten, placement.Action);
        Assert.Equal(P("dlls/helper.xml"), placement.TargetPath);
        Assert.Equal("new", File.ReadAllText(P("dlls/helper.xml")));
        Assert.Equal("old", File.ReadAllText(P("backup/Dlls/Helper.xml")));
        // A single file in dlls shows that no second, differently cased copy was written.
        Assert.Single(Directory.GetFiles(P("dlls")));
    }

    [Fact]
    public void RouteFrameworkPayload_RuntimesLibAssembliesCollideOnlyWithinTheirPlatform()
    {
        // A runtimes lib assembly is expected to collide with a same-named file of the same
        // platform even in another framework folder (net8.0 against net6.0). It does not collide
        // across platforms (linux-x64). A native B.dll does not collide with a lib B.dll.
        Write("rel/runtimes/win-x64/lib/net8.0/A.dll", "lib");
        Write("rel/runtimes/linux-x64/lib/net8.0/A.dll", "linux lib");
        Write("rel/runtimes/win-x64/native/B.dll", "native");
        Write("nugets/runtimes/win-x64/lib/net6.0/A.dll", "rival lib");
        Write("nugets/runtimes/win-x64/lib/net6.0/B.dll", "lib B");

        var placements = Route("rel");

        Assert.Equal(PlacementAction.DivertedCollision,
            placements.Single(p => p.RelativePath.EndsWith(Path.Combine("win-x64", "lib", "net8.0", "A.dll"))).Action);
        Assert.Equal("linux lib", File.ReadAllText(P("nugets/runtimes/linux-x64/lib/net8.0/A.dll")));
        Assert.Equal(PlacementAction.Added, placements.Single(p => p.RelativePath.EndsWith("B.dll")).Action);
        Assert.Equal("native", File.ReadAllText(P("nugets/runtimes/win-x64/native/B.dll")));
    }

    [Fact]
    public void RouteFrameworkPayload_FailurePartWay_UndoesSharedPoolWritesAndRethrows()
    {
        Write("rel/NugetLibs/Pkg.dll", "new pkg");
        Write("rel/NugetLibs/Added.dll", "added");
        Write("rel/Blocked.txt", "cannot land");
        Write("nugets/NugetLibs/Pkg.dll", "old pkg");
        // A directory named Blocked.txt in dlls makes writing the payload's Blocked.txt fail. Any
        // NugetLibs writes made before that must then be undone from the backup.
        Directory.CreateDirectory(P("dlls/Blocked.txt"));

        Assert.ThrowsAny<Exception>(() => Route("rel", backup: "backup"));

        // The overwritten Pkg.dll is expected back from its backup, and the newly added Added.dll
        // deleted, before the exception surfaces.
        Assert.Equal("old pkg", File.ReadAllText(P("nugets/NugetLibs/Pkg.dll")));
        Assert.False(File.Exists(P("nugets/NugetLibs/Added.dll")));
    }

    [Fact]
    public void UndoSharedPoolChanges_RestoresBackupsAndDeletesAddedAndParkedFiles()
    {
        // Sets up one placement of each kind: an overwrite with a backup (Over.dll), a plain
        // addition (New.dll), a parked collision (Taken.dll) and a framework-pool file.
        Write("rel/Over.dll", "new");
        Write("rel/New.dll", "new");
        Write("rel/Taken.dll", "new");
        Write("rel/Lorsalin.Core.dll", "fw");
        Write("dlls/Over.dll", "old");
        Write("dlls/plugins/Taken.dll", "rival");
        var placements = Route("rel", backup: "backup");

        // The returned list holds what could not be restored, so empty means every change was
        // reverted. The framework file stays, which shows the undo touches only the shared pools.
        var unrestored = InstancePoolRouter.UndoSharedPoolChanges(placements);

        Assert.Empty(unrestored);
        Assert.Equal("old", File.ReadAllText(P("dlls/Over.dll")));
        Assert.False(File.Exists(P("dlls/New.dll")));
        Assert.False(File.Exists(P("dlls/_incoming-2.0/Taken.dll")));
        Assert.True(File.Exists(P("fw/Lorsalin.Core.dll")));
    }

    [Fact]
    public void DeployHostDir_RestoresBackupOverlaysPayloadKeepsConfigAndRetainsLeftovers()
    {
        // The backup holds a file the payload lacks. It is expected in the host directory
        // afterwards, while payload files overwrite older ones and the host's own web.config wins
        // over the package's.
        Write("rel/Binaries/App.dll", "new app");
        Write("rel/Binaries/web.config", "package config");
        Write("rel/Binaries/appsettings.Production.json", "package settings");
        Write("host/App.dll", "old app");
        Write("host/web.config", "instance config");
        Write("backup/Old.dll", "from backup");

        var placements = InstancePoolRouter.DeployHostDir(
            InstancePoolRouter.ResolveBinariesDir(P("rel")), P("host"), P("backup"), "Portal", "3.0");

        Assert.Equal("new app", File.ReadAllText(P("host/App.dll")));
        Assert.Equal("instance config", File.ReadAllText(P("host/web.config")));
        // A config file the host did not have yet, such as appsettings.Production.json, still
        // comes from the package.
        Assert.Equal("package settings", File.ReadAllText(P("host/appsettings.Production.json")));
        Assert.Equal("from backup", File.ReadAllText(P("host/Old.dll")));
        var retained = placements.Single(p => p.RelativePath == "Old.dll");
        // Old.dll, present only through the backup, is reported as Added with the
        // retained-not-in-payload flag.
        Assert.Equal((PlacementAction.Added, InstancePoolRouter.FlagRetainedNotInPayload), (retained.Action, retained.Flag));
        Assert.All(placements, p => Assert.Equal(PoolDestination.HostDirectory, p.Destination));
    }

    [Fact]
    public void DeployHostDir_PurgeDeletesOnlyManagedLeftovers()
    {
        // No Binaries folder and no backup are used here. With purge on, only the .dll and .pdb
        // leftovers are expected to go, while the .txt and .config files stay and are flagged as
        // retained.
        Write("rel/App.dll", "new app");
        Write("host/Stale.dll", "stale");
        Write("host/Stale.pdb", "stale");
        Write("host/notes.txt", "notes");
        Write("host/old.config", "config");

        var placements = InstancePoolRouter.DeployHostDir(
            P("rel"), P("host"), null, "Portal", "3.0", purgeManagedNotInPayload: true);

        Assert.False(File.Exists(P("host/Stale.dll")));
        Assert.False(File.Exists(P("host/Stale.pdb")));
        Assert.True(File.Exists(P("host/notes.txt")));
        Assert.True(File.Exists(P("host/old.config")));
        Assert.Equal(PlacementAction.Removed, placements.Single(p => p.RelativePath == "Stale.pdb").Action);
        Assert.Equal(InstancePoolRouter.FlagPurgedNotInPayload, placements.Single(p => p.RelativePath == "Stale.dll").Flag);
        Assert.Equal(InstancePoolRouter.FlagRetainedNotInPayload, placements.Single(p => p.RelativePath == "notes.txt").Flag);
    }

    [Fact]
    public void WriteLedger_KeepsTheLastActionPerTargetAndEscapesControlCharacters()
    {
        var target = P("host/A.dll");
        // The first two entries name one target in different case. The third has a quote, a
        // backslash, a newline and U+0001 in its file name, and a tab in collidedWith.
        PoolPlacement[] placements =
        [
            new("A.dll", target, PoolDestination.HostDirectory, "Portal", "1.0", null, PlacementAction.Added),
            new("A.dll", target.ToUpperInvariant(), PoolDestination.HostDirectory, "Portal", "1.0",
                InstancePoolRouter.FlagPurgedNotInPayload, PlacementAction.Removed),
            new("b\"\\\n\u0001.dll", P("host/b"), PoolDestination.Dlls, "Framework", "1.0", null,
                PlacementAction.DivertedCollision, collidedWith: "c\td"),
        ];

        InstancePoolRouter.WriteLedger(P("ledger"), placements);

        var json = File.ReadAllText(P("ledger/" + InstancePoolRouter.LedgerFileName));
        using var doc = System.Text.Json.JsonDocument.Parse(json);
        var entries = doc.RootElement.GetProperty("placements").EnumerateArray().ToList();
        // Two entries remain: the later Removed replaces the earlier Added for the same target,
        // with paths matched ignoring case. The third survives JSON escaping unchanged.
        Assert.Equal(2, entries.Count);
        Assert.Equal("Removed", entries[0].GetProperty("action").GetString());
        Assert.Equal("b\"\\\n\u0001.dll", entries[1].GetProperty("file").GetString());
        Assert.Equal("c\td", entries[1].GetProperty("collidedWith").GetString());
        // The raw text must hold the control character as an escape sequence, not as the literal
        // byte.
        Assert.Contains("\\u0001", json);
    }

    [Fact]
    public void CopyTreeOverwrite_ReproducesEmptyDirectoriesAndOverwritesFiles()
    {
        // dest holds a file that src overwrites and a keep.txt that src lacks, and src has an
        // empty folder.
        Write("src/a/file.txt", "new");
        Directory.CreateDirectory(P("src/empty"));
        Write("dest/a/file.txt", "old");
        Write("dest/keep.txt", "keep");

        InstancePoolRouter.CopyTreeOverwrite(P("src"), P("dest"));

        Assert.Equal("new", File.ReadAllText(P("dest/a/file.txt")));
        // The empty folder is recreated and keep.txt survives, so the copy merges into dest rather
        // than mirroring src.
        Assert.True(Directory.Exists(P("dest/empty")));
        Assert.True(File.Exists(P("dest/keep.txt")));
    }

    [Fact]
    public void Predicates_ClassifyFilesAsTheRouterUsesThem()
    {
        // The Lorsalin. prefix matches in any case and CR_ assemblies also count as
        // platform-owned; only CR_ names, in any case, count as generated applications.
        Assert.True(InstancePoolRouter.IsPlatformOwned("lorsalin.Core.dll"));
        Assert.True(InstancePoolRouter.IsPlatformOwned("CR_App.dll"));
        Assert.False(InstancePoolRouter.IsPlatformOwned("Newtonsoft.Json.dll"));
        Assert.True(InstancePoolRouter.IsGeneratedApplication("cr_App.dll"));
        Assert.False(InstancePoolRouter.IsGeneratedApplication("Lorsalin.Core.dll"));
        // The marker must include the leading dot; its case is ignored.
        Assert.True(InstancePoolRouter.IsPoolResidentMarker(".VERSION"));
        Assert.False(InstancePoolRouter.IsPoolResidentMarker("version"));
        // web.config matches in any folder and case, and appsettings.Development.json matches too.
        // App.runtimeconfig.json and settings.json do not.
        Assert.True(InstancePoolRouter.IsPreservedConfigFile("sub/Web.Config"));
        Assert.True(InstancePoolRouter.IsPreservedConfigFile("appsettings.Development.json"));
        Assert.False(InstancePoolRouter.IsPreservedConfigFile("App.runtimeconfig.json"));
        Assert.False(InstancePoolRouter.IsPreservedConfigFile("settings.json"));
        // A folder without a Binaries child, here one that does not even exist, comes back
        // unchanged.
        Assert.Equal(P("none"), InstancePoolRouter.ResolveBinariesDir(P("none")));
    }
}
