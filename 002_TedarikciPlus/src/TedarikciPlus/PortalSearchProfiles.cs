/*
 * Keeps per-portal search profiles in one JSON array file, keyed by a SHA-256 hash of the portal
 * address, and checks the routes those profiles hold. Training accounts are looked up in that
 * local file, while other accounts take their search profile from SharedSupplierCatalog. Read
 * falls back to an empty list on missing or unreadable files. Save reads strictly, so a damaged
 * file makes it throw instead of being overwritten.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace TedarikciPlus;

internal sealed class PortalSearchProfiles(string path)
{
    private readonly string _path = path;

    internal static PortalSearchProfiles Local { get; } = new(Path.Combine(AccountStore.DirectoryPath, "portal-search-profiles.json"));

    /// <summary>
    /// The URL is cut to scheme, host and path with trailing slashes removed, so query and fragment
    /// do not change the key. An address that TryPortalUri rejects gives an empty key.
    /// </summary>
    internal static string Key(SupplierAccount account) =>
        !SupplierAccount.TryPortalUri(account.PortalUrl, out var uri) ? "" :
        Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(uri.GetLeftPart(UriPartial.Path).TrimEnd('/'))));

    internal PortalSearchProfile? Find(SupplierAccount account) =>
        SharedSupplierCatalog.IsTraining(account)
            ? Read().FirstOrDefault(profile => profile.Key == Key(account))
            : SharedSupplierCatalog.Find(account)?.Search;

    internal SupplierAccount[] ConfiguredAccounts(IEnumerable<SupplierAccount> accounts)
    {
        var keys = ConfiguredKeys();
        return accounts.Where(account => RequestPortal.Supports(account)
            || (SharedSupplierCatalog.IsTraining(account)
                ? keys.Contains(Key(account))
                : SharedSupplierCatalog.Find(account) is not null)).ToArray();
    }

    /// <summary>
    /// Counts only profiles that have a key, a valid route, and a valid or absent result route. The
    /// layout must be absent, or have a field plus a command, Enter or auto search.
    /// </summary>
    internal HashSet<string> ConfiguredKeys() =>
        Read().Where(profile =>
            !string.IsNullOrWhiteSpace(profile.Key) &&
            profile.Route is not null && IsRoute(profile.Route) &&
            (profile.ResultRoute is null || IsRoute(profile.ResultRoute)) &&
            (profile.Layout is null || profile.Layout.Field is not null && ((profile.Layout.Command is not null || profile.Layout.UseEnter) || profile.Layout.AutoSearch)))
            .Select(profile => profile.Key).ToHashSet(StringComparer.Ordinal);
    internal PortalSearchProfile[] Read()
    {
        try { return ReadFile(); } catch (Exception exception) when (
            exception is IOException or UnauthorizedAccessException or JsonException) { return []; }
    }
    private PortalSearchProfile[] ReadFile()
    {
        // A file holding JSON null counts as damaged, so Read hides it but Save throws on it.
        try { return JsonSerializer.Deserialize<PortalSearchProfile[]>(File.ReadAllText(_path)) ?? throw new JsonException("Portal profili dosyası boş."); }
        catch (Exception exception) when (exception is FileNotFoundException or DirectoryNotFoundException) { return []; }
    }

    internal void Save(PortalSearchProfile profile)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
        // The new content is written to a unique temporary file and then moved over the target.
        // The finally removes the temporary file if the move did not happen.
        var temporary = _path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            // Any stored profile with the same key is dropped, and the new one is appended at the
            // end.
            File.WriteAllText(temporary, JsonSerializer.Serialize(ReadFile()
                .Where(item => item.Key != profile.Key).Append(profile)));
            File.Move(temporary, _path, true);
        }
        finally { File.Delete(temporary); }
    }

    internal bool TrySave(PortalSearchProfile profile)
    {
        try
        {
            // An equal profile already on file is not written again. On a damaged file Read sees
            // an empty list but Save throws, so the result is false.
            if (!Read().Contains(profile))
                Save(profile);
            return true;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or JsonException) { return false; }
    }

    internal static string? Route(B2bPortalAddress address, string source, bool allowQuery = false)
    {
        if (!address.IsSameOrigin(source) || !Uri.TryCreate(source, UriKind.Absolute, out var uri)) return null;
        // The query is never part of the route; allowQuery only decides whether a URL that has one
        // is rejected.
        var value = uri.AbsolutePath + uri.Fragment;
        return (allowQuery || uri.Query.Length == 0) && IsRoute(value) ? value : null;
    }

    /// <summary>
    /// Allows at most 192 characters: a path starting with one slash, plus an optional #, #! or #!/
    /// fragment, using letters, digits, slash, underscore, hyphen and dot. No segment may be "." or
    /// "..". Words like sepet or logout between separators are rejected, so "/sepet-ekle" fails
    /// while "/sepetler" passes.
    /// </summary>
    internal static bool IsRoute(string route) =>
        route.Length <= 192 &&
        Regex.IsMatch(route, @"^/(?!/)[a-zA-Z0-9/_\-.]*(?:#!?/?[a-zA-Z0-9/_\-.]+)?$") &&
        !route.Split('/', '#').Any(segment => segment is "." or "..") &&
        !Regex.IsMatch(route, @"(?:^|[/#._-])(?:log[-_]?out|sign[-_]?out|cikis|orders?|siparis|basket|cart|sepet|checkout)(?:$|[/#._-])", RegexOptions.CultureInvariant | RegexOptions.IgnoreCase);
}
