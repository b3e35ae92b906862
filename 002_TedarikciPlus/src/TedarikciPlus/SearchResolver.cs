/*
 * Resolves typed stock codes to product identities, and picks the supplier code to search with for
 * each integration. It draws on learned mappings, verified brand patterns, supplier code claims,
 * known brands and approved alias groups. The constructor canonicalizes and indexes all inputs
 * once into read-only lookups. Analyze maps a normalized input to at most one product, marking it
 * ambiguous when candidates disagree; Select and IsBlocked go from a product back to a supplier
 * code. Contradicts is the rule shared by both directions.
 */
namespace TedarikciPlus;

internal sealed record ApprovedStockAlias(string Group, string Integration, string StockCode);

internal sealed class SearchResolver
{
    /// <summary>
    /// Holds no mappings, patterns, claims, brands or aliases; because shared is null, it uses
    /// SharedStockRules.Empty.
    /// </summary>
    internal static readonly SearchResolver Empty = new([], [], [], [], null);
    /// <summary>
    /// Keyed by canonical product per integration; the value is the first row, or a copy marked
    /// "conflicted" when its rows disagree.
    /// </summary>
    private readonly Dictionary<(string Integration, ProductIdentity Product), LearnedProduct> products;
    private readonly Dictionary<(string Integration, string Brand), LearnedPattern> patterns;
    private readonly ILookup<(string Integration, string SupplierCode), SupplierCodeClaim> claims;
    private readonly ILookup<string, SupplierCodeClaim> allClaims;
    /// <summary>
    /// Maps a learned supplier code to its product, only for verified rows whose code differs from
    /// the product's own code.
    /// </summary>
    private readonly ILookup<string, ProductIdentity> exactAliases;
    private readonly ILookup<string, ProductIdentity> manufacturerCodes;
    /// <summary>
    /// Built from every pattern, not only verified ones, so Analyze filters on Status when reading
    /// it.
    /// </summary>
    private readonly ILookup<string, LearnedPattern> prefixes;
    private readonly HashSet<string> brands;
    private readonly HashSet<ProductIdentity> verifiedProducts;
    internal SearchResolver(IEnumerable<LearnedProduct> mappings, IEnumerable<LearnedPattern> patterns, IEnumerable<SupplierCodeClaim> claims, IEnumerable<string> brands, IEnumerable<ApprovedStockAlias>? aliases = null, SharedStockRules? shared = null)
    {
        Shared = shared ?? SharedStockRules.Empty;
        // Products are canonicalized before grouping, so rows that differ only in code spelling
        // share one key.
        products = mappings.Select(item => item with { Product = Canonical(item.Product) })
            .GroupBy(item => (item.Integration, item.Product))
            .ToDictionary(group => group.Key, group =>
            {
                var rows = group.ToArray();
                var first = rows[0];
                // Two verified rows with codes "A1" and "A2" give two distinct codes, so the first
                // row is kept but marked "conflicted".
                return rows.All(row => row.Status == "verified")
                    && rows.Select(row => row.Code).Distinct(StringComparer.Ordinal).Count() == 1
                    ? first
                    : first with { Status = "conflicted" };
            });
        this.patterns = patterns.Where(item => item.Status == "verified")
            .ToDictionary(item => (item.Integration, item.Brand));
        var claimRows = claims.Select(item => item with
        {
            ManufacturerCode = item.ManufacturerCode is null
                ? null
                : ManufacturerCodeIdentity.Canonical(item.Brand, item.ManufacturerCode)
        }).ToArray();
        this.claims = claimRows.ToLookup(item => (item.Integration, item.SupplierCode));
        allClaims = claimRows.ToLookup(item => item.SupplierCode, StringComparer.Ordinal);
        var verifiedRows = products.Values.Where(item => item.Status == "verified").ToArray();
        verifiedProducts = verifiedRows.Select(item => item.Product).ToHashSet();
        manufacturerCodes = verifiedProducts.ToLookup(item => item.Code, StringComparer.Ordinal);
        // A row whose learned code equals the product code adds nothing here, because
        // manufacturerCodes already covers that code.
        exactAliases = verifiedRows.Where(item => item.Code != item.Product.Code)
            .ToLookup(item => item.Code, item => item.Product, StringComparer.Ordinal);
        prefixes = patterns.Where(item => item.Prefix.Length > 0)
            .ToLookup(item => item.Prefix, StringComparer.Ordinal);
        this.brands = brands.ToHashSet(StringComparer.Ordinal);
        // A group is approved only with at least two members, every stock code normalizing to a
        // valid code, and no integration repeated.
        var approvedGroups = (aliases ?? []).GroupBy(item => item.Group)
            .Where(group => group.Count() >= 2
                && group.All(item => SmartProductCode.IsCode(SmartProductCode.Normalize(item.StockCode)))
                && group.Select(item => item.Integration).Distinct().Count() == group.Count())
            .ToArray();
        // Lists every approved group in which each normalized code appears.
        var inputGroups = approvedGroups.SelectMany(group => group.Select(item => SmartProductCode.Normalize(item.StockCode))
            .Distinct(StringComparer.Ordinal).Select(code => (Code: code, group.Key)))
            .ToLookup(item => item.Code, item => item.Key, StringComparer.Ordinal);
        foreach (var group in approvedGroups)
        {
            var codes = group.Select(item => SmartProductCode.Normalize(item.StockCode)).Distinct(StringComparer.Ordinal).ToArray();
            // A group is dropped entirely if any of its codes also occurs in another approved
            // group, so an input never maps into two groups.
            if (codes.Any(input => inputGroups[input].Skip(1).Any())) continue;
            // Each code in the group maps, for each member's integration, to that member's raw
            // stock code. Integrations are unique within a group and codes unique across kept
            // groups, so Add never sees a duplicate key.
            foreach (var input in codes)
                foreach (var item in group)
                    supplierAliases.Add((item.Integration, input), item.StockCode);
        }
    }
    /// <summary>
    /// The field initializer runs before the constructor body, so the dictionary already exists
    /// when the constructor fills it.
    /// </summary>
    private readonly Dictionary<(string Integration, string Input), string> supplierAliases = [];
    internal SharedStockRules Shared { get; }
    internal string? SelectSupplierAlias(string integration, string input) =>
        supplierAliases.GetValueOrDefault((integration, SmartProductCode.Normalize(input)));
    internal CodeAnalysis Analyze(CodeAnalysis original)
    {
        // The mandatory runtime guard owns normalized, brand and length. Never reject here.
        if (original.Product is { } seedProduct) original = original with { Product = Canonical(seedProduct) };
        // Empty input or input longer than 128 characters is passed through with only the seed
        // canonicalized.
        if (original.Normalized.Length is < 1 or > 128) return original;
        var input = original.Normalized;
        var shared = Shared.Identify(input).Distinct().ToArray();
        // Shared rules take precedence: one identity is adopted, and several make the result
        // ambiguous with no product.
        if (shared.Length != 0) return original with { Product = shared.Length == 1 ? shared[0] : null, Ambiguous = shared.Length != 1 };
        if (original.Ambiguous) return original;
        // Every source below adds into one set, so duplicate identities count once and only
        // distinct candidates can make the result ambiguous.
        var exact = exactAliases[input].ToHashSet();
        // A compact brand-and-code form counts when its brand is known or it is already a verified
        // product.
        if (ManufacturerCodeIdentity.TrustedCompact(input) is { } compact
            && (brands.Contains(compact.Brand) || verifiedProducts.Contains(compact)))
            exact.Add(compact);
        if (Shared.CanApproveProducts)
        {
            // A priced SharedStocks owner brand is itself the verified alias.
            exact.UnionWith(manufacturerCodes[input]);
            exact.UnionWith(verifiedProducts.Where(item => ManufacturerCodeIdentity.Equivalent(item.Brand, input, item.Code)));
        }
        exact.UnionWith(Shared.Identify(input));
        if (original.Product is { } seed) exact.Add(seed);
        // Tries each separator position that leaves at least one character on both sides as a
        // brand/code split.
        for (var i = 1; i < input.Length - 1; i++)
        {
            if (input[i] is not (' ' or '.' or '-' or '/' or '_' or '+')) continue;
            var brand = input[..i].TrimEnd();
            // For "ABC-123" the split at '-' gives brand "ABC" and the code "123" canonicalized
            // for that brand.
            var code = ManufacturerCodeIdentity.Canonical(brand, input[(i + 1)..].TrimStart());
            if (brands.Contains(brand) && (SmartProductCode.IsCode(code) || verifiedProducts.Contains(new(brand, code))))
                exact.Add(new(brand, code));
            // Verified patterns whose prefix equals the text before the separator add a product
            // only when it is already verified.
            foreach (var item in prefixes[brand].Where(item => item.Status == "verified"))
            {
                var alias = ManufacturerCodeIdentity.Canonical(item.Brand, code);
                if (verifiedProducts.Contains(new(item.Brand, alias))) exact.Add(new(item.Brand, alias));
            }
        }
        if (exact.Count == 0) return original;
        // Two or more candidates give an ambiguous result without a product.
        if (exact.Count != 1) return original with { Product = null, Ambiguous = true };
        var product = exact.Single();
        // A single candidate is still rejected when a claim on this code contradicts it or a
        // verified product with this code has a different identity.
        if (allClaims[input].Any(claim => Contradicts(claim, product))
            || manufacturerCodes[input].Any(identity => identity != product))
            return original with { Product = null, Ambiguous = true };
        return original with { Product = product };
    }
    internal string? Select(string integration, ProductIdentity product)
    {
        product = Canonical(product);
        if (products.TryGetValue((integration, product), out var learned))
        {
            // A conflicted mapping or a contradicting claim yields null instead of a search code.
            if (learned.Status != "verified"
                || IsBlocked(integration, learned.Code, product))
                return null;
            // Portal codes such as IC710 are just as much a human input alias
            // as IC0710. Keep source-code identity canonical, but search using
            // the exact code that the supplier portal itself understands.
            return learned.RawCode ?? learned.Code;
        }
        if (!patterns.TryGetValue((integration, product.Brand), out var pattern)) return null;
        // With no learned mapping, the search code is the pattern's raw stem, or prefix plus
        // separator, followed by the product code.
        var candidate = (pattern.RawStem ?? pattern.Prefix + pattern.Separator) + product.Code;
        var identity = ProductObservation.Code(candidate);
        // The candidate is kept only when its observed identity equals prefix plus separator plus
        // product code.
        if (identity.Length <= 0 || identity != pattern.Prefix + pattern.Separator + product.Code
            || IsBlocked(integration, identity, product))
            return null;
        return candidate;
    }
    internal bool IsBlocked(string integration, string supplierCode, ProductIdentity expected)
    {
        expected = Canonical(expected);
        // A quarantined mapping must fail closed even if a future re-key makes a
        // previously blocked supplier code look like an exact learned alias.
        return products.TryGetValue((integration, expected), out var learned) && learned.Status != "verified"
            || claims[(integration, supplierCode)].Any(claim => Contradicts(claim, expected));
    }
    private bool Contradicts(SupplierCodeClaim claim, ProductIdentity product)
    {
        // An empty claim brand is neutral; any other brand must match exactly.
        if (claim.Brand.Length > 0 && claim.Brand != product.Brand) return true;
        if (claim.ManufacturerCode is { } manufacturerCode
            && !ManufacturerCodeIdentity.Equivalent(product.Brand, manufacturerCode, product.Code))
            return true;
        // Missing manufacturer proof is not negative proof.
        return claim.ManufacturerCode is not null
            && products.TryGetValue((claim.Integration, product), out var learned)
            && learned.Status != "verified";
    }
    /// <summary>
    /// Requires a verified mapping and an exact ordinal match with its learned code; the raw portal
    /// code does not count.
    /// </summary>
    internal bool Matches(string integration, string supplierCode, ProductIdentity expected) =>
        products.TryGetValue((integration, Canonical(expected)), out var learned) && learned.Status == "verified" && supplierCode == learned.Code;
    private static ProductIdentity Canonical(ProductIdentity product) =>
        product with { Code = ManufacturerCodeIdentity.Canonical(product.Brand, product.Code) };
    internal static string? IntegrationKey(string portal)
    {
        // A portal that is not a valid URI gives null.
        if (!SupplierAccount.TryPortalUri(portal, out var uri)) return null;
        var path = uri.AbsolutePath.TrimEnd('/');
        // A root path or a path ending in or containing "/web" is keyed by SmartSearchEngine
        // instead.
        if (path.Length == 0 || path.EndsWith("/web", StringComparison.OrdinalIgnoreCase)
            || path.Contains("/web/", StringComparison.OrdinalIgnoreCase))
            return SmartSearchEngine.IntegrationKey(portal);
        // Any other portal is keyed by the SHA-256 of its scheme, authority and trimmed path, as
        // 64 uppercase hex characters.
        return Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(
            System.Text.Encoding.UTF8.GetBytes(uri.GetLeftPart(UriPartial.Authority) + path)));
    }
}
