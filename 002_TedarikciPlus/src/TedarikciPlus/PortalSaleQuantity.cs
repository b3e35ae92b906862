/*
 * Holds a portal product's sale quantity rules: a minimum, a step, a suggested amount and the base
 * the step counts from. It reads them from loose text or from a JSON product object, and turns
 * them into Turkish rule text, an acceptance check and a default quantity. FromText and FromJson
 * both parse through Parse and then go through Create, which never sets Suggested or StepBase.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace TedarikciPlus;

internal sealed record PortalSaleQuantity(
    int? Minimum = null,
    int? Step = null,
    int? Suggested = null,
    int StepBase = 0)
{
    /// <summary>
    /// Keys looked up in FromJson; values found under any of them are pooled into one minimum.
    /// </summary>
    private static readonly string[] MinimumNames =
    [
        "MINQUANTITY", "MINQTY", "MINIMUMQUANTITY", "MINIMUMORDERQUANTITY", "MINORDERQTY",
        "MINORDERQUANTITY", "MINSALESQUANTITY", "MINSALEQUANTITY", "MINSALESAMOUNT", "MINORDERAMOUNT",
        "MINIMUMSALESAMOUNT", "MINIMUMSALEQUANTITY", "MINIMUMSALESQUANTITY", "MINIMUMSATISMIKTARI",
        "MINSATISMIKTARI", "MINSATISADEDI", "ASGARISATISMIKTARI", "MINIMUMADET", "MINADET",
        "MINIMUMSIPARISMIKTARI", "ASGARISIPARISADEDI"
    ];

    /// <summary>
    /// Pooled the same way into one step.
    /// </summary>
    private static readonly string[] StepNames =
    [
        "ORDERMULTIPLE", "SALESMULTIPLE", "QUANTITYMULTIPLE", "ORDERQUANTITYMULTIPLE",
        "SATISKATI", "SIPARISKATI", "ADETKATI"
    ];

    // What the portal's cart row says about the pack ("matched", "ambiguous", "missing-row", ...), and the
    // confirmed quantity and unit one portal quantity stands for.
    public string? Status { get; init; }
    public string? Maker { get; init; }
    public string? Pack { get; init; }
    public int? Quantity { get; init; }
    public string? Unit { get; init; }

    /// <summary>
    /// A step of one adds no rule, so only steps above one count.
    /// </summary>
    internal bool HasInformation => Minimum is > 0 || Step is > 1 || Suggested is > 0;

    internal static PortalSaleQuantity Unknown(string message) => new() { Status = "unknown", Message = message };

    private readonly string? message;

    /// <summary>
    /// A message set through init wins; otherwise the text is rebuilt from the rules on each read.
    /// </summary>
    internal string Message { get => message ?? Rules; init => message = value; }

    /// <summary>
    /// Joins up to three sentences and drops the null ones. The suggested amount is only mentioned
    /// when there is no minimum and no real step. When StepBase is not a multiple of Step, for
    /// example base 1 and step 4, the text names the starting point instead of plain multiples.
    /// </summary>
    private string Rules => string.Join(
        " ",
        new[]
        {
            Minimum is int minimum ? $"Minimum satış miktarı {minimum} adet." : null,
            Step is > 1
                ? StepBase % Step.Value == 0
                    ? $"Bu ürün {Step.Value} adedin katları halinde satılır."
                    : $"Adetler {StepBase} başlangıcından {Step.Value} artışlarla kabul edilir."
                : null,
            Minimum is null && Step is not > 1 && Suggested is int suggested
                ? $"Portalda önerilen adet {suggested}."
                : null
        }.OfType<string>());

    /// <summary>
    /// Quantity minus StepBase is worked out in long, so a large quantity and a negative base
    /// cannot overflow. With minimum 5, step 3 and base 0, 6 is accepted and 5 is not.
    /// </summary>
    internal bool Accepts(int quantity) =>
        quantity > 0 &&
        quantity >= (Minimum ?? 1) &&
        (Step is not > 1 || ((long)quantity - StepBase) % Step.Value == 0);

    internal int Default
    {
        get
        {
            // A suggestion is only used if it passes Accepts itself.
            if (Suggested is int suggested && Accepts(suggested)) return suggested;
            var minimum = Minimum ?? 1;
            if (Step is not > 1) return minimum;
            var step = Step.Value;
            // This is the distance from the minimum up to the next value on the step grid; adding
            // step before the second modulo keeps it non-negative. With minimum 5, step 3 and base
            // 0, -5 % 3 is -2, plus 3 is 1, so the default is 6.
            var offset = ((((long)StepBase - minimum) % step) + step) % step;
            // If that value would not fit in an int, the bare minimum is returned.
            return minimum + offset > int.MaxValue
                ? minimum
                : (int)(minimum + offset);
        }
    }

    internal static PortalSaleQuantity? FromText(string? minimum, string? step) =>
        Create(Parse(minimum), Parse(step));

    internal static PortalSaleQuantity? FromJson(JsonElement product)
    {
        if (product.ValueKind != JsonValueKind.Object) return null;
        var values = product.EnumerateObject()
            .Where(field =>
                field.Value.ValueKind is JsonValueKind.Number or JsonValueKind.String)
            .ToLookup(field => PortalCatalogFields.Key(field.Name), field => field.Value);
        // A value is used only when exactly one distinct positive quantity is found across all the
        // keys. Two differing values, such as 5 and 10, give null rather than a guess.
        int? Number(string[] keys) =>
            keys.SelectMany(key => values[key])
                .Select(value => Parse(value.ToString()))
                .OfType<int>()
                .Distinct()
                .Take(2)
                .ToArray() is [var value]
                ? value
                : null;
        return Create(Number(MinimumNames), Number(StepNames));
    }

    /// <summary>
    /// Gives null when there is neither a minimum nor a step above one.
    /// </summary>
    private static PortalSaleQuantity? Create(int? minimum, int? step) =>
        minimum is null && step is not > 1 ? null : new(minimum, step);

    private static int? Parse(string? value)
    {
        if (value is null || value.Length is 0 or > 60) return null;
        // Accepts up to ten digits, a decimal part of zeros only after a dot or comma, and an
        // optional unit word. For example, "12,00 adet" gives 12 and "1.5" gives null.
        var match = Regex.Match(
            value.Trim(),
            @"^([0-9]{1,10})(?:[.,]0+)?(?:\s*(?:adet|ad\.?|pcs))?$",
            RegexOptions.CultureInvariant | RegexOptions.IgnoreCase);
        // Ten-digit numbers above int.MaxValue fail TryParse, and zero is rejected, so both give
        // null.
        return match.Success &&
            int.TryParse(match.Groups[1].Value, NumberStyles.None,
                CultureInfo.InvariantCulture, out var quantity) && quantity > 0
            ? quantity
            : null;
    }
}
