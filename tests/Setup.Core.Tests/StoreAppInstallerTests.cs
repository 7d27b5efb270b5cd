/*
 * Tests StoreAppInstaller.InstallAsync end to end over HTTP on loopback ports. Each test runs
 * either StoreServerApp over an apps folder written by WriteApp, or a minimal in-process Store
 * from StartFakeStore. The fake Store serves one Crm package signed with the test's own key, so
 * packages can be altered or answers forced. Started hosts are collected in _hosts and disposed
 * before the temp root is deleted. Successes are checked in the instance's Version/instance.json
 * and Sites/localhost/settings.xml, and failures by the step name quoted in the error text.
 */
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;
using System.Xml.Linq;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Setup.Core.Install;
using StoreServer;

namespace Setup.Core.Tests;

public sealed class StoreAppInstallerTests : IAsyncLifetime
{
    /// <summary>
    /// Written into the Crm app.xml and expected back as the Crm SolutionId in instance.json.
    /// </summary>
    private const string CrmSolutionId = "3f2b8c1e-6a4d-4e1b-9c7a-2d5e8f0a1b34";
    /// <summary>
    /// Path of the Crm app.xml inside a package; fake-store packages and the tamper edits use it.
    /// </summary>
    private const string AppXmlPath = "Applications/Crm/1.0/app.xml";

    private readonly string _root = Directory.CreateTempSubdirectory("store-install-").FullName;
    private readonly List<WebApplication> _hosts = [];
    /// <summary>
    /// Signs every Package result; its public key (TestKey) is what the fake store advertises and
    /// what tests pass as the operator key.
    /// </summary>
    private readonly ECDsa _key = ECDsa.Create(ECCurve.NamedCurves.nistP256);

    public Task InitializeAsync() => Task.CompletedTask;

    public async Task DisposeAsync()
    {
        foreach (var host in _hosts)
        {
            await host.DisposeAsync();
        }
        // Hosts are stopped first so nothing still serves files from the root while it is deleted.
        Directory.Delete(_root, recursive: true);
    }

    private string Instance => Path.Combine(_root, "inst");

    private string Apps => Path.Combine(_root, "apps");

    private void WriteApp(string key, string name, string version, string solutionId)
    {
        // Lays out apps/<key>/Applications/<name>/<version> as StoreServerApp reads it, with
        // app.xml carrying the SolutionId and bin/payload.txt holding "<name> <version>" for
        // content checks.
        var dir = Path.Combine(Apps, key, "Applications", name, version);
        Directory.CreateDirectory(Path.Combine(dir, "bin"));
        File.WriteAllText(Path.Combine(dir, "app.xml"), $"<Application><SolutionId>{solutionId}</SolutionId></Application>");
        File.WriteAllText(Path.Combine(dir, "bin", "payload.txt"), name + " " + version);
    }

    private void WriteSettings()
    {
        Directory.CreateDirectory(Path.Combine(Instance, "Sites", "localhost"));
        // An empty Applications list, so tests can count the items the installer adds.
        File.WriteAllText(Path.Combine(Instance, "Sites", "localhost", "settings.xml"),
            "<Lorsalin:Object xmlns:Lorsalin=\"1.0.0\"><Applications /></Lorsalin:Object>");
    }

    private async Task<string> Start(WebApplication app)
    {
        _hosts.Add(app);
        await app.StartAsync();
        // Port 0 lets the OS choose a free port, so the bound address must be read back after
        // start.
        return app.Urls.First();
    }

    private Task<string> StartStore()
    {
        Directory.CreateDirectory(Apps);
        return Start(StoreServerApp.Create([Apps, "--urls", "http://127.0.0.1:0"]));
    }

    /// <summary>A Store serving one app "Crm" with the given package, signed by the test's key.</summary>
    private Task<string> StartFakeStore(
        byte[] package, string? manifestSha256 = null, IResult? installAnswer = null)
    {
        var app = WebApplication.CreateBuilder(["--urls", "http://127.0.0.1:0"]).Build();
        app.MapGet("/api/instance/baseapps", () => Results.Json(new
        {
            apps = new[] { new { name = "Crm", appKey = "crm", latestVersion = "1.0" } },
            storePackagePublicKeyBase64 = TestKey,
        }));
        // The default hash uses Convert.ToHexString, which gives uppercase hex, while
        // StoreServerApp sends lowercase. downloadUrl is the relative "pkg", served by the route
        // below.
        app.MapPost("/api/instance/install", () => installAnswer ?? Results.Json(new
        {
            success = true,
            data = new { downloadUrl = "pkg", manifestSha256 = manifestSha256 ?? Convert.ToHexString(SHA256.HashData(package)) },
        }));
        app.MapGet("/pkg", () => Results.Bytes(package));
        return Start(app);
    }

