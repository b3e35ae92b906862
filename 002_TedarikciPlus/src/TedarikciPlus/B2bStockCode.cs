/*
 * Recovers a readable stock code from a supplier value in one of two encodings. A marked value has
 * a marker inserted into Base64 of UTF-8, percent-escaped text. A legacy value is XOR-masked
 * two-character groups decoded twice into bytes, in a decimal or hex flavour chosen by
 * StockCodeFormat. Both paths return null unless the text passes Readable.
 */
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace TedarikciPlus;

internal static class B2bStockCode
{
    /// <summary>
    /// Strict UTF-8 without BOM: invalid bytes throw DecoderFallbackException, which both readers
    /// turn into a null code.
    /// </summary>
    private static readonly Encoding Utf8 = new UTF8Encoding(false, true);
    private static readonly string Base64Marker = Convert.ToBase64String(
        Encoding.ASCII.GetBytes("7480a729-6468-4957-97c9-3b96adc0aeff"));
    /// <summary>
    /// DecodeLegacy rewrites these escapes, e.g. %3A to %253A, so unescaping leaves the literal %3A
    /// rather than a colon.
    /// </summary>
    private static readonly Regex UriDelimiters = new("%(?:3[ABDF]|2[46BCF]|40|23)",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
    private const int PortalMask = 0x72;

    internal static bool HasMarker(string value) =>
        value.Contains(Base64Marker, StringComparison.Ordinal);

    internal static string? ReadMarked(string value)
    {
        try
        {
            int position = value.IndexOf(Base64Marker, StringComparison.Ordinal);
            if (position < 0) return null;
            string component = value.Remove(position, Base64Marker.Length);
            string decoded = Utf8.GetString(Convert.FromBase64String(component));
            return Readable(Uri.UnescapeDataString(decoded));
        }
        catch (Exception error) when (error is FormatException or DecoderFallbackException)
        {
            return null;
        }
    }

    internal static (bool IsLegacy, string? Code) ReadLegacy(
        string value, string brand, StockCodeFormat format)
    {
        bool decimalFirst = format is StockCodeFormat.Auto or StockCodeFormat.LegacyDecimal;
        int minimumLength = decimalFirst ? 12 : 4;
        // Each output byte uses four input characters, so the length must be a multiple of four;
        // decimal-first modes also need at least three bytes.
        if (value.Length < minimumLength || value.Length % 4 != 0) return default;
        var decimalSource = format != StockCodeFormat.LegacyHex
            ? DecodeLegacy(value, NumberStyles.None) : default;
        var hexSource = format != StockCodeFormat.LegacyDecimal
            ? DecodeLegacy(value, NumberStyles.HexNumber) : default;
        string? decimalCode = decimalSource.Code;
        string? hexCode = hexSource.Code;
        if (decimalFirst)
        {
            // In decimal-first modes a hex reading survives if it starts with the brand, or holds
            // a digit plus a letter, '-', '.' or '/'; a decimal reading must start with the brand.
            if (!MatchesBrand(hexCode, brand)
                && (hexCode is null || !hexCode.Any(char.IsAsciiDigit)
                    || !hexCode.Any(character => char.IsLetter(character)
                        || character is '-' or '.' or '/')))
                hexCode = null;
            if (!MatchesBrand(decimalCode, brand)) decimalCode = null;
        }
        // Two readings that disagree cancel out to null.
        string? selected = hexCode is not null && decimalCode is not null
            && hexCode != decimalCode ? null : hexCode ?? decimalCode;
        return (decimalSource.IsLegacy || hexSource.IsLegacy, selected);
    }

    /// <summary>
    /// An empty brand never matches; the code must begin with the brand and a space, ignoring case.
    /// </summary>
    private static bool MatchesBrand(string? code, string brand) =>
        brand.Length > 0 && code?.StartsWith(brand + " ", StringComparison.OrdinalIgnoreCase) == true;

    private static (bool IsLegacy, string? Code) DecodeLegacy(
        string value, NumberStyles numberStyle)
    {
        var bytes = new char[value.Length / 2];
        for (int position = 0; position < bytes.Length; position++)
        {
            var pair = value.AsSpan(position * 2, 2);
            if (!char.IsAsciiHexDigit(pair[0]) || !char.IsAsciiHexDigit(pair[1])
                || !byte.TryParse(pair, numberStyle, CultureInfo.InvariantCulture, out byte masked))
                return default;
            // Hex example: pair "42" gives 0x42 ^ 0x72 = 0x30, the character '0'; in decimal mode
            // "66" gives the same.
            char decoded = (char)(masked ^ PortalMask);
            if (numberStyle == NumberStyles.HexNumber ? !Uri.IsHexDigit(decoded) : !char.IsAsciiDigit(decoded))
                return default;
            bytes[position] = decoded;
        }

        byte[] utf8 = new byte[bytes.Length / 2];
        for (int position = 0; position < utf8.Length; position++)
            utf8[position] = byte.Parse(bytes.AsSpan(position * 2, 2),
                numberStyle, CultureInfo.InvariantCulture);
        try
        {
            string decoded = UriDelimiters.Replace(
                Utf8.GetString(utf8), match => "%25" + match.Value[1..]);
            return (true, Readable(Uri.UnescapeDataString(decoded)));
        }
        catch (DecoderFallbackException)
        {
            return (true, null);
        }
    }

    private static string? Readable(string value) =>
        value.Any(char.IsLetterOrDigit) && !value.Any(char.IsControl) ? value : null;
}
