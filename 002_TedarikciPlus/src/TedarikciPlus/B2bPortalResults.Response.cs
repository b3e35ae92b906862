/*
 * Carries one portal search answer: a status, the offers when any were read, and optionally a
 * stock-code report, path and request time.
 */
namespace TedarikciPlus;

internal sealed partial class B2bPortalResults
{
    internal sealed record Response(int Status, IReadOnlyList<PartOffer>? Offers,
                                    StockCodeReport? CodeReport = null, string? Path = null,
                                    DateTimeOffset? Requested = null);
}
