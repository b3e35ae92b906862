using System.Security.Cryptography;
using System.Text.Json;

namespace TedarikciPlus.Licensing;

/// <summary>A sign-in that the licence server refused, with the server's code.</summary>
internal sealed class LicenseAuthenticationException(string code, string message, Exception? inner = null)
    : Exception(message, inner)
{
    internal string Code { get; } = code;
}

/// <summary>The TedarikçiPlus user that the licence server let in.</summary>
internal sealed record ApplicationUser(Guid Id, string Email, string DisplayName, bool IsOwner);

/// <summary>Signs the application's users in through the licence server.</summary>
internal sealed class ApplicationUserStore(LicenseApiClient? client = null)
{
    private LicenseApiClient? client = client;

    /// <summary>The licence server client, opened from license-api.json on first use.</summary>
    internal LicenseApiClient Client => client ??= LicenseApiClient.Open();

    internal async Task<ApplicationUser> SignInAsync(string email, string password, CancellationToken token)
    {
        SessionLease lease;
        try
        {
            lease = await Client.LoginAsync(email, password, token);
        }
        catch (LicenseApiException error)
        {
            throw new LicenseAuthenticationException(error.Code, error.Message, error);
        }

        return new ApplicationUser(lease.User.Id, lease.User.Email, lease.User.DisplayName, lease.User.Role == "owner");
    }
}

internal sealed record RememberedLogin(string Email, string Password);

/// <summary>
/// The "remember me" sign-in, in remembered-login.dat under the app's folder (or <paramref name="directory"/>),
/// encrypted with DPAPI bound to the current Windows user like the account file.
/// </summary>
internal sealed class RememberedLoginStore(string? directory)
{
    private readonly string path = Path.Combine(directory ?? AccountStore.DirectoryPath, "remembered-login.dat");

    internal RememberedLogin? Load()
    {
        try
        {
            var json = ProtectedData.Unprotect(File.ReadAllBytes(path), null, DataProtectionScope.CurrentUser);
            try
            {
                return JsonSerializer.Deserialize<RememberedLogin>(json);
            }
            finally
            {
                CryptographicOperations.ZeroMemory(json);
            }
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException or CryptographicException
                                          or JsonException)
        {
            return null;
        }
    }

    internal void Save(string email, string password)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        var temporary = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        var json = JsonSerializer.SerializeToUtf8Bytes(new RememberedLogin(email, password));
        try
        {
            File.WriteAllBytes(temporary, ProtectedData.Protect(json, null, DataProtectionScope.CurrentUser));
            File.Move(temporary, path, true);
        }
        finally
        {
            CryptographicOperations.ZeroMemory(json);
            File.Delete(temporary);
        }
    }

    internal void Clear()
    {
        if (File.Exists(path)) File.Delete(path);
    }
}
