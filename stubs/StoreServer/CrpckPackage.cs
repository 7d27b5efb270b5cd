// Part of the Store stand-in: builds the signed .crpck package the Store hands out.
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text.Json;

namespace StoreServer;

/// <summary>
/// Builds a <c>.crpck</c>: a zip of the given files, a root <c>manifest.json</c> whose
/// <c>checksum.files</c> maps each path to its SHA-256 hex, and a root
/// <c>manifest.sig.store</c> with the base64 ECDSA (SHA-256, DER) signature over the
/// <c>manifest.json</c> bytes.
/// </summary>
public static class CrpckPackage
{
    public static byte[] Build(IEnumerable<KeyValuePair<string, byte[]>> files, ECDsa key)
    {
        using var buffer = new MemoryStream();
        using (var zip = new ZipArchive(buffer, ZipArchiveMode.Create, leaveOpen: true))
        {
            var checksums = new Dictionary<string, string>();
            foreach (var (path, content) in files)
            {
                Add(zip, path, content);
                checksums[path] = Convert.ToHexStringLower(SHA256.HashData(content));
            }

            var manifest = JsonSerializer.SerializeToUtf8Bytes(new { checksum = new { files = checksums } });
            Add(zip, "manifest.json", manifest);
            var signature = key.SignData(manifest, HashAlgorithmName.SHA256, DSASignatureFormat.Rfc3279DerSequence);
            Add(zip, "manifest.sig.store", System.Text.Encoding.UTF8.GetBytes(Convert.ToBase64String(signature)));
        }

        return buffer.ToArray();
    }

    private static void Add(ZipArchive zip, string path, byte[] content)
    {
        using var stream = zip.CreateEntry(path).Open();
        stream.Write(content);
    }
}
