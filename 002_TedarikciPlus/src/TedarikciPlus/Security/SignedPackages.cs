/*
 * Signs and verifies JSON payloads with ECDSA over SHA-256, and checks release packages against a
 * signed manifest. Verify checks the signature over the raw payload bytes before deserializing
 * them. Extract validates the manifest, checks the zip's size and hash, and scans every entry
 * before writing anything, then extracts and rehashes each file. VerifyDirectory requires an
 * installed folder to hold exactly the manifest's files with matching hashes. SafeRelative and
 * PlainPath are the path checks these steps share.
 */
namespace TedarikciPlus.Security;

using System.IO;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;

internal sealed record SignedEnvelope(string Payload, string Signature);
/// <summary>
/// Bytes and Sha256 describe the zip named by File. Files maps forward-slash relative paths to hex
/// SHA-256 values, compared by ordinal string equality against Hash's uppercase output.
/// </summary>
internal sealed record ReleaseManifest(
    string Version,
    string Notes,
    string File,
    long Bytes,
    string Sha256,
    Dictionary<string, string> Files);

internal sealed record AdapterManifest(string Version, Dictionary<string, string> Scripts);

internal static class SignedPackages
{
    internal static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
    internal static SignedEnvelope Sign<T>(T value, string privatePem)
    {
        // The signature covers these exact bytes, and Verify checks them before parsing, so the
        // JSON is never re-serialized for checking.
        var payload = JsonSerializer.SerializeToUtf8Bytes(value, Json);
        using var key = ECDsa.Create();
        key.ImportFromPem(privatePem);
        return new SignedEnvelope(
            Convert.ToBase64String(payload),
            Convert.ToBase64String(key.SignData(payload, HashAlgorithmName.SHA256)));
    }

    internal static T Verify<T>(SignedEnvelope envelope, string publicPem)
    {
        // Limits apply to the Base64 text before decoding, so 16,000,000 characters decode to at
        // most 12,000,000 bytes.
        if (envelope.Payload.Length > 16_000_000 || envelope.Signature.Length > 256)
            throw new InvalidDataException("İmzalı paket boyutu geçersiz.");
        var payload = Convert.FromBase64String(envelope.Payload);
        using var key = ECDsa.Create();
        key.ImportFromPem(publicPem);
        if (!key.VerifyData(payload, Convert.FromBase64String(envelope.Signature), HashAlgorithmName.SHA256))
            throw new InvalidDataException("Paket imzası doğrulanamadı.");
        // A JSON null payload deserializes to null and is rejected here.
        return JsonSerializer.Deserialize<T>(payload, Json) ?? throw new InvalidDataException("Paket içeriği geçersiz.");
    }

    internal static string Hash(string path)
    {
        using var stream = File.OpenRead(path);
        return Convert.ToHexString(SHA256.HashData(stream));
    }

    internal static string SafeRelative(string value)
    {
        // Rejects, for example, "a//b" (empty segment), "../x", "bin/x." (trailing dot), "C:x" and
        // backslashes. It returns the value unchanged so callers can use it inline.
        if (string.IsNullOrWhiteSpace(value) || value.Contains('\\') || value.Contains(':')
            || value.StartsWith('/') || value.Split('/').Any(p => p is "" or "." or ".."
            || p.EndsWith('.') || p.EndsWith(' ')))
            throw new InvalidDataException("Paket yolu geçersiz.");
        return value;
    }

    internal static void PlainPath(string path)
    {
        // Climbs from the full path to the root, where GetDirectoryName returns null. Parts that
        // do not exist are skipped, so a destination that is not yet created passes.
        for (var current = Path.GetFullPath(path); !string.IsNullOrEmpty(current); current = Path.GetDirectoryName(current))
            if ((File.Exists(current) || Directory.Exists(current))
                && (File.GetAttributes(current) & FileAttributes.ReparsePoint) != 0)
                throw new InvalidDataException("Güncelleme yolu bağlantı içeremez.");
    }

