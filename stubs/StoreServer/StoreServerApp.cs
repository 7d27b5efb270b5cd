// Part of the Store stand-in: the Store's instance API over an apps folder.
using System.Collections.Concurrent;
using System.Security.Cryptography;

namespace StoreServer;

/// <summary>
/// The Store's instance API over an apps folder holding one folder per app key, each with its
/// package tree <c>Applications/&lt;Name&gt;/&lt;Version&gt;/**</c>. The package signing key is
/// an ECDSA P-256 pair made at start and kept in memory; its public key is logged at start.
/// </summary>
public static class StoreServerApp
{
    /// <summary>Builds the server: <c>args[0]</c> is the apps folder, the rest go to the host
    /// (<c>--urls</c>).</summary>
    public static WebApplication Create(string[] args)
    {
        var appsDir = Path.GetFullPath(args[0]);
        var app = WebApplication.CreateBuilder(args[1..]).Build();
        var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var publicKey = Convert.ToBase64String(key.ExportSubjectPublicKeyInfo());
        var packages = new ConcurrentDictionary<string, byte[]>();
        // The operator hands this key to the installer; it trusts no key the catalog carries.
        app.Logger.LogInformation("Store package public key: {Key}", publicKey);

        app.MapGet("/api/instance/baseapps", () => Results.Json(new
        {
            apps = Directory.GetDirectories(appsDir).Order(StringComparer.Ordinal)
                .Select(dir => (Key: Path.GetFileName(dir), Tree: ReadTree(dir)))
                .Where(a => a.Tree is not null)
                .Select(a => new { name = a.Tree!.Value.Name, appKey = a.Key, latestVersion = a.Tree.Value.Versions[^1] }),
            storePackagePublicKeyBase64 = publicKey,
        }));

        app.MapPost("/api/instance/install", (HttpRequest request, InstallRequest body) =>
        {
            if (!HasBearer(request))
            {
                return Results.Unauthorized();
            }

            var appDir = Directory.GetDirectories(appsDir).FirstOrDefault(d => Path.GetFileName(d) == body.AppId);
            var tree = appDir is null ? null : ReadTree(appDir);
            if (tree is null)
            {
                return Results.Json(new { success = false, message = $"Unknown app '{body.AppId}'." }, statusCode: 404);
            }

            var version = body.Version ?? tree.Value.Versions[^1];
            if (!tree.Value.Versions.Contains(version))
            {
                return Results.Json(new { success = false, message = $"App '{body.AppId}' has no version '{version}'." }, statusCode: 404);
            }

            var versionDir = Path.Combine(appDir!, "Applications", tree.Value.Name, version);
            var package = CrpckPackage.Build(
                Directory.GetFiles(versionDir, "*", SearchOption.AllDirectories).Select(f =>
                    KeyValuePair.Create(Path.GetRelativePath(appDir!, f).Replace('\\', '/'), File.ReadAllBytes(f))),
                key);
            var id = Guid.NewGuid().ToString("N");
            packages[id] = package;
            return Results.Json(new
            {
                success = true,
                data = new
                {
                    downloadUrl = $"api/instance/packages/{id}",
                    manifestSha256 = Convert.ToHexStringLower(SHA256.HashData(package)),
                },
            });
        });

        app.MapGet("/api/instance/packages/{id}", (HttpRequest request, string id) =>
            !HasBearer(request) ? Results.Unauthorized()
            : packages.TryGetValue(id, out var package) ? Results.Bytes(package, "application/zip")
            : Results.NotFound());

        return app;
    }

    /// <summary>The app's name and its versions, oldest first, or null without a tree.</summary>
    private static (string Name, string[] Versions)? ReadTree(string appDir)
    {
        var applications = new DirectoryInfo(Path.Combine(appDir, "Applications"));
        var nameDir = applications.Exists ? applications.GetDirectories().FirstOrDefault() : null;
        var versions = nameDir?.GetDirectories().Select(d => d.Name)
            .OrderBy(v => Version.TryParse(v, out var parsed) ? parsed : new Version()).ToArray() ?? [];
        return versions.Length == 0 ? null : (nameDir!.Name, versions);
    }

    private static bool HasBearer(HttpRequest request) =>
        request.Headers.Authorization.ToString() is var value
        && value.StartsWith("Bearer ", StringComparison.Ordinal)
        && !string.IsNullOrWhiteSpace(value["Bearer ".Length..]);

    private sealed record InstallRequest(string? InstanceId, string? AppId, string? Version);
}
