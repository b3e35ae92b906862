/*
 * Tests for UpdateInstaller.InstallAsync, run against a temporary app folder seeded with an old
 * exe and dll. Each test uses Prepare to stage a signed release, then installs it with the
 * publisher's public key and a start callback whose boolean result the installer treats as
 * confirmation. The tests check three outcomes: a successful swap that keeps the old folder,
 * refusal of tampered or foreign-signed packages, and rollback when the start is not confirmed.
 */
using System.IO.Compression;
using System.Security.Cryptography;
using TedarikciPlus.Security;
using Xunit;

namespace TedarikciPlus.Updater.Tests;

public sealed class UpdateInstallerTests : IDisposable
{
    /// <summary>
    /// xUnit creates a new instance for each test, so every test gets its own root folder, which
    /// Dispose removes recursively.
    /// </summary>
    private readonly string root = Directory.CreateTempSubdirectory("updater-").FullName;
    private readonly ECDsa publisher = ECDsa.Create(ECCurve.NamedCurves.nistP256);
    /// <summary>
    /// The id names both the staging folder and the ".failed-" folder that the rollback test
    /// expects.
    /// </summary>
    private readonly string id = Guid.NewGuid().ToString("N");
    private string Target => Path.Combine(root, "app");
    private string Stage => Path.Combine(root, ".update-" + id);

    public UpdateInstallerTests()
    {
        Directory.CreateDirectory(Target);
        File.WriteAllText(Path.Combine(Target, "TedarikciPlus.exe"), "old exe");
        File.WriteAllText(Path.Combine(Target, "TedarikciPlus.dll"), "old dll");
    }

    public void Dispose()
    {
        publisher.Dispose();
        Directory.Delete(root, true);
    }

    // Stages a release the way the app does (SignedPackages.Extract of a zip) and signs its manifest.
    private UpdatePlan Prepare(string? signingKey = null)
    {
        // The nested "data/rules.json" entry checks that subfolders survive extraction and
        // installation.
        var files = new Dictionary<string, string> { ["TedarikciPlus.exe"] = "new exe", ["TedarikciPlus.dll"] = "new dll", ["data/rules.json"] = "{}" };
        var zip = Path.Combine(root, "package.zip");
        using (var archive = ZipFile.Open(zip, ZipArchiveMode.Create))
            foreach (var (name, text) in files)
                using (var writer = new StreamWriter(archive.CreateEntry(name).Open()))
                    writer.Write(text);
        // Per-file hashes are uppercase hex SHA-256 of each text's UTF-8 bytes, which are the
        // exact bytes written into the zip.
        var manifest = new ReleaseManifest("2.0.0", "", "package.zip", new FileInfo(zip).Length, SignedPackages.Hash(zip),
            files.ToDictionary(f => f.Key, f => Convert.ToHexString(SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(f.Value)))));
        // Extraction happens before signing, so a forged plan stages the same files and differs
        // only in its signature.
        SignedPackages.Extract(zip, Stage, manifest);
        var envelope = SignedPackages.Sign(manifest, signingKey ?? publisher.ExportPkcs8PrivateKeyPem());
        return new UpdatePlan(id, Target, Stage, 0, envelope);
    }

    private string PublicKey => publisher.ExportSubjectPublicKeyInfoPem();

    [Fact]
    public async Task SignedReleaseInstallsAndKeepsThePreviousFolder()
    {
        var plan = Prepare();
        string? started = null;

        // The callback records the path it is asked to start and reports success.
        await UpdateInstaller.InstallAsync(plan, PublicKey, exe => { started = exe; return Task.FromResult(true); });

        Assert.Equal(Path.Combine(Target, "TedarikciPlus.exe"), started);
        Assert.Equal("new exe", File.ReadAllText(Path.Combine(Target, "TedarikciPlus.exe")));
        Assert.Equal("{}", File.ReadAllText(Path.Combine(Target, "data", "rules.json")));
        Assert.Equal("old exe", File.ReadAllText(Path.Combine(Target + ".previous", "TedarikciPlus.exe")));
        Assert.False(Directory.Exists(Stage));
    }

    [Fact]
    public async Task TamperedFileOrWrongSignatureIsRefusedAndTargetStays()
    {
        var plan = Prepare();
        // The staged file is altered after extraction, so the plan still carries a valid
        // signature.
        File.WriteAllText(Path.Combine(Stage, "TedarikciPlus.dll"), "tampered");
        await Assert.ThrowsAsync<InvalidDataException>(() =>
            UpdateInstaller.InstallAsync(plan, PublicKey, _ => Task.FromResult(true)));
        Assert.Equal("old dll", File.ReadAllText(Path.Combine(Target, "TedarikciPlus.dll")));

        // ZipFile.Open in Create mode fails on an existing file, so the zip and stage are cleared
        // before the second Prepare.
        Directory.Delete(Stage, true);
        File.Delete(Path.Combine(root, "package.zip"));
        using var stranger = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var forged = Prepare(stranger.ExportPkcs8PrivateKeyPem());
        var started = false;
        var error = await Assert.ThrowsAsync<InvalidDataException>(() =>
            UpdateInstaller.InstallAsync(forged, PublicKey, _ => Task.FromResult(started = true)));
        Assert.Equal("Paket imzası doğrulanamadı.", error.Message);
        Assert.False(started);
        Assert.Equal("old exe", File.ReadAllText(Path.Combine(Target, "TedarikciPlus.exe")));
        // No ".previous" folder means the rejection happened before the target was moved.
        Assert.False(Directory.Exists(Target + ".previous"));
    }

    [Fact]
    public async Task UnconfirmedStartRollsBack()
    {
        var plan = Prepare();

        await Assert.ThrowsAsync<InvalidOperationException>(() =>
            UpdateInstaller.InstallAsync(plan, PublicKey, _ => Task.FromResult(false)));

        Assert.Equal("old exe", File.ReadAllText(Path.Combine(Target, "TedarikciPlus.exe")));
        // When the start is not confirmed, the new files are kept in ".failed-" plus the plan id
        // and the old files are restored.
        Assert.Equal("new exe", File.ReadAllText(Path.Combine(Target + ".failed-" + id, "TedarikciPlus.exe")));
        Assert.False(Directory.Exists(Target + ".previous"));
    }
}
