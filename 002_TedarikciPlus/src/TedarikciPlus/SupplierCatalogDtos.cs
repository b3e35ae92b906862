/*
 * Defines the records exchanged for supplier catalogs, capture releases and capture evidence, plus
 * helpers that normalize a supplier portal URL and hash it into a key. Profile completeness checks
 * whether each profile section carries that same key and has its required parts filled in.
 */
namespace TedarikciPlus;

sealed record SupplierTrainingGrant(string Key, DateTimeOffset Until);
sealed record SupplierCatalogResponse(
    SharedSupplierProfile[] Profiles,
    SupplierTrainingGrant[] Grants,
    NativeSupplierRelease[]? NativeIntegrations = null);

sealed record NativeSupplierRelease(
    string Key,
    string Name,
    string Origin,
    string MinimumVersion,
    bool Enabled,
    Guid CaptureId);

sealed record NativeSupplierPublish(string Key, Guid CaptureId, bool Enabled);

sealed record SupplierRequestInput(string Name, string PortalUrl);

sealed record SupplierSupportInput(Guid Id, string? ExpectedSha256 = null);

static class SupplierProfileIdentity
{
    /// <summary>
    /// Only letters and digits are compared, ignoring case, so spacing or punctuation variants of
    /// the one matched name all get the fixed display name.
    /// </summary>
    internal static string DisplayName(string name) =>
        new string(name.Where(char.IsLetterOrDigit).ToArray()).Equals("AdaOto", StringComparison.OrdinalIgnoreCase)
            ? "Dinamik Oto"
            : name;

    internal static string CleanUrl(string? value)
    {
        // A null or relative value fails TryCreate first, so value! is only reached for a parsed
        // URL.
        if (!Uri.TryCreate(value, UriKind.Absolute, out var uri)
            || uri.Scheme != Uri.UriSchemeHttps
            || uri.UserInfo.Length > 0
            || uri.Query.Length > 0
            || uri.Fragment.Length > 0
            || value!.Length > 500)
            throw new ArgumentException("Toptancı için kullanıcı bilgisi ve sorgu içermeyen giriş adresini kullanın.");
        return uri.GetLeftPart(UriPartial.Path).TrimEnd('/');
    }

    /// <summary>
    /// Uppercase hex SHA-256 of the cleaned URL, so URLs differing only by a trailing slash share a
    /// key; throws ArgumentException for a URL CleanUrl rejects.
    /// </summary>
    internal static string Key(string url)
        => Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(CleanUrl(url))));

    internal static bool IsComplete(SharedSupplierProfile? p)
    {
        if (p is null)
            return false;
        // Key throws for an unusable PortalUrl, which is caught below and treated as incomplete.
        try
        {
            var hash = Key(p.PortalUrl);
            // Each section must carry the same URL key. A photo control is required exactly when
            // NoImages is false.
            return !string.IsNullOrWhiteSpace(p.Name)
                && p.Name.Length <= 120
                && p.Revision >= 0
                && p.Search?.Key == hash
                && p.Search.Layout?.Field is not null
                && p.Cart?.Key == hash
                && p.Cart.Product?.Scope is not null
                && p.Cart.Product.Quantity is not null
                && p.Cart.Product.Add is not null
                && p.Cart.Rows is not null
                && p.Cart.Remove?.Control is not null
                && p.SignIn?.Key == hash
                && p.SignIn.Password is not null
                && p.SignIn.Submit is not null
                && p.Photo?.Key == hash
                && (p.Photo.NoImages ? p.Photo.Control is null : p.Photo.Control is not null);
        }
        catch (ArgumentException)
        {
            return false;
        }
    }
}

static class SupplierCaptureLimits
{
    /// <summary>
    /// 524,288 bytes is 512 KiB; the other sizes are whole MiB multiples.
    /// </summary>
    internal const int MaxBodyBytes = 524_288;
    internal const int MaxArchiveBytes = 2 * 1_048_576;
    internal const int MaxProofChars = 4 * 1_048_576;
    internal const int MaxRequestBytes = 8 * 1_048_576;
    internal static readonly string[] Tasks =
        ["login", "search", "photo", "cart_add", "cart_view", "cart_remove"];
}

sealed record CaptureTaskEvidence(
    string Kind,
    bool Completed,
    int Requests,
    int Successes,
    bool NotAvailable = false,
    bool NoNetwork = false);