    private byte[] Package(params (string Path, string Content)[] files) =>
        CrpckPackage.Build(files.Select(f => KeyValuePair.Create(f.Path, Encoding.UTF8.GetBytes(f.Content))), _key);

    /// <summary>
    /// Alters a built package in Update mode without re-signing, so the signed manifest no longer
    /// describes the changed entries.
    /// </summary>
    private static byte[] Edit(byte[] package, Action<ZipArchive> edit)
    {
        using var buffer = new MemoryStream();
        buffer.Write(package);
        using (var zip = new ZipArchive(buffer, ZipArchiveMode.Update, leaveOpen: true))
        {
            edit(zip);
        }
        return buffer.ToArray();
    }

    private static void WriteEntry(ZipArchive zip, string path, string content)
    {
        using var stream = zip.CreateEntry(path).Open();
        stream.Write(Encoding.UTF8.GetBytes(content));
    }

    private string TestKey => Convert.ToBase64String(_key.ExportSubjectPublicKeyInfo());

    /// <summary>The key the stand-in logs at start, read here from its catalog.</summary>
    private static async Task<string> StoreKey(string store) =>
        (string)JsonNode.Parse(await new HttpClient().GetStringAsync(store + "/api/instance/baseapps"))!["storePackagePublicKeyBase64"]!;

    /// <summary>
    /// Null progress and fixed instance id and token are passed. A null publicKey means the
    /// operator supplied no key.
    /// </summary>
    private Task<StoreAppInstallResult> Install(string baseUrl, string? publicKey, string? instanceRoot = null) =>
        new StoreAppInstaller(new HttpClient()).InstallAsync(
            baseUrl, instanceRoot ?? Instance, "instance-1", "jwt", publicKey, null, CancellationToken.None);

    private JsonArray Solutions() =>
        JsonNode.Parse(File.ReadAllText(Path.Combine(Instance, "Version", "instance.json")))!["Solutions"]!.AsArray();

    private List<string> ApplicationItemNames() =>
        XDocument.Load(Path.Combine(Instance, "Sites", "localhost", "settings.xml")).Descendants("Name")
            .Select(e => e.Value).ToList();

    [Fact]
    public async Task InstallAsync_InstallsEveryBaseAppFromTheStore()
    {
        WriteApp("crm", "Crm", "1.0", CrmSolutionId);
        WriteApp("docs", "Docs", "2.1", "9a7c4e21-0b3f-4d8e-a6c5-71e2f4b9d063");
        WriteSettings();

        var store = await StartStore();
        // The installer gets the server's own key, so package signatures verify.
        var result = await Install(store, await StoreKey(store));

        Assert.True(result.Success, result.Error);
        // Installed follows catalog order, which StoreServerApp sorts ordinally by app key (crm
        // before docs).
        Assert.Equal(["Crm 1.0", "Docs 2.1"], result.Installed.Select(a => a.Name + " " + a.Version));
        Assert.Equal("Docs 2.1", File.ReadAllText(Path.Combine(Instance, "Applications", "Docs", "2.1", "bin", "payload.txt")));
        // manifest.json is a package entry, yet it must not be extracted into the instance root.
        Assert.False(File.Exists(Path.Combine(Instance, "manifest.json")));
        var crm = Solutions().Single(s => (string?)s!["SolutionName"] == "Crm")!;
        Assert.Equal(CrmSolutionId, (string?)crm["SolutionId"]);
        Assert.Equal("1.0", (string?)crm["Version"]);
        Assert.Equal(2, Solutions().Count);
        Assert.Equal(["Crm", "Docs"], ApplicationItemNames());
    }

    [Fact]
    public async Task InstallAsync_ReinstallRollsTheVersionAndAddsNoSecondApplicationItem()
    {
        WriteApp("crm", "Crm", "1.0", CrmSolutionId);
        WriteSettings();
        var store = await StartStore();
        Assert.True((await Install(store, await StoreKey(store))).Success);
        // As Versions, 1.10 sorts after 1.0 (minor 10 against 0), so the catalog's latest Crm
        // becomes 1.10.
        WriteApp("crm", "Crm", "1.10", CrmSolutionId);

        var result = await Install(store, await StoreKey(store));

        Assert.True(result.Success, result.Error);
        var crm = Solutions().Single()!;
        // The earlier version moves to PreviosVersion, and settings.xml still has a single Crm
        // item.
        Assert.Equal(("1.10", "1.0"), ((string?)crm["Version"], (string?)crm["PreviosVersion"]));
        Assert.Equal(["Crm"], ApplicationItemNames());
    }

