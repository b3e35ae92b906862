/*
 * Derives portal addresses and classifies request addresses for one B2B portal, starting from a
 * single entry page. The constructor fixes the origin and a base path cut before the "/web"
 * segment. SearchPage picks a search path for each origin, and StartPage falls back to it when the
 * entry is not a usable inner page. IsLoginPage, CanUseLoginForm and IsProductSearch all return
 * false first for any address that IsSameOrigin rejects.
 */
using System;
using System.Linq;

namespace TedarikciPlus;

sealed class B2bPortalAddress
{
    private Uri entry;

    private const string LoginSuffix = "/web/login";

    internal const string LegacyAdaLoginUrl = "https://bayi.adaoto.com.tr/web/login";

    private readonly string basePath;

    public B2bPortalAddress(Uri entryPage)
    {
        entry = entryPage;
        // The path is trimmed first, so "/shop/web/" and "/shop/web" both give the base "/shop".
        basePath = EntryBasePath(entry.AbsolutePath.TrimEnd('/'));
        // Origin holds the scheme, the host and any non-default port, with no trailing slash, in
        // the same form as the fixed origin strings compared below.
        Origin = entry.GetLeftPart(UriPartial.Authority);
    }

    internal B2bPortalAddress(string entryPage) : this(new Uri(entryPage)) { }

    internal string Origin { get; }

    internal Uri SearchPage
    {
        get
        {
            if (Origin == "https://b2b.parcabul.com.tr")
            {
                return new Uri(entry, "/Search.aspx");
            }
            if (RequestPortal.IsMepaFamily(Origin))
            {
                return new Uri(entry, "/Search/Index");
            }
            if (Origin == "https://b2b.otoismail.com.tr")
            {
                return new Uri(entry, "/Arama");
            }
            if (Origin == "https://b2b.remarotomotiv.com")
            {
                return new Uri(entry, "/productsearch");
            }
            // For the entry "/shop/web/login", basePath is "/shop", which gives
            // "/shop/web/b2b/search". The origin-specific paths above are root-relative and ignore
            // basePath.
            return new Uri(entry, basePath + "/web/b2b/search");
        }
    }

    internal string SearchIntegrationAddress => SearchPage.AbsoluteUri;

    internal Uri StartPage
    {
        get
        {
            // The entry is kept only if it is not a login page, not the "/web" root under the
            // base, and not the site root.
            if (!IsLoginPage(entry.AbsoluteUri) && !(entry.AbsolutePath.TrimEnd('/') == basePath + "/web") && !(entry.AbsolutePath == "/"))
            {
                return entry;
            }
            return SearchPage;
        }
    }

    internal bool IsSameOrigin(string address)
    {
        // Only scheme, host and port are compared, without regard to case. An address that
        // TryPortalUri rejects counts as foreign.
        return SupplierAccount.TryPortalUri(address, out Uri other) && Uri.Compare(entry, other, UriComponents.SchemeAndServer, UriFormat.UriEscaped, StringComparison.OrdinalIgnoreCase) == 0;
    }

    internal bool IsLoginPage(string address)
    {
        if (IsSameOrigin(address))
        {
            // The basePath + "/web/login" check applies to every origin, and each other path
            // counts only on its own origin. Every check except the Login.aspx one trims trailing
            // slashes first.
            return Origin == "https://b2b.parcabul.com.tr" && new Uri(address).AbsolutePath.Equals("/Login.aspx", StringComparison.OrdinalIgnoreCase) || new Uri(address).AbsolutePath.TrimEnd('/').Equals(basePath + LoginSuffix, StringComparison.OrdinalIgnoreCase) || (RequestPortal.IsMepaFamily(Origin) && ((new Uri(address).AbsolutePath.TrimEnd('/').ToLowerInvariant() switch
            {
                "/account/index" => true,
                "/account/login" => true,
                "/login" => true,
                _ => false
            }))) || Origin == "https://b2b.otoismail.com.tr" && new Uri(address).AbsolutePath.TrimEnd('/').Equals("/Login", StringComparison.OrdinalIgnoreCase) || Origin == "https://b2b.remarotomotiv.com" && new Uri(address).AbsolutePath.TrimEnd('/').Equals("/login", StringComparison.OrdinalIgnoreCase);
        }
        return false;
    }

    internal bool CanUseLoginForm(string address)
    {
        if (IsSameOrigin(address))
        {
            if (!IsLoginPage(address))
            {
                // A same-origin page that is not a login page still qualifies if its path equals
                // the entry's own path.
                return new Uri(address).AbsolutePath.TrimEnd('/').Equals(entry.AbsolutePath.TrimEnd('/'), StringComparison.OrdinalIgnoreCase);
            }
            return true;
        }
        return false;
    }

    internal bool IsProductSearch(string method, string address)
    {
        if (IsSameOrigin(address))
        {
            if (Origin == "https://b2b.parcabul.com.tr")
            {
                if (method == "POST")
                {
                    // The path must match exactly, including case. The query string plays no part
                    // because AbsolutePath excludes it.
                    return new Uri(address).AbsolutePath == "/Search.aspx/SearchProduct";
                }
                return false;
            }
            if (RequestPortal.IsMepaFamily(Origin))
            {
                if (method == "GET")
                {
                    return new Uri(address).AbsolutePath == "/Search/StockCardsData";
                }
                return false;
            }
            if (method == "POST")
            {
                // Only the last segment is checked, so "/api/ProductSearch/" matches. The trim is
                // needed because Segments keeps the trailing slash.
                return new Uri(address).Segments.LastOrDefault()?.TrimEnd('/') switch
                {
                    string segment when segment.Equals("ProductSearch", StringComparison.OrdinalIgnoreCase) => true,
                    string segment when segment.Equals("ProductSearchSpecial", StringComparison.OrdinalIgnoreCase) => true,
                    _ => false,
                };
            }
            return false;
        }
        return false;
    }

    private static string EntryBasePath(string path)
    {
        // The last "/web/" wins, so "/a/web/b/web/login" gives "/a/web/b".
        int index = path.LastIndexOf("/web/", StringComparison.OrdinalIgnoreCase);
        if (index >= 0)
        {
            return path.Substring(0, index);
        }
        // A path with no "/web" segment gives an empty base, so the default search path starts at
        // the root.
        if (!path.EndsWith("/web", StringComparison.OrdinalIgnoreCase))
        {
            return "";
        }
        // This drops the four characters of "/web", so "/shop/web" gives "/shop".
        return path.Substring(0, path.Length - 4);
    }

    internal static Uri LegacyAdaOrigin { get; } = new Uri(LegacyAdaLoginUrl);
}
