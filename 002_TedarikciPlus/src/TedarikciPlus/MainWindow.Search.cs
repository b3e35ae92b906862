/*
 * Runs supplier searches and filters the rows on the search page by supplier, brand and stock. A
 * supplier search runs through the pacer only when that account's portal is ready and has a
 * session; otherwise it returns at once with a closed-session message and no offers. Suppliers are
 * excluded by the account id's "N" string, held in excludedSearchSuppliers, and each supplier
 * choice changes that set through its callback. Any change then goes through ApplyResultFilters,
 * which rebuilds the visible list from unfilteredResultRows. Rows that come back from a supplier's
 * portal window replace only that supplier's rows and code report.
 */
using System.Windows;
using System.Windows.Controls;

namespace TedarikciPlus;

// The search page's own parts: the supplier and brand filters, the result page each search keeps, and the
// assessment of a supplier's rows.
public partial class MainWindow
{
    bool rowResultsInvalidatedByMatching;
    /// <summary>
    /// Once RefreshSearchBrands has run, element 0 is always the "all brands" entry with an empty
    /// key.
    /// </summary>
    SearchBrandChoice[] searchBrandChoices = [];

    // One supplier's search in its portal window, paced per portal; the page that showed the rows is kept for the cart.
    private Task<B2bPortalSearch.Result> QueryAccountTrackedAsync(SupplierAccount account, string code, CancellationToken token,
        Action<IReadOnlyList<PartOffer>>? onOffers = null) =>
        portals.TryGetValue(account.Id, out var portal) && portal.IsReady && portal.Session is not null
            ? supplierQueryPacer.RunAsync(account.PortalUrl, () => B2bPortalSearch.RunKeepingResultPageAsync(
                account, code, portal, page => CaptureSearchPagerPage(account, page), onOffers, token), token)
            : Task.FromResult(new B2bPortalSearch.Result("Toptancı oturumu kapalı. Önce giriş yapın.", []));

    private void CaptureSearchPagerPage(SupplierAccount account, B2bPortalSearch.ResultPage page)
    {
        // Each account keeps at most one result page. The earlier page is disposed unless the same
        // object comes back, because disposing it then would dispose the page that is about to be
        // stored.
        if (resultPages.Remove(account.Id, out var previous) && !ReferenceEquals(previous, page)) previous.Dispose();
        resultPages[account.Id] = page;
    }

    /// <summary>
    /// The user name is added only when several accounts share a supplier name and this one has a
    /// user name. For example, two "X" accounts show as "X (user1)" and "X (user2)", while a lone
    /// "X" stays "X".
    /// </summary>
    private string SupplierDisplayName(SupplierAccount account) =>
        accounts.Count(item => item.Supplier == account.Supplier) > 1 && account.UserName.Length > 0
            ? $"{account.Supplier} ({account.UserName})" : account.Supplier;

    /// <summary>
    /// Ids in 32-digit "N" form are the keys that the exclusion set and the supplier choices share.
    /// </summary>
    private static string SearchSupplierKey(SupplierAccount account) => account.Id.ToString("N");

    private SupplierAccount[] SelectedSearchAccounts() =>
        [.. accounts.Where(account => !excludedSearchSuppliers.Contains(SearchSupplierKey(account)))];

    private void RefreshSearchSupplierChoices(SupplierAccount[] ordered)
    {
        // Exclusions for accounts that are no longer listed are dropped, so a removed account's
        // key does not linger in the set.
        excludedSearchSuppliers.IntersectWith(ordered.Select(SearchSupplierKey));
        searchSupplierChoices = [.. ordered.Select(account => new SearchSupplierChoice(SearchSupplierKey(account),
            SupplierDisplayName(account), !excludedSearchSuppliers.Contains(SearchSupplierKey(account)), (key, included) =>
            {
                // The choice's callback updates the shared exclusion set first, so the filter run
                // that follows already sees the new state.
                if (included) excludedSearchSuppliers.Remove(key);
                else excludedSearchSuppliers.Add(key);
                ApplyResultFilters();
            }))];
        SearchSupplierList.ItemsSource = searchSupplierChoices;
        // Applies the current supplier query to the visibility of the new choices.
        FilterSearchSuppliers(SearchSupplierQuery, null);
    }

    private void SelectAllSearchSuppliers(object sender, RoutedEventArgs e)
    {
        // Choices hidden by the supplier query are marked included too, because the loop runs over
        // every choice.
        foreach (var choice in searchSupplierChoices) choice.Included = true;
    }

