/*
 * Keeps four signed adapter scripts in static state, readable only while a lease callback returns
 * true. Accept verifies a signed envelope against the release public key and checks the script
 * set, then hands off to Initialize, which stores the scripts and the lease. Get re-checks the
 * lease on every call. Clear restores the empty, denying state.
 */
using System.Net.Http;
using System.Net.Http.Json;
using TedarikciPlus.Security;

namespace TedarikciPlus;

internal static class AdapterRuntime
{
    static Dictionary<string, string> scripts = [];
    /// <summary>
    /// Starts out denying, so Get throws until Initialize has run.
    /// </summary>
    static Func<bool> authorized = () => false;

    internal static bool IsAvailable => authorized() && scripts.Count == 4;

    internal static void Accept(SignedEnvelope envelope, Func<bool> lease)
    {
        var manifest = SignedPackages.Verify<AdapterManifest>(envelope, ReleaseTrust.PublicKey);
        // The count check together with the four required keys rules out extra keys; each script
        // must be 20 to 1,000,000 characters long.
        if (manifest.Scripts.Count != 4 || new[] { "standard", "mepa", "remar", "otoismail" }.Any(k =>
            !manifest.Scripts.TryGetValue(k, out var script) || script.Length < 20 || script.Length > 1_000_000))
            throw new InvalidOperationException("Adaptör paketi geçersiz.");
        Initialize(manifest.Scripts, lease);
    }

    internal static void Initialize(Dictionary<string, string> verifiedScripts, Func<bool> lease)
    {
        // Copies the dictionary, so later changes to the caller's instance do not reach the stored
        // scripts.
        scripts = new(verifiedScripts);
        authorized = lease;
    }

    internal static string Get(string key) =>
        authorized() && scripts.TryGetValue(key, out var script)
            ? script
            : throw new InvalidOperationException("Adaptör erişimi doğrulanamadı. Lisans sunucusuna yeniden bağlanın.");

    internal static void Clear()
    {
        scripts = [];
        authorized = () => false;
    }
}
