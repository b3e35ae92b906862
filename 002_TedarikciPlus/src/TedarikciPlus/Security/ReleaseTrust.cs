/*
 * Reads the release public key text from a resource embedded in this assembly and throws if that
 * resource is absent.
 */
namespace TedarikciPlus.Security;
using System.IO;
using System.Reflection;

internal static class ReleaseTrust
{
    internal static string PublicKey
    {
        get
        {
            using var stream = typeof(ReleaseTrust).Assembly.GetManifestResourceStream("TedarikciPlus.ReleasePublicKey.pem") ?? throw new InvalidDataException("Yayın anahtarı bulunamadı.");
            using var reader = new StreamReader(stream);
            return reader.ReadToEnd();
        }
    }
}
