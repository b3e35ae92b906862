/*
 * Builds a web-search address for a result row from its brand and either its stock code or its
 * description.
 */
namespace TedarikciPlus;

public partial class MainWindow
{
    internal static Uri BuildOnlineSearchAddress(string engine, PartOffer offer)
    {
        var searchedText = offer.HasCopyableStockCode ? offer.Reference : offer.Description;
        // Blank parts are dropped and the rest trimmed, so brand " ABC " with reference "X 1"
        // gives "ABC X 1", escaped as "ABC%20X%201"; any engine name other than the two listed
        // gets the Google prefix.
        var terms = new[] { offer.Brand, searchedText }
            .Where(value => !string.IsNullOrWhiteSpace(value))
            .Select(value => value.Trim());
        var query = string.Join(" ", terms);
        var prefix = engine switch
        {
            "Yandex" => "https://yandex.com/search/?text=",
            "Bing" => "https://www.bing.com/search?q=",
            _ => "https://www.google.com/search?q="
        };
        return new Uri(prefix + Uri.EscapeDataString(query));
    }
}