    internal static void Validate(ReleaseManifest m)
    {
        // 33,554,432 bytes is 32 MiB. Hash strings are checked only for length.
        if (!Version.TryParse(m.Version, out _) || m.Bytes is < 1 or > 33_554_432
            || m.Sha256.Length != 64 || m.Files.Count is < 1 or > 500
            || !m.Files.ContainsKey("TedarikciPlus.exe") || !m.Files.ContainsKey("TedarikciPlus.dll"))
            throw new InvalidDataException("Sürüm bilgisi geçersiz.");
        // The package name must be a single segment.
        if (SafeRelative(m.File).Contains('/'))
            throw new InvalidDataException("Paket adı geçersiz.");
        foreach (var item in m.Files)
        {
            SafeRelative(item.Key);
            if (item.Value.Length != 64)
                throw new InvalidDataException("Dosya özeti geçersiz.");
        }
    }

    internal static void Extract(string zip, string destination, ReleaseManifest m)
    {
        Validate(m);
        PlainPath(destination);
        if (new FileInfo(zip).Length != m.Bytes || Hash(zip) != m.Sha256)
            throw new InvalidDataException("İndirilen paket bütünlüğü doğrulanamadı.");
        // A fresh directory ensures no leftover files mix with the extracted ones.
        if (Directory.Exists(destination))
            throw new IOException("Güncelleme hazırlama dizini zaten var.");
        using var archive = ZipFile.OpenRead(zip);
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        long total = 0;
        foreach (var entry in archive.Entries)
        {
            var name = entry.FullName.Replace('\\', '/');
            // Directory entries have their paths validated but are not counted as files.
            if (name.EndsWith('/')) { SafeRelative(name.TrimEnd('/')); continue; }
            // The upper 16 bits of ExternalAttributes hold the Unix mode, and file type 0xA000
            // marks a symbolic link.
            if (!seen.Add(SafeRelative(name)) || !m.Files.ContainsKey(name)
                || (entry.ExternalAttributes >> 16 & 0xF000) == 0xA000)
                throw new InvalidDataException("Paket beklenmeyen dosya içeriyor.");
            // The total uses declared entry lengths. checked turns overflow into an exception, and
            // the cap is 256 MiB.
            checked { total += entry.Length; }
            if (total > 268_435_456) throw new InvalidDataException("Açılmış paket boyutu aşıldı.");
        }
        // Entries are unique and each is listed in Files, so equal counts mean no manifest file is
        // missing.
        if (seen.Count != m.Files.Count) throw new InvalidDataException("Paket dosyaları eksik.");
        Directory.CreateDirectory(destination);
        foreach (var entry in archive.Entries)
        {
            var name = entry.FullName.Replace('\\', '/');
            if (name.EndsWith('/') || name.EndsWith('/')) continue;
            var path = Path.Combine(destination, SafeRelative(name).Replace('/', Path.DirectorySeparatorChar));
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            // Each file is rehashed after it is written, so the written content must match the
            // manifest, not just the declared entry list.
            entry.ExtractToFile(path);
            if (Hash(path) != m.Files[name])
                throw new InvalidDataException("Paket dosyası doğrulanamadı.");
        }
    }

    internal static void VerifyDirectory(string directory, ReleaseManifest m)
    {
        PlainPath(directory);
        var found = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        void Walk(string path)
        {
            foreach (var item in Directory.EnumerateFileSystemEntries(path))
            {
                // Each entry is checked for links before Walk descends into it.
                PlainPath(item);
                if (Directory.Exists(item)) Walk(item);
                else if (!found.Add(Path.GetRelativePath(directory, item).Replace('\\', '/')))
                    throw new InvalidDataException("Yinelenen kurulum dosyası.");
            }
        }
        Walk(directory);
        // Equal counts plus membership make the found set equal to the manifest's key set.
        if (found.Count != m.Files.Count || found.Any(f => !m.Files.ContainsKey(f)))
            throw new InvalidDataException("Kurulum beklenmeyen dosya içeriyor.");
        foreach (var item in m.Files)
        {
            var path = Path.Combine(directory, SafeRelative(item.Key).Replace('/', Path.DirectorySeparatorChar));
            PlainPath(path);
            if (!File.Exists(path) || Hash(path) != item.Value)
                throw new InvalidDataException("Kurulum dosyası doğrulanamadı.");
        }
    }
}
