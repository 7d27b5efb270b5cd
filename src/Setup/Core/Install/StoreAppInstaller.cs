using System.IO.Compression;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Xml.Linq;
using Setup.Core.Errors;
using Setup.Core.Net;

namespace Setup.Core.Install;

/// <summary>
/// Installs the base apps the Store still reports as missing for an instance.
/// <list type="number">
///   <item><description><c>GET {storeBaseUrl}/api/instance/baseapps</c> returns the
///   list of base apps the store still considers missing.</description></item>
///   <item><description><c>POST {storeBaseUrl}/api/instance/install</c> with
///   <c>{"InstanceId","AppId"}</c> (and <c>Version</c> when known) returns a grant with
///   <c>DownloadUrl</c> and <c>ManifestSha256</c>.</description></item>
///   <item><description>The <c>DownloadUrl</c> serves a <c>.crpck</c> package whose
///   root <c>manifest.json</c> carries per-entry SHA-256 values under
///   <c>checksum.files</c>. The package's <c>manifest.sig.store</c> is an ECDSA P-256
///   signature over the raw <c>manifest.json</c> bytes, verifiable with the store
///   package public key.</description></item>
/// </list>
/// <para>
/// The download hash, <see cref="VerifyStoreSignature"/> and <see cref="VerifyPerFileChecksums"/>
/// run in that order against the .crpck before a single entry is extracted.
/// </para>
/// </summary>
public sealed class StoreAppInstaller
{
    private const string BaseAppsPath = "/api/instance/baseapps";
    private const string InstallPath  = "/api/instance/install";
    private const string DownloadsDirName = "downloads";

    /// <summary>
    /// Zip-root entries that belong to the package wrapper, never to an app's installed tree.
    /// </summary>
    private static readonly string[] ReservedRootEntries =
    [
        "manifest.json",
        "manifest.sig",
        "manifest.sig.store",
        "manifest.developer.sig",
        "manifest.developer.pub",
        "init.xml",
    ];

    /// <summary>
    /// Case-insensitive binding accepts camelCase names such as downloadUrl against the PascalCase
    /// DTOs. Every type read or written with these options must be known to SetupJsonContext.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOpts = new()
    {
        PropertyNameCaseInsensitive = true,
        TypeInfoResolver = Serialization.SetupJsonContext.Default,
    };

    private static readonly JsonSerializerOptions JsonWriteOpts = new()
    {
        WriteIndented = true,
        TypeInfoResolver = Serialization.SetupJsonContext.Default,
    };

    private readonly HttpClient _http;

    public StoreAppInstaller(HttpClient httpClient)
    {
        _http = httpClient ?? throw new ArgumentNullException(nameof(httpClient));
    }

