/*
 * Runs one update as a separate process. It loads the plan named by its single argument, verifies
 * the signed manifest and checks that the version is newer. It then waits for the running
 * application to close and hands the install to UpdateInstaller, with a callback that relaunches
 * the application and waits for its acknowledgement. Any failure ends in a warning dialog rather
 * than an unhandled exception.
 */
using System.Diagnostics;
using System.Text.Json;
using TedarikciPlus.Security;

internal static class Program
{
    [STAThread]
    private static void Main(string[] args)
    {
        try
        {
            // Blocks on the async run so every exception reaches the catch below.
            Run(args).GetAwaiter().GetResult();
        }
        catch (Exception exception)
        {
            System.Windows.Forms.MessageBox.Show(
                "Güncelleme tamamlanamadı. Önceki sürüm ve kullanıcı verileri korunuyor.\n" + exception.Message,
                "TedarikçiPlus güncelleme",
                System.Windows.Forms.MessageBoxButtons.OK,
                System.Windows.Forms.MessageBoxIcon.Warning);
        }
    }

    private static async Task Run(string[] args)
    {
        // The "N" format allows only 32 hex digits, so the argument cannot add path segments to
        // the folder below.
        if (args.Length != 1 || !Guid.TryParseExact(args[0], "N", out _))
            throw new InvalidDataException("Güncelleme isteği geçersiz.");
        var folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "TedarikciPlus", "Updates", args[0]);
        SignedPackages.PlainPath(folder);
        var plan = JsonSerializer.Deserialize<UpdatePlan>(File.ReadAllText(Path.Combine(folder, "plan.json")),
                       SignedPackages.Json)
                   ?? throw new InvalidDataException("Güncelleme planı eksik.");
        // The plan must name the same id as the folder it was read from.
        if (plan.Id != args[0]) throw new InvalidDataException("Güncelleme planı uyuşmuyor.");
        var manifest = SignedPackages.Verify<ReleaseManifest>(plan.Release, ReleaseTrust.PublicKey);
        // Compares against the assembly version of the installed dll, so reinstalling or
        // downgrading is refused.
        if (Version.Parse(manifest.Version) <= System.Reflection.AssemblyName.GetAssemblyName(Path.Combine(plan.Target, "TedarikciPlus.dll")).Version)
            throw new InvalidDataException("Eski veya aynı sürüm kurulamaz.");
        Process? parent = null;
        // GetProcessById throws ArgumentException when no such process is running, and in that
        // case there is nothing to wait for.
        try { parent = Process.GetProcessById(plan.ParentPid); } catch (ArgumentException) { }
        if (parent is not null)
        {
            if (!string.Equals(parent.MainModule?.FileName, Path.Combine(plan.Target, "TedarikciPlus.exe"),
                    StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException("Çalışan uygulama eşleşmedi.");
            if (!parent.WaitForExit(120_000))
                throw new IOException("Uygulama hâlâ açık. Sistem tepsisinden tamamen çıkıp yeniden deneyin.");
        }
        await UpdateInstaller.InstallAsync(plan, ReleaseTrust.PublicKey, async exe =>
        {
            using var process = Process.Start(new ProcessStartInfo(exe)
            {
                Arguments = "--updated " + plan.Id,
                WorkingDirectory = plan.Target,
                UseShellExecute = true
            }) ?? throw new IOException("Uygulama başlatılamadı.");
            var ack = Path.Combine(folder, "ack.json");
            // Polls 120 times at 250 ms, about 30 seconds in all. A half-written or locked ack
            // file is simply retried.
            for (var i = 0; i < 120; i++)
            {
                if (File.Exists(ack))
                {
                    try
                    {
                        using var marker = JsonDocument.Parse(File.ReadAllText(ack));
                        if (marker.RootElement.GetProperty("id").GetString() == plan.Id
                            && marker.RootElement.GetProperty("version").GetString() == manifest.Version) return true;
                    }
                    catch (Exception exception) when (exception is IOException or JsonException)
                    {
                    }
                }
                // Returns false when the new process exits before acknowledging.
                if (process.HasExited) return false;
                await Task.Delay(250);
            }

            throw new IOException("Yeni sürümün açılışı doğrulanamadı. Uygulamayı tamamen kapatın. Önceki sürüm .previous dizininde korunuyor.");
        });
    }
}
