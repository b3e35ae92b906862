/*
 * Matches a typed reference against supplier offers, either through each offer's OEM reference
 * list or through its part code. Find tries OEM keys first and falls back to part codes.
 * FindForPreview wraps Find to decide what a preview keeps when nothing, or the wrong kind of
 * result, matches. All comparisons use normalized keys from Key. Part codes are compared after
 * PartCodeWithoutBrand strips a leading brand name or abbreviation, using the offer's own brand.
 */
using System.Text.RegularExpressions;

namespace TedarikciPlus;

/// <summary>How a typed reference is matched: decided from the rows, or forced to OEM, part code or product.</summary>
internal enum OfferSearchMode
{
    /// <summary>
    /// Find only tests for PartCode and Oem, so Automatic and Product both try OEM first and fall
    /// back to part-code matching.
    /// </summary>
    Automatic,
    Oem,
    PartCode,
    Product
}

internal static class OfferMatching
{
    /// <summary>
    /// Splits an OEM list into groups at commas, semicolons, pipes, line breaks, or any slash
    /// together with the spaces around it.
    /// </summary>
    private static readonly Regex OemListSeparator = new(@"[,;|\r\n]+|\s*/\s*");
    /// <summary>
    /// Runs of whitespace, underscore, dot, colon or hyphen after which a brand prefix may end.
    /// </summary>
    private static readonly Regex BrandBoundary = new(@"[\s_.:\-]+");

    internal static (PartOffer[] Offers, OfferSearchMode Mode) Find(IReadOnlyList<PartOffer> offers, string reference, OfferSearchMode mode, Func<PartOffer, bool>? verifiedPart = null)
    {
        // Outside part-code mode, OEM references are tried first; a forced OEM search or any OEM hit wins.
        if (mode != OfferSearchMode.PartCode)
        {
            var key = Key(reference);
            PartOffer[] oemMatches = [.. offers.Where(offer => MatchesOem(offer.OemReference, key))];
            if (mode == OfferSearchMode.Oem || oemMatches.Length != 0) return (oemMatches, OfferSearchMode.Oem);
        }

        // Part-code keys keep '/', so '12/34' and '1234' differ here, while OEM keys drop it. An
        // offer matches if the caller's check accepts it, if the full keys are equal, or if the
        // keys are equal after stripping that offer's brand from both.
        var full = Key(reference, keepSlash: true);
        return ([.. offers.Where(offer => (verifiedPart?.Invoke(offer) ?? false) ||
            (full.Length > 0 && full == Key(offer.Reference, keepSlash: true)) ||
            (PartKey(reference, offer.Brand) is var exactPart && exactPart.Length > 0 && exactPart == PartKey(offer.Reference, offer.Brand)))], OfferSearchMode.PartCode);
    }

    internal static (PartOffer[] Offers, OfferSearchMode Mode) FindForPreview(IReadOnlyList<PartOffer> offers, string reference, OfferSearchMode mode, OfferSearchMode current, Func<PartOffer, bool>? verifiedPart = null)
    {
        var matches = Find(offers, reference, mode, verifiedPart);
        if (matches.Offers.Length == 0)
        {
            // Only a part-code search without digits keeps every row; every other no-match state
            // clears the old match instead of leaving a previous price on another tyre.
            return current != OfferSearchMode.PartCode || mode != OfferSearchMode.PartCode || reference.Any(char.IsDigit)
                ? ([], current)
                : ([.. offers], current);
        }

        // A preview already in OEM mode rejects a part-code result, so an OEM view is never
        // replaced by part-code hits.
        return current == OfferSearchMode.Oem && matches.Mode != OfferSearchMode.Oem
            ? (([], current))
            : matches;
    }

    /// <summary>
    /// An empty key never matches, so a reference with no letters or digits finds no OEM rows.
    /// </summary>
    private static bool MatchesOem(string references, string key) =>
        key.Length > 0 && OemKeys(references).Contains(key, StringComparer.Ordinal);

