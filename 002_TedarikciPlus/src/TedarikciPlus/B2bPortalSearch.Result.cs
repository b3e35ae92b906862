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

    static Result LoginRequired() => new(
        "Portal oturumu kapalı. Bayi portalını açıp giriş yapın.", [])
    { Training = PortalTrainingStep.SignIn };

    /// <summary>
    /// Order matters: 401 and 403 must be matched before the general non-2xx case. Only a 2xx
    /// response with an offer list counts as completed. CodeReport is copied onto every outcome.
    /// </summary>
    internal static Result Describe(B2bPortalResults.Response response, string reference) => (response switch
    {
        { Status: 401 or 403 } => LoginRequired(),
        { Status: < 200 or >= 300 } => new Result($"Portal sorguyu tamamlayamadı (HTTP {response.Status}).", []),
        { Offers: null } => new Result("Portal yanıt verdi, ancak ürün verisi okunamadı.", []),
        { Offers.Count: 0 } => new Result($"{reference} için sonuç bulunamadı.", []) { Completed = true },
        { Offers: { } offers } => new Result($"{reference} için {offers.Count} sonuç", offers) { Completed = true }
    }) with { CodeReport = response.CodeReport };
}
