using System.Net.Http.Headers;
using System.Security.Cryptography;
using Setup.Core.Errors;

namespace Setup.Core.Net;

/// <summary>
/// Downloads a file with a Bearer token and checks its SHA-256.
/// </summary>
public sealed class Downloader
{
    private readonly HttpClient _http;
    private readonly string _bearerToken;

    public Downloader(HttpClient http, string bearerToken)
    {
        _http = http ?? throw new ArgumentNullException(nameof(http));
        _bearerToken = bearerToken;
    }

    /// <summary>
    /// Streams <paramref name="uri"/> into <paramref name="destinationPath"/> and compares the
    /// file's SHA-256 (hex, case-insensitive) with <paramref name="expectedSha256"/>. On a
    /// mismatch the file is deleted and <see cref="PayloadCorruptException"/> is thrown; a
    /// non-success status throws <see cref="HttpRequestException"/>.
    /// </summary>
    public async Task DownloadAndVerifyAsync(
        Uri uri, string destinationPath, string expectedSha256, string displayName, CancellationToken ct)
    {
        using var req = new HttpRequestMessage(HttpMethod.Get, uri);
        req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", _bearerToken);
        using var resp = await _http.SendAsync(req, HttpCompletionOption.ResponseHeadersRead, ct)
            .ConfigureAwait(false);
        resp.EnsureSuccessStatusCode();

        string actualSha256;
        await using (var body = await resp.Content.ReadAsStreamAsync(ct).ConfigureAwait(false))
        await using (var file = new FileStream(
            destinationPath, FileMode.Create, FileAccess.ReadWrite, FileShare.None,
            bufferSize: 81920, useAsync: true))
        {
            await body.CopyToAsync(file, ct).ConfigureAwait(false);
            file.Position = 0;
            actualSha256 = Convert.ToHexStringLower(await SHA256.HashDataAsync(file, ct).ConfigureAwait(false));
        }

        if (!string.Equals(actualSha256, expectedSha256, StringComparison.OrdinalIgnoreCase))
        {
            File.Delete(destinationPath);
            throw new PayloadCorruptException(
                $"{displayName}: SHA-256 mismatch — expected {expectedSha256}, got {actualSha256}.");
        }
    }
}