    private void FilterSearchSuppliers(object sender, TextChangedEventArgs? e)
    {
        // The match ignores case under the current culture, and an empty query shows every choice
        // because every label contains "".
        var query = SearchSupplierQuery.Text.Trim();
        foreach (var choice in searchSupplierChoices)
            choice.Visibility = choice.Label.Contains(query, StringComparison.CurrentCultureIgnoreCase) ? Visibility.Visible : Visibility.Collapsed;
    }

    private void RefreshSearchBrands(IEnumerable<PartOffer> offers)
    {
        // Remembers the selected brand key so that it survives the rebuild. The flag stops
        // SearchFiltersChanged from filtering while ItemsSource and SelectedItem are being
        // replaced.
        var selected = (SearchBrandFilter.SelectedItem as SearchBrandChoice)?.Key;
        refreshingSearchBrands = true;
        try
        {
            // Brands are normalized, blanks are removed, duplicates are collapsed by ordinal
            // comparison, and the rest are sorted by the current culture after the fixed "all
            // brands" entry.
            searchBrandChoices = [new SearchBrandChoice("", "Tüm markalar"), .. offers
                .Select(offer => SmartProductCode.Normalize(offer.Brand)).Where(brand => brand.Length > 0)
                .Distinct(StringComparer.Ordinal).Order(StringComparer.CurrentCulture)
                .Select(brand => new SearchBrandChoice(brand, brand))];
            SearchBrandFilter.ItemsSource = searchBrandChoices;
            // If the earlier brand is no longer among the results, the selection falls back to
            // "all brands".
            SearchBrandFilter.SelectedItem = searchBrandChoices.FirstOrDefault(choice => choice.Key == selected) ?? searchBrandChoices[0];
            FilterSearchBrands(SearchBrandQuery, null);
        }
        finally { refreshingSearchBrands = false; }
    }

    private void FilterSearchBrands(object sender, TextChangedEventArgs? e)
    {
        var query = SearchBrandQuery.Text.Trim();
        // The "all brands" entry, the one with an empty key, stays visible whatever the query is.
        foreach (var choice in searchBrandChoices)
            choice.Visibility = choice.Key.Length == 0 || choice.Label.Contains(query, StringComparison.CurrentCultureIgnoreCase)
                ? Visibility.Visible : Visibility.Collapsed;
    }

    private void SearchFiltersChanged(object sender, RoutedEventArgs e)
    {
        // Selection changes made by RefreshSearchBrands itself are ignored.
        if (!refreshingSearchBrands) ApplyResultFilters();
    }

    // Shows the rows that pass the supplier, brand and stock filters.
    private void ApplyResultFilters()
    {
        // With no brand choice selected, the brand key is empty and the brand filter passes every
        // row.
        var brand = (SearchBrandFilter.SelectedItem as SearchBrandChoice)?.Key ?? "";
        var stockOnly = SearchInStockOnly.IsChecked == true;
        // A row with no account in offerAccounts always passes the supplier test. Brands are
        // compared after the same normalization that built the choice keys, and "in stock only"
        // keeps only rows marked Available.
        Results.ItemsSource = unfilteredResultRows.Where(offer =>
            (!offerAccounts.TryGetValue(offer, out var account) || !excludedSearchSuppliers.Contains(SearchSupplierKey(account)))
            && (brand.Length == 0 || SmartProductCode.Normalize(offer.Brand) == brand)
            && (!stockOnly || offer.Availability == StockAvailability.Available)).ToArray();
        Results.Tag = resultRecommendations;
        ResultPriceColumn.CanUserSort = resultCanSortPrice;
    }

    // Rows a user brought over from a supplier's portal window replace that supplier's rows.
    private void RefreshSearchResults(B2bPortalResults.Response response, SupplierAccount account)
    {
        // A response without offers changes nothing, and its code report is ignored as well.
        if (response.Offers is not { } offers) return;
        var rows = offers.Select(offer => PresentOffer(offer, SupplierDisplayName(account), account)).ToArray();
        // Keeps the rows of other suppliers, and rows without a known account, then appends this
        // account's new rows. Everything is shown again against the current reference text in
        // automatic mode.
        ShowSearchResults([.. searchOffers.Where(offer => !offerAccounts.TryGetValue(offer, out var owner) || owner.Id != account.Id), .. rows],
            ReferenceInput.Text.Trim(), OfferSearchMode.Automatic);
        // Only this account's code report is replaced; the reports of other accounts stay as they
        // are.
        if (response.CodeReport is { } report) SetStockCodeReports([.. stockCodeReports.Where(item => item.Account.Id != account.Id), (account, report)]);
    }
}
