namespace TedarikciPlus;

static partial class B2bPortalSearch
{
    internal sealed record Result(string Status, IReadOnlyList<PartOffer> Offers)
    {
        /// <summary>
        /// The run reached a real answer (products or bayinin-yok) instead of stopping at a
        /// login, training, or timeout state.
        /// </summary>
        internal bool Completed { get; init; }

        /// <summary>The stock code report that arrived with this run's results.</summary>
        internal StockCodeReport? CodeReport { get; init; }

        internal PortalTrainingStep? Training { get; init; }
    }
}