    /// <summary>
    /// Installs every base app the store still reports missing. One app failing (download
    /// error, signature mismatch, extraction error) stops the run and reports failure.
    /// </summary>
    /// <param name="storeBaseUrl">Base URL of the Store service (trailing slash tolerated).</param>
    /// <param name="instanceRoot">Root directory of the instance the apps are installed into.</param>
    /// <param name="instanceId">Instance id sent with every install request.</param>
    /// <param name="instanceJwt">Instance JWT (sent as Bearer).</param>
    /// <param name="publicKeyOverrideBase64">
    /// Operator-supplied store package public key (base64 SPKI DER of an ECDSA P-256
    /// key). It is the only key verified against: the <c>StorePackagePublicKeyBase64</c> the
    /// <c>/api/instance/baseapps</c> response carries comes from the same store as the package
    /// and cannot vouch for it. When absent, verification fails closed (a base app is never
    /// extracted without a signature check).
    /// </param>
    public async Task<StoreAppInstallResult> InstallAsync(
        string storeBaseUrl,
        string instanceRoot,
        string instanceId,
        string instanceJwt,
        string? publicKeyOverrideBase64,
        IProgress<string>? progress,
        CancellationToken ct)
    {
        var result = new StoreAppInstallResult();
        var baseUrl = (storeBaseUrl ?? string.Empty).TrimEnd('/');

        BaseAppsResponse baseApps;
        try
        {
            progress?.Report($"Querying Store base apps at {baseUrl}{BaseAppsPath} ...");
            baseApps = await FetchBaseAppsAsync(baseUrl, ct).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            // Cancellation is rethrown rather than turned into a failed result.
            throw;
        }
        catch (Exception ex)
        {
            result.Success = false;
            result.Error = $"Base-app catalog lookup failed: {ex.Message}";
            return result;
        }

        // An absent or empty list counts as success with nothing installed.
        if (baseApps.Apps is null || baseApps.Apps.Count == 0)
        {
            progress?.Report("Store reported no base apps to install — skipping app installation.");
            result.Success = true;
            return result;
        }

        // Apps install one at a time and the first failure stops the run. Apps installed before it
        // stay on disk and stay in result.Installed.
        foreach (var app in baseApps.Apps)
        {
            ct.ThrowIfCancellationRequested();
            var appName = app.Name ?? app.AppKey ?? "<unnamed>";

            try
            {
                // The catalog's own key is not used: whoever serves the package could serve its key too.
                var installed = await InstallSingleAppAsync(
                    baseUrl, instanceRoot, instanceId, instanceJwt,
                    publicKeyOverrideBase64, app, progress, ct).ConfigureAwait(false);
                result.Installed.Add(installed);
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (StoreAppInstallStepException ex)
            {
                result.Success = false;
                result.Error = $"App '{appName}' failed at step '{ex.Step}': {ex.Message}";
                return result;
            }
            catch (Exception ex)
            {
                result.Success = false;
                result.Error = $"App '{appName}' installation failed: {ex.Message}";
                return result;
            }
        }

        result.Success = true;
        return result;
    }

    private async Task<InstalledAppInfo> InstallSingleAppAsync(
        string baseUrl,
        string instanceRoot,
        string instanceId,
        string instanceJwt,
        string? publicKeyBase64,
        BaseAppDto app,
        IProgress<string>? progress,
        CancellationToken ct)
    {
        var appName = app.Name ?? app.AppKey ?? "<unnamed>";
        // AppKey is required because it is sent as AppId in the install request.
        if (string.IsNullOrWhiteSpace(app.AppKey))
        {
            throw new StoreAppInstallStepException("install-request",
                "Base-app entry has no appKey.");
        }

        progress?.Report($"[{appName}] Requesting install grant from Store ...");
        var grant = await RequestInstallGrantAsync(
            baseUrl, instanceId, instanceJwt, app.AppKey, app.LatestVersion, ct).ConfigureAwait(false);

        if (string.IsNullOrWhiteSpace(grant.DownloadUrl))
        {
            throw new StoreAppInstallStepException("install-request",
                "Store response did not include a downloadUrl.");
        }
        if (string.IsNullOrWhiteSpace(grant.ManifestSha256))
        {
            throw new StoreAppInstallStepException("install-request",
                "Store response did not include a manifestSha256.");
        }

        var downloadUri = Uri.TryCreate(grant.DownloadUrl, UriKind.Absolute, out var absolute)
            ? absolute
            : new Uri(new Uri(baseUrl + "/"), grant.DownloadUrl);

        var downloadsDir = Path.Combine(instanceRoot, DownloadsDirName);
        Directory.CreateDirectory(downloadsDir);
        var crpckPath = Path.Combine(downloadsDir, SanitizeFileName(appName) + ".crpck");

        progress?.Report($"[{appName}] Downloading package to {crpckPath} ...");
        var downloader = new Downloader(_http, instanceJwt);
        try
        {
            await downloader.DownloadAndVerifyAsync(
                downloadUri, crpckPath, grant.ManifestSha256, appName + ".crpck", ct).ConfigureAwait(false);
        }
        catch (PayloadCorruptException ex)
        {
            // The exception is rewrapped so the failure reports the step 'package-download'.
            throw new StoreAppInstallStepException("package-download", ex.Message);
        }
        progress?.Report($"[{appName}] Package SHA-256 verified.");

        // Verification runs against the .crpck archive on disk before any entry is extracted.
        string installedDirName;
        string installedVersion;
        try
        {
            progress?.Report($"[{appName}] Verifying Store package signature ...");
            // The signature is checked before the checksums because the checksum map comes from
            // manifest.json, and that map means nothing until its bytes are proven signed. Both
            // checks finish before extraction, so a failing package writes nothing into the
            // instance root.
            VerifyStoreSignature(crpckPath, publicKeyBase64);
            progress?.Report($"[{appName}] Store signature OK.");

            progress?.Report($"[{appName}] Verifying per-file checksums ...");
            VerifyPerFileChecksums(crpckPath, ct);

            progress?.Report($"[{appName}] Extracting package into {instanceRoot} ...");
            await ExtractPackageAsync(crpckPath, instanceRoot, ct).ConfigureAwait(false);

            (installedDirName, installedVersion) =
                ResolveInstalledAppDirectory(crpckPath, appName);

            // Prefer the version the archive's own entry layout reports; fall back to the
            // one the Store reported.
            if (string.IsNullOrEmpty(installedVersion))
            {
                installedVersion = app.LatestVersion ?? string.Empty;
            }
        }
        catch (StoreAppInstallStepException)
        {
            // Only step failures delete the downloaded package; other exceptions propagate and
            // leave it in place. The registration steps below run outside this try, so their
            // failures keep the extracted files and the package.
            TryDeleteFile(crpckPath);
            throw;
        }

        progress?.Report($"[{appName}] Extracted as Applications/{installedDirName}/{installedVersion}.");

        progress?.Report($"[{appName}] Updating Version/instance.json ...");
        UpsertInstanceJson(instanceRoot, appName, installedDirName, installedVersion, progress);

        EnsureSettingsXmlApplicationItem(instanceRoot, appName, progress);

        return new InstalledAppInfo { Name = appName, Version = installedVersion };
    }

    // ── Store API calls ─────────────────────────────────────────────────────────

    private async Task<BaseAppsResponse> FetchBaseAppsAsync(string baseUrl, CancellationToken ct)
    {
        var url = baseUrl + BaseAppsPath;
        using var req = new HttpRequestMessage(HttpMethod.Get, url);
        using var resp = await _http.SendAsync(req, HttpCompletionOption.ResponseContentRead, ct)
            .ConfigureAwait(false);
        var body = await resp.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
        if (!resp.IsSuccessStatusCode)
        {
            throw new InvalidOperationException($"HTTP {(int)resp.StatusCode} at {url}");
        }

        // A bare object with Apps set wins. Otherwise the body is tried as an envelope whose Data
        // holds the list.
        var direct = TryDeserialize<BaseAppsResponse>(body);
        if (direct?.Apps is not null)
        {
            return direct;
        }

        var envelope = TryDeserialize<Envelope<BaseAppsResponse>>(body);
        if (envelope?.Data is not null)
        {
            return envelope.Data;
        }

        // A body that fits neither shape yields an empty response, which InstallAsync reports as
        // success with nothing to install.
        return direct ?? new BaseAppsResponse();
    }

    private async Task<InstallGrantDto> RequestInstallGrantAsync(
        string baseUrl,
        string instanceId,
        string instanceJwt,
        string appKey,
        string? version,
        CancellationToken ct)
    {
        var url = baseUrl + InstallPath;
        using var req = new HttpRequestMessage(HttpMethod.Post, url);
        req.Headers.TryAddWithoutValidation("Authorization", "Bearer " + instanceJwt);

        // With no version the Version property is left out of the body entirely, rather than sent
        // as null or empty.
        var bodyJson = version is null
            ? JsonSerializer.Serialize(new InstallRequestDto
            {
                InstanceId = instanceId,
                AppId = appKey,
            }, Serialization.SetupJsonContext.Default.InstallRequestDto)
            : JsonSerializer.Serialize(new InstallRequestWithVersionDto
            {
                InstanceId = instanceId,
                AppId = appKey,
                Version = version,
            }, Serialization.SetupJsonContext.Default.InstallRequestWithVersionDto);
        req.Content = new StringContent(bodyJson, System.Text.Encoding.UTF8, "application/json");

        using var resp = await _http.SendAsync(req, HttpCompletionOption.ResponseContentRead, ct)
            .ConfigureAwait(false);
        var body = await resp.Content.ReadAsStringAsync(ct).ConfigureAwait(false);

        if (!resp.IsSuccessStatusCode)
        {
            var errorMessage = TryDeserialize<Envelope<InstallGrantDto>>(body)?.Message;
            throw new StoreAppInstallStepException("install-request",
                $"HTTP {(int)resp.StatusCode} at {url}" +
                (string.IsNullOrWhiteSpace(errorMessage) ? string.Empty : $": {errorMessage}"));
        }

        // The envelope shape is tried first. A bare grant has no Data property, so it falls
        // through to the direct parse.
        var envelope = TryDeserialize<Envelope<InstallGrantDto>>(body);
        if (envelope?.Data is not null)
        {
            return envelope.Data;
        }

        return TryDeserialize<InstallGrantDto>(body)
            ?? throw new StoreAppInstallStepException("install-request",
                "Install response was not valid JSON.");
    }

    // ── Verification ────────────────────────────────────────────────────────────

    /// <summary>
    /// Verifies <c>manifest.sig.store</c> — an ECDSA P-256 signature over the raw root
    /// <c>manifest.json</c> bytes — against a base64 SPKI DER public key.
    /// </summary>
    private static void VerifyStoreSignature(string crpckPath, string? publicKeyBase64)
    {
        // With no operator key the check fails closed. The key in the baseapps response is
        // deliberately never used in its place.
        if (string.IsNullOrWhiteSpace(publicKeyBase64))
        {
            throw new StoreAppInstallStepException("verify-signature",
                "Store package public key unavailable (no operator-supplied key was given).");
        }

        byte[] pubKeyBytes;
        try
        {
            pubKeyBytes = Convert.FromBase64String(publicKeyBase64.Trim());
        }
        catch (FormatException ex)
        {
            throw new StoreAppInstallStepException("verify-signature",
                "Store package public key is not valid base64: " + ex.Message);
        }

        using var archive = ZipFile.OpenRead(crpckPath);
        // The signature covers these exact raw bytes, so the manifest must be verified as read.
        // Parsing and re-serializing it first would change the bytes and break verification.
        var manifestBytes = ReadRequiredEntry(archive, "manifest.json");
        var sigBytes = ReadRequiredEntry(archive, "manifest.sig.store");

        byte[] signatureBytes;
        try
        {
            // manifest.sig.store holds base64 text, not binary. Trim drops a trailing newline or
            // spaces before decoding.
            signatureBytes = Convert.FromBase64String(
                System.Text.Encoding.UTF8.GetString(sigBytes).Trim());
        }
        catch (FormatException ex)
        {
            throw new StoreAppInstallStepException("verify-signature",
                "manifest.sig.store is not valid base64: " + ex.Message);
        }

        using var ecdsa = ECDsa.Create();
        try
        {
            ecdsa.ImportSubjectPublicKeyInfo(pubKeyBytes, out _);
        }
        catch (Exception ex)
        {
            throw new StoreAppInstallStepException("verify-signature",
                $"Failed to import ECDSA public key (expected P-256 SPKI DER). pubKeyLen={pubKeyBytes.Length}: {ex.Message}");
        }

        // The signature is expected as a DER SEQUENCE of r and s, not the fixed-length r||s form.
        // A 64-byte P-256 raw signature therefore fails here.
        var verified = ecdsa.VerifyData(
            manifestBytes, signatureBytes, HashAlgorithmName.SHA256, DSASignatureFormat.Rfc3279DerSequence);
        if (!verified)
        {
            throw new StoreAppInstallStepException("verify-signature",
                "manifest.sig.store ECDSA P-256 signature verification failed.");
        }
    }

    /// <summary>
    /// For every entry listed in root <c>manifest.json</c> under
    /// <c>checksum.files</c>, recomputes the entry's SHA-256 and compares it to the
    /// recorded value (case-insensitive). A mismatch or a missing entry fails the step.
    /// Every payload entry that extraction would copy must be listed there as well.
    /// </summary>
    private static void VerifyPerFileChecksums(string crpckPath, CancellationToken ct)
    {
        using var archive = ZipFile.OpenRead(crpckPath);
        var manifestBytes = ReadRequiredEntry(archive, "manifest.json");

        CrpckManifestDto manifest;
        try
        {
            manifest = JsonSerializer.Deserialize<CrpckManifestDto>(manifestBytes, JsonOpts)
                ?? throw new JsonException("manifest.json deserialized to null.");
        }
        catch (JsonException ex)
        {
            throw new StoreAppInstallStepException("verify-checksums",
                "manifest.json parse error: " + ex.Message);
        }

        var listed = new Dictionary<string, string>(StringComparer.Ordinal);
        if (manifest.Checksum?.Files is not null)
        {
            foreach ((var listedPath, var listedSha) in manifest.Checksum.Files)
            {
                // Keys are stored with '/' separators so they match the normalized archive names
                // in the second loop. The lookup is case-sensitive.
                listed[listedPath.Replace('\\', '/')] = listedSha;
            }
        }

        foreach ((var relativePath, var expectedShaHex) in manifest.Checksum?.Files ?? [])
        {
            ct.ThrowIfCancellationRequested();

            // Wrapper entries (manifest and signatures) are not checked.
            if (IsReservedEntryName(relativePath))
            {
                continue;
            }

            // Zip entry names are matched literally, so a path listed with '\' is retried with
            // '/'.
            var entry = archive.GetEntry(relativePath)
                ?? archive.GetEntry(relativePath.Replace('\\', '/'));
            if (entry is null)
            {
                throw new StoreAppInstallStepException("verify-checksums",
                    $"Entry '{relativePath}' listed in checksum.files is missing from the package.");
            }

            var actualSha = ComputeSha256Hex(entry);
            if (!string.Equals(actualSha, expectedShaHex, StringComparison.OrdinalIgnoreCase))
            {
                throw new StoreAppInstallStepException("verify-checksums",
                    $"Entry '{relativePath}' SHA-256 mismatch — expected {expectedShaHex}, got {actualSha}.");
            }
        }

        // Every entry that extraction copies must be covered by the signed manifest.
        foreach (var entry in archive.Entries)
        {
            ct.ThrowIfCancellationRequested();

            var normalized = entry.FullName.Replace('\\', '/');
            // This skip rule must match the one in ExtractPackageAsync exactly. Any entry
            // extraction copies but this loop skips would land on disk without a checksum check.
            if (normalized.EndsWith('/') || (!normalized.Contains('/') && IsReservedEntryName(normalized)))
            {
                continue;
            }

            if (!listed.TryGetValue(normalized, out var expectedSha))
            {
                throw new StoreAppInstallStepException("verify-checksums",
                    $"Entry '{entry.FullName}' is not listed in checksum.files.");
            }

            var entrySha = ComputeSha256Hex(entry);
            if (!string.Equals(entrySha, expectedSha, StringComparison.OrdinalIgnoreCase))
            {
                throw new StoreAppInstallStepException("verify-checksums",
                    $"Entry '{entry.FullName}' SHA-256 mismatch — expected {expectedSha}, got {entrySha}.");
            }
        }
    }

    // ── Extraction ──────────────────────────────────────────────────────────────

    /// <summary>
    /// Extracts every payload entry straight into <paramref name="instanceRoot"/> at its
    /// ZIP-entry-relative path.
    /// </summary>
    /// <remarks>
    /// Only real <b>files</b> are copied. Directory-placeholder entries (ZIP entries whose
    /// name ends with <c>/</c>, after normalizing <c>\</c> separators) are skipped, as are
    /// wrapper files at the package root.
    /// </remarks>
    private static async Task ExtractPackageAsync(string crpckPath, string instanceRoot, CancellationToken ct)
    {
        var fullRoot = Path.TrimEndingDirectorySeparator(Path.GetFullPath(instanceRoot));
        Directory.CreateDirectory(fullRoot);

        using var archive = ZipFile.OpenRead(crpckPath);
        foreach (var entry in archive.Entries)
        {
            ct.ThrowIfCancellationRequested();

            var normalized = entry.FullName.Replace('\\', '/');

            // Directory-placeholder entries carry no bytes and are redundant: extracting
            // their files already creates the directory.
            if (normalized.EndsWith('/'))
            {
                continue;
            }

            // Skip entries that sit at the package root with a wrapper filename — the
            // manifest + signatures are not part of the app's installed tree. Nested
            // same-named entries (an app's own payload) are preserved verbatim.
            if (!normalized.Contains('/') && IsReservedEntryName(normalized))
            {
                continue;
            }

            // A '..' segment is refused outright, before path resolution, on top of the
            // containment check below.
            if (normalized.Split('/').Any(s => s == ".."))
            {
                throw new StoreAppInstallStepException("extract",
                    $"ZIP entry '{entry.FullName}' contains a '..' segment.");
            }

            var destPath = Path.GetFullPath(Path.Combine(fullRoot, normalized));
            // The separator is appended so a sibling directory that shares the prefix is refused.
            // For example, root /srv/inst must not accept /srv/inst2/x. This also catches rooted
            // entry names, which Path.Combine returns unchanged.
            if (!destPath.StartsWith(fullRoot + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
            {
                throw new StoreAppInstallStepException("extract",
                    $"ZIP entry '{entry.FullName}' would extract outside the instance root.");
            }

            // Parent directories are created here because directory-placeholder entries are
            // skipped.
            Directory.CreateDirectory(Path.GetDirectoryName(destPath)!);
            await using var source = entry.Open();
            // FileMode.Create overwrites files left by an earlier install at the same path.
            await using var dest = new FileStream(
                destPath, FileMode.Create, FileAccess.Write, FileShare.None,
                bufferSize: 81920, useAsync: true);
            await source.CopyToAsync(dest, ct).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Finds the <c>Applications/&lt;Name&gt;/&lt;Version&gt;/...</c> directory the archive
    /// placed the app in, preferring an entry whose name matches <paramref name="appName"/>.
    /// </summary>
    private static (string DirectoryName, string Version) ResolveInstalledAppDirectory(
        string crpckPath, string appName)
    {
        using var archive = ZipFile.OpenRead(crpckPath);
        (string, string)? fallback = null;
        foreach (var entry in archive.Entries)
        {
            var parts = entry.FullName.Replace('\\', '/').Split('/');
            // Only Applications/<Name>/<Version>/... entries qualify. For example,
            // Applications/Foo/1.2.0/app.xml gives ("Foo", "1.2.0").
            if (parts.Length < 3 || !string.Equals(parts[0], "Applications", StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            if (string.Equals(parts[1], appName, StringComparison.OrdinalIgnoreCase))
            {
                return (parts[1], parts[2]);
            }

            // With no name match, the first Applications entry in archive order is used.
            fallback ??= (parts[1], parts[2]);
        }

        // Without any Applications entry, the version is empty and the caller falls back to
        // LatestVersion.
        return fallback ?? (appName, string.Empty);
    }

    // ── Version/instance.json registration ──────────────────────────────────────

    /// <summary>
    /// Records the app in <c>Version/instance.json</c>:
    /// <list type="bullet">
    ///   <item><description>If a <c>Solutions[].SolutionName == appName</c> record exists,
    ///   roll <c>Version</c> → <c>PreviosVersion</c>, set <c>Version = new</c>, mint a fresh
    ///   <c>PackageId</c>, stamp <c>LastUpdate</c>.</description></item>
    ///   <item><description>Otherwise append a new record. <c>SolutionId</c> is read from the
    ///   extracted <c>Applications/&lt;Name&gt;/&lt;ver&gt;/app.xml</c> and falls back to
    ///   <see cref="Guid.Empty"/> if that file is absent.</description></item>
    /// </list>
    /// Written indented.
    /// </summary>
    internal static void UpsertInstanceJson(
        string instanceRoot,
        string appName,
        string installedDirName,
        string installedVersion,
        IProgress<string>? progress)
    {
        var versionDir = Path.Combine(instanceRoot, "Version");
        Directory.CreateDirectory(versionDir);
        var instanceJsonPath = Path.Combine(versionDir, "instance.json");

        JsonObject root;
        if (File.Exists(instanceJsonPath))
        {
            // Malformed JSON throws JsonException from Parse, which InstallAsync reports as a
            // general failure rather than a step failure.
            root = JsonNode.Parse(File.ReadAllText(instanceJsonPath)) as JsonObject
                ?? throw new StoreAppInstallStepException("instance-json",
                    $"{instanceJsonPath} did not parse as a JSON object.");
        }
        else
        {
            root = new JsonObject
            {
                ["Hash"] = string.Empty,
                ["Solutions"] = new JsonArray(),
                ["Services"] = new JsonArray(),
            };
        }

        // A missing or non-array Solutions value is replaced with an empty array.
        if (root["Solutions"] is not JsonArray solutions)
        {
            solutions = new JsonArray();
            root["Solutions"] = solutions;
        }

        // The timestamp is UTC to the second, with a literal Z suffix.
        var now = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ssZ");

        // The app is matched by SolutionName ignoring case. Only the first match is updated.
        var existing = solutions.OfType<JsonObject>()
            .FirstOrDefault(s => string.Equals(
                s["SolutionName"]?.GetValue<string>(), appName, StringComparison.OrdinalIgnoreCase));

        if (existing is not null)
        {
            existing["PreviosVersion"] = existing["Version"]?.GetValue<string>();
            existing["Version"] = installedVersion;
            // A fresh PackageId is minted on every install, even a reinstall of the same version.
            existing["PackageId"] = Guid.NewGuid().ToString();
            existing["LastUpdate"] = now;
        }
        else
        {
            // SolutionId is read only for new records; an existing record keeps its own.
            var solutionId = TryReadSolutionIdFromAppXml(instanceRoot, installedDirName, installedVersion);
            if (solutionId == Guid.Empty && progress is not null)
            {
                progress.Report(
                    $"[{appName}] Warning: SolutionId not found in extracted app.xml — writing Guid.Empty.");
            }

            solutions.Add(new JsonObject
            {
                ["SolutionName"] = appName,
                ["OrganizationId"] = Guid.Empty.ToString(),
                ["SolutionId"] = solutionId.ToString(),
                ["PackageId"] = Guid.NewGuid().ToString(),
                ["PreviosVersion"] = null,
                ["Version"] = installedVersion,
                ["LastUpdate"] = now,
            });
        }

        // The whole file is rewritten indented, which reformats any existing content.
        File.WriteAllText(instanceJsonPath, root.ToJsonString(JsonWriteOpts));
    }

    private static Guid TryReadSolutionIdFromAppXml(string instanceRoot, string appDirName, string version)
    {
        try
        {
            var appXml = Path.Combine(instanceRoot, "Applications", appDirName, version, "app.xml");
            if (!File.Exists(appXml))
            {
                return Guid.Empty;
            }

            var doc = XDocument.Load(appXml);
            // The first SolutionId element at any depth and in any namespace is used.
            var candidate = doc.Descendants()
                .FirstOrDefault(e => e.Name.LocalName == "SolutionId")?.Value?.Trim();
            return Guid.TryParse(candidate, out var g) ? g : Guid.Empty;
        }
        catch
        {
            // Any read or parse failure yields Guid.Empty, so this method never throws.
            return Guid.Empty;
        }
    }

    // ── settings.xml ApplicationItem registration ───────────────────────────────

    /// <summary>
    /// Makes sure <c>Sites/localhost/settings.xml</c> contains an <c>ApplicationItem</c> for
    /// the app, appended after the last element under <c>&lt;Applications&gt;</c> and using
    /// the <c>Lorsalin</c> namespace already declared on the root object.
    /// <para>
    /// If the entry is already present (Name match) no write happens at all.
    /// </para>
    /// </summary>
    internal static void EnsureSettingsXmlApplicationItem(
        string instanceRoot, string appName, IProgress<string>? progress)
    {
        var settingsPath = Path.Combine(instanceRoot, "Sites", "localhost", "settings.xml");
        // A missing settings.xml is only a warning. A file lacking <Applications> is a failure.
        if (!File.Exists(settingsPath))
        {
            if (progress is not null)
            {
                progress.Report($"[{appName}] Warning: {settingsPath} not found — skipping ApplicationItem registration.");
            }
            return;
        }

        XDocument doc;
        try
        {
            // Whitespace is preserved on load and formatting disabled on save, so the file changes
            // only by the inserted item.
            doc = XDocument.Load(settingsPath, LoadOptions.PreserveWhitespace);
        }
        catch (Exception ex)
        {
            throw new StoreAppInstallStepException("settings-xml",
                $"Failed to parse {settingsPath}: {ex.Message}");
        }

        var applicationsElement = doc.Root?.Elements().FirstOrDefault(e => e.Name.LocalName == "Applications")
            ?? throw new StoreAppInstallStepException("settings-xml",
                $"{settingsPath} has no <Applications> element.");

        // The name match here is case-sensitive, unlike the case-insensitive match in
        // instance.json.
        bool alreadyExists = applicationsElement.Elements().Any(item =>
            item.Elements().Any(c =>
                c.Name.LocalName == "Name" &&
                string.Equals(c.Value.Trim(), appName, StringComparison.Ordinal)));
        if (alreadyExists)
        {
            return;
        }

        var lorsalinNamespace = doc.Root!.GetNamespaceOfPrefix("Lorsalin") ?? XNamespace.Get("1.0.0");
        var nsDecl = "xmlns:Lorsalin=\"" + lorsalinNamespace.NamespaceName + "\"";
        var template = $@"<Lorsalin:Object Assembly=""Lorsalin.Application.Base"" Type=""Lorsalin.Application.Base.VirtualSites.ApplicationItem"" {nsDecl}>
			<Name Assembly=""mscorlib"" Type=""System.String""></Name>
			<IsDefault Assembly=""mscorlib"" Type=""System.Boolean"">False</IsDefault>
			<Level Assembly=""Lorsalin.Application.Base"" Type=""Lorsalin.Application.Base.VirtualSites.ApplicationItem+Levels"">LOW</Level>
			<Libraries>
				<Lorsalin:Object Assembly=""Lorsalin.Application.Base"" Type=""Lorsalin.Application.Base.VirtualSites.AppLibrary"">
					<IsDenied Assembly=""mscorlib"" Type=""System.Boolean"">False</IsDenied>
					<Items />
				</Lorsalin:Object>
			</Libraries>
		</Lorsalin:Object>";

        // The template declares the Lorsalin prefix so it can be parsed on its own. The
        // declaration is removed below so the root's declaration covers the item.
        var newItem = XElement.Parse(template, LoadOptions.PreserveWhitespace);
        // Setting Value lets XElement escape any XML-special characters in appName.
        newItem.Elements().First(e => e.Name.LocalName == "Name").Value = appName;
        // The inner NS declaration is already declared on the root — strip any redundant one.
        newItem.Attributes().Where(a => a.IsNamespaceDeclaration).Remove();

        var existingLast = applicationsElement.Elements().LastOrDefault();
        if (existingLast is not null)
        {
            // The text node indents the new item to match its siblings.
            existingLast.AddAfterSelf(new XText("\n\t\t"), newItem);
        }
        else
        {
            // When <Applications> is empty, a closing text node is added too, so the end tag keeps
            // its own indented line.
            applicationsElement.Add(new XText("\n\t\t"), newItem, new XText("\n\t"));
        }

        doc.Save(settingsPath, SaveOptions.DisableFormatting);
    }

    // ── Small helpers ───────────────────────────────────────────────────────────

    private static bool IsReservedEntryName(string name) =>
        ReservedRootEntries.Any(r => string.Equals(r, name, StringComparison.OrdinalIgnoreCase));

    private static byte[] ReadRequiredEntry(ZipArchive archive, string entryPath)
    {
        var entry = archive.GetEntry(entryPath)
            ?? throw new StoreAppInstallStepException("verify-signature",
                $"Required package entry '{entryPath}' is missing.");
        using var stream = entry.Open();
        using var ms = new MemoryStream((int)entry.Length);
        stream.CopyTo(ms);
        return ms.ToArray();
    }

    private static string ComputeSha256Hex(ZipArchiveEntry entry)
    {
        using var stream = entry.Open();
        var hash = SHA256.HashData(stream);
        // Output is 64 lowercase hex characters; the callers compare ignoring case anyway.
        return Convert.ToHexString(hash).ToLowerInvariant();
    }

    private static string SanitizeFileName(string name)
    {
        var invalid = Path.GetInvalidFileNameChars();
        var sb = new System.Text.StringBuilder(name.Length);
        foreach (var ch in name)
        {
            // Each invalid character becomes '_'; for example, "Foo/Bar" becomes "Foo_Bar".
            sb.Append(Array.IndexOf(invalid, ch) >= 0 ? '_' : ch);
        }
        // A name left empty becomes "app", so the file always has a base name.
        return sb.Length > 0 ? sb.ToString() : "app";
    }

    private static void TryDeleteFile(string path)
    {
        try
        {
            if (File.Exists(path))
            {
                File.Delete(path);
            }
        }
        catch { /* non-fatal cleanup */ }
    }

    private static T? TryDeserialize<T>(string json) where T : class
    {
        try
        {
            return JsonSerializer.Deserialize<T>(json, JsonOpts);
        }
        catch (JsonException)
        {
            return null;
        }
    }

    // ── Wire DTOs ───────────────────────────────────────────────────────────────

    internal sealed class Envelope<T>
    {
        public bool Success { get; set; }
        public T? Data { get; set; }
        public string? Message { get; set; }
    }

    internal sealed class BaseAppsResponse
    {
        public List<BaseAppDto>? Apps { get; set; }
        public string? StorePackagePublicKeyBase64 { get; set; }
    }

    /// <summary>
    /// One base app entry from <c>/api/instance/baseapps</c>.
    /// </summary>
    internal sealed class BaseAppDto
    {
        public string? Name { get; set; }
        public string? AppKey { get; set; }
        public string? LatestVersion { get; set; }
    }

    /// <summary>
    /// The install grant returned by <c>POST /api/instance/install</c>.
    /// </summary>
    internal sealed class InstallGrantDto
    {
        public string? DownloadUrl { get; set; }
        public string? ManifestSha256 { get; set; }
        public string? LicenseJwt { get; set; }
    }

    /// <summary>
    /// <c>POST /api/instance/install</c> body without a <c>Version</c>, used when the
    /// base-app entry reports no latest version.
    /// </summary>
    internal sealed class InstallRequestDto
    {
        /// <summary>
        /// The attributes pin these names regardless of any naming policy in SetupJsonContext.
        /// </summary>
        [System.Text.Json.Serialization.JsonPropertyName("InstanceId")]
        public string InstanceId { get; set; } = string.Empty;

        [System.Text.Json.Serialization.JsonPropertyName("AppId")]
        public string AppId { get; set; } = string.Empty;
    }

    /// <summary>
    /// <c>POST /api/instance/install</c> body with an explicit <c>Version</c>, pinning what
    /// <c>/api/instance/baseapps</c> reported as <c>latestVersion</c>.
    /// </summary>
    internal sealed class InstallRequestWithVersionDto
    {
        [System.Text.Json.Serialization.JsonPropertyName("InstanceId")]
        public string InstanceId { get; set; } = string.Empty;

        [System.Text.Json.Serialization.JsonPropertyName("AppId")]
        public string AppId { get; set; } = string.Empty;

        [System.Text.Json.Serialization.JsonPropertyName("Version")]
        public string Version { get; set; } = string.Empty;
    }

    /// <summary>
    /// Root <c>manifest.json</c> inside a <c>.crpck</c>. Bound loosely — only the
    /// <c>checksum.files</c> per-file SHA-256 map is read.
    /// </summary>
    internal sealed class CrpckManifestDto
    {
        public ChecksumDto? Checksum { get; set; }
    }

    internal sealed class ChecksumDto
    {
        public Dictionary<string, string>? Files { get; set; }
    }

    /// <summary>
    /// Internal sentinel for a per-step failure — caught by <see cref="InstallAsync"/> and
    /// dropped into <see cref="StoreAppInstallResult.Error"/> rather than escaping as a
    /// raw exception.
    /// </summary>
    private sealed class StoreAppInstallStepException : Exception
    {
        public string Step { get; }

        public StoreAppInstallStepException(string step, string message) : base(message)
        {
            Step = step;
        }
    }
}
