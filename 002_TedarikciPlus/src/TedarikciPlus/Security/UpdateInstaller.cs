/*
 * Swaps a staged, signature-verified release into the install directory. The current install is
 * kept as "<target>.previous" for rollback. The release manifest and the staged files are checked
 * before any move and again after the stage is in place. A caller-supplied callback must then
 * start the new executable and confirm it. Any failure after the backup move restores the previous
 * directory and keeps the new one as "<target>.failed-<id>".
 */
using System;
using System.IO;
using System.Threading.Tasks;

namespace TedarikciPlus.Security;

internal sealed record UpdatePlan(
    string Id,
    string Target,
    string Stage,
    int ParentPid,
    SignedEnvelope Release);

internal static class UpdateInstaller
{
    internal static async Task InstallAsync(UpdatePlan plan, string publicKey, Func<string, Task<bool>> startAndConfirm)
    {
        var release = SignedPackages.Verify<ReleaseManifest>(plan.Release, publicKey);
        SignedPackages.Validate(release);
        var target = Path.TrimEndingDirectorySeparator(Path.GetFullPath(plan.Target));
        var stage = Path.TrimEndingDirectorySeparator(Path.GetFullPath(plan.Stage));
        // The stage must be a sibling of the target named ".update-<id>", where the id is 32 hex
        // digits. The target must already contain TedarikciPlus.exe.
        if (!Guid.TryParseExact(plan.Id, "N", out _) ||
            Path.GetDirectoryName(stage) != Path.GetDirectoryName(target) ||
            Path.GetFileName(stage) != ".update-" + plan.Id ||
            !File.Exists(Path.Combine(target, "TedarikciPlus.exe")))
        {
            throw new InvalidDataException("Güncelleme hedefi geçersiz.");
        }

        SignedPackages.PlainPath(target);
        SignedPackages.VerifyDirectory(stage, release);
        var backup = target + ".previous";
        if (Directory.Exists(backup))
        {
            SignedPackages.PlainPath(backup);
            if (!File.Exists(Path.Combine(backup, "TedarikciPlus.exe")))
                throw new InvalidDataException("Önceki sürüm dizini geçersiz.");
            // An older backup is renamed aside with a random suffix rather than deleted.
            Directory.Move(backup, backup + "-" + Guid.NewGuid().ToString("N"));
        }

        Directory.Move(target, backup);
        try
        {
            Directory.Move(stage, target);
            // The files are checked again after the move, so a change made during the move is
            // caught.
            SignedPackages.VerifyDirectory(target, release);
            if (!await startAndConfirm(Path.Combine(target, "TedarikciPlus.exe")))
                throw new InvalidOperationException("Yeni sürüm açılamadı; önceki sürüm geri yükleniyor.");
        }
        catch
        {
            // If the stage was never moved, target is absent and only the backup is moved back.
            var failed = target + ".failed-" + plan.Id;
            if (Directory.Exists(target)) Directory.Move(target, failed);
            Directory.Move(backup, target);
            throw;
        }
    }
}
