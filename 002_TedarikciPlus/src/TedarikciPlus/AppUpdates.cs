/*
 * Downloads, stages and confirms a signed application update. PrepareAsync verifies the release
 * manifest and rejects any version that is not newer than the running one. It then downloads the
 * package in ordered chunks into a per-update folder and extracts it beside the install directory.
 * It also copies the updater files and saves plan.json. Start launches that copied updater with
 * the update id. ConfirmStartup, given "--updated <id>", re-verifies the plan against the running
 * install and writes ack.json.
 */
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Net.Http;
using System.Text.Json;
using TedarikciPlus.Licensing;
using TedarikciPlus.Security;

namespace TedarikciPlus;

internal static class AppUpdates
{
    internal static async Task<UpdatePlan> PrepareAsync(LicenseApiClient client, SignedEnvelope envelope, IProgress<int>? progress, CancellationToken ct)
    {
        var manifest = SignedPackages.Verify<ReleaseManifest>(envelope, ReleaseTrust.PublicKey);
        SignedPackages.Validate(manifest);
        var current = typeof(AppUpdates).Assembly.GetName().Version;
        // Equal versions are rejected as well.
        if (Version.Parse(manifest.Version) <= current)
            throw new InvalidOperationException("Daha eski veya aynı sürüm kurulamaz.");
        var id = Guid.NewGuid().ToString("N");
        var folder = Path.Combine(AccountStore.DirectoryPath, "Updates", id);
        Directory.CreateDirectory(folder);
        SignedPackages.PlainPath(folder);
        var zip = Path.Combine(folder, "package.zip");
        await using (var file = new FileStream(zip, FileMode.CreateNew, FileAccess.Write, FileShare.None))
        {
            long offset = 0;
            // If manifest.Bytes is zero, the loop is skipped and an empty file is kept.
            while (offset < manifest.Bytes)
            {
                var chunk = await client.UpdateChunkAsync(new(manifest.Version, manifest.Sha256, offset), ct);
                // A chunk must start at the requested offset, hold 1 to 262,144 bytes, stay within
                // the declared size, and set Last exactly when it ends the file. For example,
                // 300,000 bytes arrive as 262,144 (Last false) and then 37,856 (Last true).
                if (chunk.Offset != offset || chunk.Bytes.Length is <= 0 or > 256 * 1024 || offset + chunk.Bytes.Length > manifest.Bytes ||
                    chunk.Last != (offset + chunk.Bytes.Length == manifest.Bytes)) throw new InvalidDataException("İndirme parçası geçersiz.");
                await file.WriteAsync(chunk.Bytes, ct);
                offset += chunk.Bytes.Length;
                // Integer math, so 131,072 of 262,144 bytes reports 50.
                progress?.Report((int)(offset * 100 / manifest.Bytes));
            }
            await file.FlushAsync(ct);
        }
        var target = Path.TrimEndingDirectorySeparator(AppContext.BaseDirectory);
        var stage = Path.Combine(Path.GetDirectoryName(target)!, ".update-" + id);
        await Task.Run(() => SignedPackages.Extract(zip, stage, manifest), ct);
        var helper = Path.Combine(folder, "helper");
        Directory.CreateDirectory(helper);
        // Start launches the updater from this copied helper folder.
        foreach (var file in Directory.GetFiles(Path.Combine(target, "updater"))) File.Copy(file, Path.Combine(helper, Path.GetFileName(file)));
        var plan = new UpdatePlan(id, target, stage, Environment.ProcessId, envelope);
        File.WriteAllText(Path.Combine(folder, "plan.json"), JsonSerializer.Serialize(plan, SignedPackages.Json));
        return plan;
    }

    internal static void Start(UpdatePlan plan)
    {
        if (Process.Start(new ProcessStartInfo(Path.Combine(AccountStore.DirectoryPath, "Updates", plan.Id, "helper", "TedarikciPlus.Updater.exe"))
        { Arguments = plan.Id, UseShellExecute = false, CreateNoWindow = true }) is null)
            throw new IOException("Güncelleyici açılamadı.");
    }

    internal static void ConfirmStartup(string[] args)
    {
        if (args.Length != 2 || args[0] != "--updated") return;
        // Format "N" demands 32 hex digits, so the id cannot add path separators to the folder
        // path.
        if (!Guid.TryParseExact(args[1], "N", out _)) throw new InvalidDataException("Güncelleme kimliği geçersiz.");
        var folder = Path.Combine(AccountStore.DirectoryPath, "Updates", args[1]);
        var plan = JsonSerializer.Deserialize<UpdatePlan>(File.ReadAllText(Path.Combine(folder, "plan.json")), SignedPackages.Json)!;
        var release = SignedPackages.Verify<ReleaseManifest>(plan.Release, ReleaseTrust.PublicKey);
        if (Path.TrimEndingDirectorySeparator(AppContext.BaseDirectory) != Path.GetFullPath(plan.Target) ||
            new Version(release.Version) != new Version(typeof(AppUpdates).Assembly.GetName().Version!.ToString(3)))
            throw new InvalidDataException("Yeni sürüm doğrulanamadı.");
        SignedPackages.VerifyDirectory(plan.Target, release);
        var final = Path.Combine(folder, "ack.json"); var pending = Path.Combine(folder, "ack.pending");
        // Writing to a pending file and then moving it over ack.json keeps ack.json from appearing
        // half written.
        File.WriteAllText(pending, JsonSerializer.Serialize(new { id = plan.Id, version = release.Version }));
        File.Move(pending, final, true);
    }
}