    /// <summary>
    /// Yields every key under which an OEM list can be found, possibly with duplicates. Each group
    /// yields its hyphen-split parts when all are long, and then its whitespace tokens, re-joined
    /// where they look split.
    /// </summary>
    internal static IEnumerable<string> OemKeys(string references)
    {
        if (string.IsNullOrWhiteSpace(references)) yield break;
        foreach (var group in OemListSeparator.Split(references))
        {
            var parts = group.Split('-').Select(part => Key(part.Trim())).ToArray();
            // For example, 'A1234567-B7654321' yields both halves here, and the whole group is
            // also yielded below as one token.
            if (parts.Length > 1 && parts.All(part => part.Length >= 8)) foreach (var part in parts) yield return part;

            var tokens = group.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries)
                .Select(token => Key(token)).Where(token => token.Length > 0).ToArray();
            for (var index = 0; index < tokens.Length;)
            {
                var token = tokens[index++];
                // A long token absorbs a following single letter, so '123456 A' yields '123456A'.
                if (token.Length > 5)
                {
                    if (index < tokens.Length && tokens[index].Length == 1 && char.IsLetter(tokens[index][0]))
                        token += tokens[index++];
                    yield return token;
                    continue;
                }

                // Tokens of 5 characters or fewer form a run. '11 42 7' yields '11427', while
                // '12345 67890', which has no token under 5, yields each token alone.
                var start = index - 1;
                while (index < tokens.Length && tokens[index].Length <= 5) index++;
                var block = tokens[start..index];
                if (block.Length > 1 && block.Any(part => part.Length < 5)) yield return string.Concat(block);
                else foreach (var part in block) yield return part;
            }
        }
    }

    internal static bool MatchesOemReference(string references, string reference) => MatchesOem(references, Key(reference));

    private static string PartKey(string value, string brand) => Key(PartCodeWithoutBrand(value, brand), keepSlash: true);

    internal static bool MatchesPartReference(string value, string brand, string reference)
    {
        var referenceKey = PartKey(reference, brand);
        return referenceKey.Length > 0 && referenceKey == PartKey(value, brand);
    }

    /// <summary>Suppliers show part codes as manufacturer prefix plus code. Remove the
    /// preceding vehicle brand label or its abbreviation, as often as it repeats.</summary>
    internal static string PartCodeWithoutBrand(string value, string brand)
    {
        // Stripping repeats until no prefix matches. Each pass returns a shorter suffix, so the
        // loop ends. An empty brand key leaves value unchanged.
        var brandKey = Key(brand);
        while (brandKey.Length > 0 && WithoutBrandPrefix(value, brandKey) is { } stripped)
        {
            value = stripped;
        }
        return value;
    }

    private static string? WithoutBrandPrefix(string value, string brandKey)
    {
        // Separators are tried from last to first, so the longest prefix naming the brand is
        // removed, and the remaining code must contain a digit. With brand 'Mercedes Benz', 'MB
        // A0004' returns 'A0004'.
        foreach (var separator in BrandBoundary.Matches(value).Reverse())
        {
            var prefix = Key(value[..separator.Index]);
            var code = value[(separator.Index + separator.Length)..];
            var codeKey = Key(code, keepSlash: true);
            if (codeKey.Any(char.IsDigit) && (prefix == brandKey || IsBrandAbbreviation(prefix, brandKey, codeKey))) return code;
        }
        return null;
    }

    private static bool IsBrandAbbreviation(string prefix, string brand, string code)
    {
        // It must be a short ordered word-start subsequence of the saved brand; arbitrary codes
        // and overlong mixed prefixes stay intact even if they continue with alphanumeric text.
        if (prefix.Length is < 2 or > 6 || prefix[0] != brand[0] || !prefix.All(char.IsLetter) || prefix.Length == 2 && !char.IsLetter(code[0])) return false;
        // Greedy subsequence check: each prefix letter must appear in brand after the previous
        // match, so 'MB' matches 'MERCEDESBENZ' at M and then B. code[0] exists because callers
        // only pass codes containing a digit.
        var matched = 0;
        foreach (var character in brand)
        {
            if (character != prefix[matched]) continue;
            if (++matched == prefix.Length) return true;
        }
        return false;
    }

    /// <summary>
    /// Applies NFKC, keeps only letters and digits (plus '/' when keepSlash is set), and
    /// upper-cases, so ' ab-12/3' becomes 'AB123', or 'AB12/3' with keepSlash.
    /// </summary>
    private static string Key(string value, bool keepSlash = false) => new string([.. value.Normalize(System.Text.NormalizationForm.FormKC).Where(character => char.IsLetterOrDigit(character) || (keepSlash && character == '/'))]).ToUpperInvariant();
}