    [Fact]
    public async Task InstallAsync_InstanceRootWithTrailingSeparatorInstalls()
    {
        WriteApp("crm", "Crm", "1.0", CrmSolutionId);

        var store = await StartStore();
        // The trailing separator must not break the install.
        var result = await Install(store, await StoreKey(store), Instance + Path.DirectorySeparatorChar);

        Assert.True(result.Success, result.Error);
        Assert.True(File.Exists(Path.Combine(Instance, "Applications", "Crm", "1.0", "app.xml")));
    }

    [Fact]
    public async Task InstallAsync_CatalogWithNoAppsSucceedsAndCatalogHttpErrorFails()
    {
        var store = await StartStore();

        var empty = await Install(store, null);
        // An empty apps folder gives an empty catalog. The /missing prefix makes the catalog
        // request return 404.
        var failed = await Install(store + "/missing", null);

        Assert.True(empty.Success);
        Assert.Empty(empty.Installed);
        Assert.False(failed.Success);
        Assert.StartsWith("Base-app catalog lookup failed: HTTP 404", failed.Error);
    }

    [Fact]
    public async Task InstallAsync_DownloadHashMismatchFailsAtPackageDownload()
    {
        // The announced hash is 64 hex digits that differ from the package's hash, so verification
        // fails and the download is expected to be deleted.
        var store = await StartFakeStore(Package((AppXmlPath, "<Application />")), manifestSha256: new string('0', 64));

        var result = await Install(store, TestKey);

        Assert.False(result.Success);
        Assert.Contains("step 'package-download'", result.Error);
        Assert.False(File.Exists(Path.Combine(Instance, "downloads", "Crm.crpck")));
    }

    [Fact]
    public async Task InstallAsync_NoOperatorKeyOrWrongKeyFailsAtVerifySignature()
    {
        // The fake store's catalog key is not used without an operator key. TestKey does not match
        // StoreServerApp, whose key is made at its start.
        WriteApp("crm", "Crm", "1.0", CrmSolutionId);
        // The catalog carries the signer's key, but only an operator-supplied key is trusted.
        var missing = await Install(await StartFakeStore(Package((AppXmlPath, "<Application />"))), null);
        var wrong = await Install(await StartStore(), TestKey);

        Assert.Contains("step 'verify-signature'", missing.Error);
        Assert.Contains("step 'verify-signature'", wrong.Error);
        // Neither failure extracts anything.
        Assert.False(Directory.Exists(Path.Combine(Instance, "Applications")));
    }

    [Fact]
    public async Task InstallAsync_TamperedOrUnlistedEntryFailsAtVerifyChecksums()
    {
        var package = Package((AppXmlPath, "<Application />"));
        // tampered changes app.xml so its hash no longer matches the manifest, and unlisted adds
        // an entry missing from the manifest's checksum list; both keep the original signed
        // manifest.
        var tampered = Edit(package, zip =>
        {
            zip.GetEntry(AppXmlPath)!.Delete();
            WriteEntry(zip, AppXmlPath, "<Application>changed</Application>");
        });
        var unlisted = Edit(package, zip => WriteEntry(zip, "Applications/Crm/1.0/extra.dll", "extra"));

        var tamperedResult = await Install(await StartFakeStore(tampered), TestKey);
        var unlistedResult = await Install(await StartFakeStore(unlisted), TestKey);

        Assert.Contains("step 'verify-checksums'", tamperedResult.Error);
        Assert.Contains("step 'verify-checksums'", unlistedResult.Error);
        Assert.Contains("not listed", unlistedResult.Error);
        Assert.False(Directory.Exists(Path.Combine(Instance, "Applications")));
    }

    [Fact]
    public async Task InstallAsync_DotDotEntryFailsAtExtract()
    {
        // The entry climbs out of the instance root through "..", so extraction must fail and
        // nothing may land in the temp root.
        var store = await StartFakeStore(Package(("Applications/Crm/1.0/../../../evil.txt", "evil")));

        var result = await Install(store, TestKey);

        Assert.Contains("step 'extract'", result.Error);
        Assert.False(File.Exists(Path.Combine(_root, "evil.txt")));
    }

    [Fact]
    public async Task InstallAsync_InstallRefusedWithMessageFailsAtInstallRequest()
    {
        // The install endpoint answers 403 with a message; the error must end with that status,
        // the full request URL and the message.
        var store = await StartFakeStore(Package((AppXmlPath, "<Application />")),
            installAnswer: Results.Json(new { success = false, message = "No seat left." }, statusCode: 403));

        var result = await Install(store, TestKey);

        Assert.False(result.Success);
        Assert.Contains("step 'install-request'", result.Error);
        Assert.EndsWith("HTTP 403 at " + store + "/api/instance/install: No seat left.", result.Error);
    }
}
