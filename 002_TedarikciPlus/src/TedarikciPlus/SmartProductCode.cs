/*
 * Resolves a raw product code to one verified brand and code, drawing on two sources: an alias
 * index built from verified products, and brand prefix rules that read codes like "AB-123". The
 * constructor filters and normalizes rules and products once. Analyze normalizes the input, looks
 * it up among the aliases and combines that with the readings from ReadPrefixes, reporting
 * ambiguity when the sources disagree. RenderPrefix builds a prefixed code and keeps it only if
 * Analyze reads it back unchanged.
 */
using System.Text.RegularExpressions;
using System.Text;

namespace TedarikciPlus;

internal sealed class SmartProductCode
{
    /// <summary>
    /// Maps each normalized alias, including a product's own code, to every identity that claims
    /// it, so one alias can have several owners.
    /// </summary>
    private readonly Dictionary<string, HashSet<ProductIdentity>> aliases = new(StringComparer.Ordinal);
    private readonly BrandPrefixRule[] rules;

    internal SmartProductCode(IEnumerable<BrandPrefixRule> rules, IEnumerable<VerifiedProduct> products)
    {
        // Keeps only active rules that have a brand, a prefix and a defined separator, and stores
        // normalized copies so ReadPrefixes can compare ordinally; a null BaseCodePrefix becomes
        // "", which every code starts with.
        this.rules = rules.Where(rule => rule is not null && rule.Active && !string.IsNullOrWhiteSpace(rule.Brand) &&
           !string.IsNullOrWhiteSpace(rule.Prefix) && Enum.IsDefined(rule.Separator)).Select(rule => rule with
           {
               Brand = Normalize(rule.Brand),
               Prefix = Normalize(rule.Prefix),
               BaseCodePrefix = Normalize(rule.BaseCodePrefix)
           }).ToArray();
        foreach (var product in products)
            if (product is not null && product.Verified && product.Active && !string.IsNullOrWhiteSpace(product.Source))
            {
                var identity = new ProductIdentity(Normalize(product.Brand), Normalize(product.Code));
                if (identity.Brand.Length == 0 || !IsCode(identity.Code)) continue;
                // The product's own code is indexed alongside its aliases, so a product with no
                // aliases is still found by its code.
                foreach (var alias in (product.Aliases ?? Array.Empty<string>()).Append(identity.Code))
                {
                    var normalized = Normalize(alias);
                    if (!IsCode(normalized)) continue;
                    if (!aliases.TryGetValue(normalized, out var owners)) aliases.Add(normalized, owners = new());
                    owners.Add(identity);
                }
            }
    }

    internal CodeAnalysis Analyze(string original, string? reportedBrand = null)
    {
        var code = Normalize(original);
        if (!IsCode(code)) return new CodeAnalysis(original, code, null, false, null, null);
        var brand = Normalize(reportedBrand);
        var known = aliases.TryGetValue(code, out var owners)
            ? owners.Where(identity => brand.Length == 0 || identity.Brand == brand).ToHashSet() : new();
        var readings = ReadPrefixes(code).ToArray();
        // Ambiguous in three cases: the alias is known but no owner has the reported brand, the
        // prefix readings point at different products, or a reading names a brand other than the
        // reported one.
        if ((owners is not null && known.Count == 0) || readings.Select(item => item.Product).Distinct().Skip(1).Any() ||
            (brand.Length > 0 && readings.Any(item => item.Product.Brand != brand)))
            return new CodeAnalysis(original, code, null, true, null, null);
        // Only readings from verified rules that have a source add a product; readings from
        // unverified rules can still force ambiguity on the next check.
        foreach (var item in readings.Where(item => IsVerified(item.Rule))) known.Add(item.Product);
        // Example: if "X1" is an alias of both ACME and BETA and no brand is given, two identities
        // are known, so the result is ambiguous.
        if (known.Count > 1 || (known.Count == 1 && readings.Any(item => !known.Contains(item.Product))))
            return new CodeAnalysis(original, code, null, true, null, null);
        var product = known.SingleOrDefault();
        var prefix = readings.FirstOrDefault(item => item.Product == product && IsVerified(item.Rule));
        // The fourth value is true when prefixes matched but nothing resolved, for example when
        // only an unverified rule read the code.
        return new(original, code, product, readings.Length > 0 && product is null, prefix.Rule?.Prefix,
            prefix.Rule is not null ? prefix.Separator : null);
    }

    internal string? RenderPrefix(ProductIdentity product, string prefix, PrefixSeparator separator)
    {
        if (separator is not PrefixSeparator.Space and not PrefixSeparator.Hyphen || string.IsNullOrWhiteSpace(prefix))
            return null;
        var rendered = Normalize(prefix) + (separator == PrefixSeparator.Space ? " " : "-") + product.Code;
        var check = Analyze(rendered);
        // Returns the rendering only when Analyze resolves it to the same product, prefix and
        // separator, so an unverified or clashing rule yields null.
        return check.Product == product && check.Prefix == Normalize(prefix) && check.Separator == separator ? rendered : null;
    }

    private IEnumerable<(BrandPrefixRule Rule, ProductIdentity Product, PrefixSeparator Separator)> ReadPrefixes(string code)
    {
        foreach (var rule in rules)
        {
            // At least one character must follow the separator: with prefix "AB", "AB-" is skipped
            // and "AB-1" gives rest "1".
            if (!code.StartsWith(rule.Prefix, StringComparison.Ordinal) || code.Length <= rule.Prefix.Length + 1) continue;
            PrefixSeparator? separator = code[rule.Prefix.Length] switch { ' ' => PrefixSeparator.Space, '-' => PrefixSeparator.Hyphen, _ => null };
            // A rule set to Either accepts both a space and a hyphen.
            if (separator is null || rule.Separator != PrefixSeparator.Either && rule.Separator != separator) continue;
            var rest = code[(rule.Prefix.Length + 1)..];
            if (IsCode(rest) && rest.StartsWith(rule.BaseCodePrefix, StringComparison.Ordinal))
                yield return (rule, new(rule.Brand, rest), separator.Value);
        }
    }

    private static bool IsVerified(BrandPrefixRule rule) => rule.Verified && !string.IsNullOrWhiteSpace(rule.Source);

    internal static string Normalize(string? value)
    {
        if (string.IsNullOrEmpty(value)) return "";
        try
        {
            // Invalid Unicode such as a lone surrogate makes string.Normalize throw
            // ArgumentException; that input becomes "" and then fails IsCode.
            var normalized = Dashes.Replace(value.Normalize(NormalizationForm.FormKC), "-");
            return Spaces.Replace(normalized.Trim(), " ").Replace('İ', 'I').Replace('ı', 'I').ToUpperInvariant();
        }
        catch (ArgumentException) { return ""; }
    }

    /// <summary>
    /// Accepts 1 to 128 characters with at least one digit and no control, format, surrogate,
    /// private-use or unassigned characters, so "ABC" fails.
    /// </summary>
    internal static bool IsCode(string value)
        => value.Length is > 0 and <= 128 && value.Any(char.IsDigit) && SafeCode.IsMatch(value);

    private static readonly Regex Spaces = new(@"\s+");
    /// <summary>
    /// U+2212 is listed separately because the minus sign is a math symbol, not dash punctuation.
    /// </summary>
    private static readonly Regex Dashes = new(@"[\p{Pd}\u2212]");
    private static readonly Regex SafeCode = new(@"\A[^\p{C}]+\z");
}
