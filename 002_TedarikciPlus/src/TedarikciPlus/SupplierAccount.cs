using System.IO;
using System.Security.Cryptography;
using System.Text.Json;
using System.Windows;

namespace TedarikciPlus;

// PortalUrl names the EXACT page that is the supplier's site (e.g.
// "https://bayi.adaoto.com.tr/web/login"). A null LoginUrl means an older account was saved before
// auto-login existed; only the legacy Ada Oto profile then falls back to its fixed address.
internal sealed partial record SupplierAccount(
    Guid Id, string Supplier, string CustomerCode, string UserName, string Password,
    string? LoginUrl = null, Guid SignInRevision = default)
{
    /// <summary>
    /// Empty when there is no address, which TryPortalUri rejects and PortalHost shows as "Adres
    /// gerekli".
    /// </summary>
    public string PortalUrl => LoginUrl ?? (SupplierPortal.IsLegacyAdaOto(Supplier)
        ? B2bPortalAddress.LegacyAdaLoginUrl : "");
    public string PortalHost => TryPortalUri(PortalUrl, out var uri) ? uri.IdnHost : "Adres gerekli";

    internal static bool TryPortalUri(string? value, out Uri uri)
    {
        if (Uri.TryCreate(value, UriKind.Absolute, out var candidate) && candidate.Scheme == Uri.UriSchemeHttps
            && candidate.Host.Length > 0 && candidate.UserInfo.Length == 0)
        {
            uri = candidate;
            return true;
        }
        uri = null!;
        return false;
    }
}

// Accounts live in %LOCALAPPDATA%\TedarikciPlus\accounts.dat, encrypted with DPAPI bound to the
// current Windows user (a copied profile directory cannot be decrypted on another machine).
internal sealed class AccountStore
{
    private static Guid? applicationUser;
    private readonly string path;

    internal static readonly string DirectoryPath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "TedarikciPlus");

    /// <summary>
    /// The owner uses the shared root file, and every other user gets a separate file under Users.
    /// </summary>
    internal static void UseApplicationUser(Guid id, bool owner) =>
        applicationUser = owner ? null : id;

    /// <summary>
    /// Another user's file is DirectoryPath\Users\&lt;id as 32 hex digits&gt;\accounts.dat.
    /// </summary>
    internal static string AccountPath(Guid? user) => user is { } id
        ? Path.Combine(DirectoryPath, "Users", id.ToString("N"), "accounts.dat")
        : Path.Combine(DirectoryPath, "accounts.dat");

    public AccountStore() : this(AccountPath(applicationUser))
    {
    }

    internal AccountStore(string path) => this.path = path;

    public List<SupplierAccount> Read()
    {
        byte[] encrypted;
        try
        {
            encrypted = File.ReadAllBytes(path);
        }
        catch (FileNotFoundException)
        {
            // A missing file or directory means no accounts. Other read errors and failed
            // decryption propagate to the caller.
            return [];
        }
        catch (DirectoryNotFoundException)
        {
            return [];
        }

        var json = ProtectedData.Unprotect(encrypted, null, DataProtectionScope.CurrentUser);
        try
        {
            var accounts = JsonSerializer.Deserialize<List<SupplierAccount>>(json)
                ?? throw new JsonException("Hesap dosyası boş.");
            // Record equality after the rename decides whether a rewrite is needed, so an already
            // canonical file is left untouched.
            var canonical = accounts.Select(account => account with
            {
                Supplier = SupplierProfileIdentity.DisplayName(account.Supplier)
            }).ToList();
            // Normalize legacy trade names once, without rewriting unrelated storage/authentication fields.
            if (!accounts.SequenceEqual(canonical)) Write(canonical);
            return canonical;
        }
        finally
        {
            // Clears the decrypted JSON whether or not deserialization succeeds.
            CryptographicOperations.ZeroMemory(json);
        }
    }

    public void Write(List<SupplierAccount> accounts)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        // Writing to a unique temporary file and then replacing the target means a failure partway
        // never leaves a half-written accounts file.
        var temporary = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        var json = JsonSerializer.SerializeToUtf8Bytes(accounts);
        try
        {
            var encrypted = ProtectedData.Protect(json, null, DataProtectionScope.CurrentUser);
            File.WriteAllBytes(temporary, encrypted);
            File.Move(temporary, path, true);
        }
        finally
        {
            CryptographicOperations.ZeroMemory(json);
            // After a successful move the temporary file no longer exists. After a failure, this
            // removes the leftover.
            File.Delete(temporary);
        }
    }
}
