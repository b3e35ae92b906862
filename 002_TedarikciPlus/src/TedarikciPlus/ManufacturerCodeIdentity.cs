/*
 * Normalises manufacturer codes so SACHS codes written as "123 456" and "123456" compare equal.
 * TrustedCompact recognises a normalised code of SACHS directly followed by six digits. Equivalent
 * compares two codes through Canonical.
 */
using System.Text.RegularExpressions;

namespace TedarikciPlus;

internal static class ManufacturerCodeIdentity
{
    /// <summary>
    /// Both patterns are anchored to the whole string with \A and \z.
    /// </summary>
    private static readonly Regex SachsCompact = new(@"\ASACHS([0-9]{6})\z", RegexOptions.NonBacktracking);
    private static readonly Regex SachsGrouped = new(@"\A([0-9]{3}) ([0-9]{3})\z", RegexOptions.NonBacktracking);

    internal static ProductIdentity? TrustedCompact(string? raw)
    {
        string normalized = SmartProductCode.Normalize(raw);
        if (SachsCompact.Match(normalized) is not { Success: true } compact) return null;
        return new("SACHS", compact.Groups[1].Value);
    }

    internal static string Canonical(string brand, string? code)
    {
        string value = SmartProductCode.Normalize(code);
        string normalizedBrand = SmartProductCode.Normalize(brand);
        // This matches when the brand is exactly SACHS or contains it as a space-separated word,
        // such as "ZF SACHS".
        if (normalizedBrand == "SACHS" || $" {normalizedBrand} ".Contains(" SACHS ", StringComparison.Ordinal))
        {
            Match grouped = SachsGrouped.Match(value);
            if (grouped.Success) return grouped.Groups[1].Value + grouped.Groups[2].Value;
        }
        return value;
    }

    internal static bool Equivalent(string brand, string? left, string? right)
    {
        string canonicalLeft = Canonical(brand, left);
        // An empty canonical code never counts as equivalent, even to another empty code.
        return canonicalLeft.Length > 0 && canonicalLeft == Canonical(brand, right);
    }
}
