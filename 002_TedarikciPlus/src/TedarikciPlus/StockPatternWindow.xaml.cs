/*
 * A WPF dialog for defining shared stock-code patterns per supplier. The user picks a supplier,
 * brand, prefix, separator and numeric-fallback option, tests the rule against one to three sample
 * base codes through the injected search delegate, and can then activate it or remove a saved one
 * through the learning service. Saving requires that the exact rule and sample text of the last
 * passing test are unchanged. RunAsync runs one operation at a time, disables the controls
 * meanwhile and passes a token that is cancelled when the window closes.
 */
using System.Windows;
using System.Windows.Controls;

namespace TedarikciPlus;

public partial class StockPatternWindow : Window
{
    private readonly ContinuousSearchLearning learning;
    private readonly SupplierChoice[] suppliers;
    private readonly Func<SupplierAccount, string, CancellationToken, Task<B2bPortalSearch.Result>> search;
    private readonly CancellationTokenSource stop = new();
    /// <summary>
    /// The rule and raw sample text of the last passing test, or null when none is on record;
    /// SavePattern compares against both, so editing any field or the sample text forces a new
    /// test.
    /// </summary>
    private (SharedStockPattern Pattern, string Samples)? tested;
    /// <summary>
    /// working blocks overlapping operations; selecting keeps LoadPattern from reacting while
    /// RefreshList replaces the list's ItemsSource.
    /// </summary>
    private bool working, selecting;

    internal StockPatternWindow(
        Window owner,
        ContinuousSearchLearning learning,
        SupplierChoice[] suppliers,
        Func<SupplierAccount, string, CancellationToken, Task<B2bPortalSearch.Result>> search)
    {
        this.learning = learning;
        this.suppliers = suppliers;
        this.search = search;
        InitializeComponent();
        Owner = owner;
        // Uses the owner's theme brushes when the "Surface" and "Ink" keys resolve, otherwise
        // copies the owner's own colours.
        Background = owner.TryFindResource("Surface") as System.Windows.Media.Brush ?? owner.Background;
        Foreground = owner.TryFindResource("Ink") as System.Windows.Media.Brush ?? owner.Foreground;
        PatternSupplier.ItemsSource = suppliers;
        PatternSupplier.SelectedIndex = suppliers.Length > 0 ? 0 : -1;
        RefreshList();
        // Cancels the token handed to RunAsync, so searches still running stop when the dialog
        // closes.
        Closed += (_, _) => stop.Cancel();
    }

    /// <summary>
    /// Rebuilds both lists from learning.Current: active manual rules with a display label, and
    /// progress entries sorted by supplier label, brand, prefix and separator, with a placeholder
    /// line when there are none.
    /// </summary>
    private void RefreshList()
    {
        selecting = true;
        SavedPatterns.ItemsSource = learning.Current.Shared.Manual
            .Select(rule => new PatternItem(rule, $"{Supplier(rule.Integration)} · {rule.Brand} → {rule.Render("…")}"))
            .ToArray();
        var pending = learning.Current.Shared.Progress
            .OrderBy(item => Supplier(item.Integration))
            .ThenBy(item => item.Brand)
            .ThenBy(item => item.Prefix)
            .ThenBy(item => item.Separator)
            .Select(item =>
            {
                // Conflicting takes precedence over active, and active over waiting for samples.
                var state = item.Conflicting ? "Çelişen biçimler"
                    : item.Active ? "Önce bu biçim denenir"
                    : "Örnek bekliyor";
                return $"{Supplier(item.Integration)} · {item.Brand} → {item.Prefix}{item.Separator}… · " +
                    $"{item.ConfirmedProducts}/{StockPatternProgress.Required} " +
                    $"farklı ürün doğrulandı · {state}";
            })
            .ToArray();
        PatternProgressList.ItemsSource = pending.Length > 0
            ? pending
            : ["Henüz kayıtlı kalıp örneği yok."];
        selecting = false;
    }

    /// <summary>
    /// Copies the selected saved rule into the editor fields and clears tested, so a loaded rule
    /// must be retested before it can be saved again.
    /// </summary>
    private void LoadPattern(object sender, SelectionChangedEventArgs e)
    {
        if (!selecting && SavedPatterns.SelectedItem is PatternItem item)
        {
            var rule = item.Pattern;
            // If no supplier in the list has the rule's integration, FirstOrDefault yields null
            // and the selection is cleared.
            PatternSupplier.SelectedItem = suppliers.FirstOrDefault(supplier => supplier.Integration == rule.Integration);
            PatternBrand.Text = rule.Brand;
            PatternPrefix.Text = rule.Prefix;
            // Any separator other than "-" or a space maps to index 2, which ReadPattern reads
            // back as an empty separator.
            PatternSeparator.SelectedIndex = rule.Separator switch
            {
                "-" => 0,
                " " => 1,
                _ => 2,
            };
            NumericFallback.IsChecked = rule.NumericFallback;
            PatternStatus.Text = "";
            tested = null;
        }
    }

    /// <summary>
    /// Builds a rule from the editor fields after normalizing brand and prefix; it returns null
    /// with a status message when no supplier is selected, the brand is not recognized, or the
    /// prefix exceeds 128 characters or has control characters. An empty prefix passes.
    /// </summary>
    private SharedStockPattern? ReadPattern()
    {
        var brand = SmartProductCode.Normalize(PatternBrand.Text);
        var prefix = SmartProductCode.Normalize(PatternPrefix.Text);
        if (PatternSupplier.SelectedItem is not SupplierChoice supplier ||
            ProductObservation.BrandOf(brand).Length == 0 ||
            prefix.Length > 128 || prefix.Any(char.IsControl))
        {
            PatternStatus.Text = "Tedarikçiyi seçin, marka ve portalın kullandığı öneki girin.";
            return null;
        }
        // Index 2, or -1 when nothing is selected, gives an empty separator.
        var separator = PatternSeparator.SelectedIndex switch { 0 => "-", 1 => " ", _ => "" };
        return new SharedStockPattern(
            supplier.Integration,
            brand,
            prefix,
            separator,
            NumericFallback.IsChecked == true);
    }

    private async void TestPattern(object sender, RoutedEventArgs e)
    {
        if (working || ReadPattern() is not { } rule || PatternSupplier.SelectedItem is not SupplierChoice supplier)
            return;
        var sampleInput = PatternSamples.Text;
        // Splits on runs of commas or semicolons, trims, drops empties and removes exact
        // duplicates; a normalized text "A1, A1;;B2" yields A1 and B2.
        string[] samples = System.Text.RegularExpressions.Regex
            .Split(SmartProductCode.Normalize(sampleInput), "[,;]+")
            .Select(code => code.Trim())
            .Where(code => code.Length > 0)
            .Distinct(StringComparer.Ordinal)
            .ToArray();
        if (samples.Length is < 1 or > 3 ||
            samples.Any(code => ProductObservation.Code(code).Length == 0))
        {
            PatternStatus.Text = "Bir ila üç farklı ana kodu virgülle ayırarak girin.";
            return;
        }
        // Cleared before the run so that a failing or cancelled test cannot leave an older pass in
        // place.
        tested = null;
        await RunAsync(async token =>
        {
            var lines = new List<string>();
            var valid = true;
            foreach (var sample in samples)
            {
                // The full portal code built from the sample with the rule's prefix and separator
                // is what gets searched.
                var code = rule.Render(sample);
                PatternStatus.Text = string.Join(Environment.NewLine, lines.Append($"{code} aranıyor…"));
                var result = await search(supplier.Account, code, token);
                var exact = SharedStockRules.FindExact(
                    new StockCodeShape(rule.Brand, " ", sample),
                    code,
                    result.Offers);
                // Counts available offers whose reference matches this base code; more than one
                // means the code is ambiguous.
                var similarBase = result.Offers.Count(offer =>
                    offer.CodeState == StockCodeState.Available &&
                    StockCodeShape.ForBase(offer.Reference, sample) is not null);
                // A sample confirms the rule only if the search completed, an exact match was
                // found and exactly one available row shares its base code; one failing sample
                // fails the whole test.
                var confirmsProduct = result.Completed && exact is not null && similarBase == 1;
                valid &= confirmsProduct;
                // Messages follow that order: confirmed, ambiguous, completed without an exact
                // code, otherwise the search's own status text.
                var message = confirmsProduct ? $"Dönen kod {exact!.Reference}"
                    : similarBase > 1 ? "Aynı ana kodla birden fazla satır döndü."
                    : result.Completed ? "Tam stok kodu dönmedi."
                    : result.Status;
                lines.Add($"{code} · {message}");
            }
            // With numeric fallback on, the bare base code of the first sample must also return
            // the rendered code as its single available match.
            if (valid && rule.NumericFallback)
            {
                var sample = samples[0];
                var code = rule.Render(sample);
                PatternStatus.Text = string.Join(Environment.NewLine,
                    lines.Append($"{sample} ana koduyla aranıyor…"));
                var result = await search(supplier.Account, sample, token);
                var expectedShape = new StockCodeShape(rule.Brand, " ", sample);
                valid = result.Completed &&
                    SharedStockRules.FindExact(expectedShape, code, result.Offers) is not null &&
                    result.Offers.Count(offer =>
                        offer.CodeState == StockCodeState.Available &&
                        StockCodeShape.ForBase(offer.Reference, sample) is not null) == 1;
                lines.Add($"{sample} · {(valid ? $"Dönen kod {code}" : "Ana kodla tek, tam bir stok eşleşmesi çıkmadı.")}");
            }
            // Stores the raw text box contents, not the parsed list, so SavePattern can compare
            // directly with PatternSamples.Text.
            if (valid)
                tested = (rule, sampleInput);
            PatternStatus.Text = string.Join(Environment.NewLine, lines);
        });
    }

    /// <summary>
    /// Activates the rule only when it and the sample text match the last passing test.
    /// </summary>
    private async void SavePattern(object sender, RoutedEventArgs e)
    {
        if (working || ReadPattern() is not { } rule)
            return;
        if (tested != (rule, PatternSamples.Text))
        {
            PatternStatus.Text = "Etkinleştirmeden önce bu kalıbı örnek kodlarla doğrulayın.";
            return;
        }
        await RunAsync(async token =>
        {
            // Passes false here, where DeletePattern passes true for the same call.
            await learning.SavePatternAsync(rule, false, token);
            RefreshList();
            PatternStatus.Text = "Ortak kalıp etkinleştirildi.";
        });
    }

    /// <summary>
    /// Removes the selected saved rule after a confirmation whose default answer is No.
    /// </summary>
    private async void DeletePattern(object sender, RoutedEventArgs e)
    {
        if (working || SavedPatterns.SelectedItem is not PatternItem item)
        {
            PatternStatus.Text = "Kaldırmak istediğiniz etkin kalıbı listeden seçin.";
            return;
        }
        if (AppMessageBox.Show(this, $"{item.Label} ortak kalıbı kaldırılsın mı?", Title,
                MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.No) != MessageBoxResult.Yes)
            return;
        await RunAsync(async token =>
        {
            await learning.SavePatternAsync(item.Pattern, true, token);
            // Clears any pending test result after removal.
            tested = null;
            RefreshList();
            PatternStatus.Text = "Ortak kalıp kaldırıldı.";
        });
    }

    /// <summary>
    /// Runs one async action with the UI locked; a second call while working returns at once.
    /// </summary>
    private async Task RunAsync(Func<CancellationToken, Task> action)
    {
        if (working)
            return;
        working = true;
        ModalThemeBridge.Toggle.IsEnabled = false;
        TestButton.IsEnabled = SaveButton.IsEnabled = DeleteButton.IsEnabled = false;
        PatternSupplier.IsEnabled = false;
        try
        {
            await action(stop.Token);
        }
        catch (Exception error)
        {
            // Any exception, including cancellation, ends the action and shows only its type name.
            PatternStatus.Text = $"Örnek teste bağlanılamadı. ({error.GetType().Name})";
        }
        finally
        {
            working = false;
            ModalThemeBridge.Toggle.IsEnabled = true;
            TestButton.IsEnabled = true;
            SaveButton.IsEnabled = DeleteButton.IsEnabled = true;
            // The supplier box is unlocked only when there is more than one supplier to choose
            // from.
            PatternSupplier.IsEnabled = suppliers.Length > 1;
        }
    }

    /// <summary>
    /// Shows the supplier's label, or the first eight characters of the integration id when no
    /// supplier in the list matches it.
    /// </summary>
    private string Supplier(string integration) =>
        suppliers.FirstOrDefault(item => item.Integration == integration)?.Label ?? integration[..8];

    internal sealed record SupplierChoice(string Integration, string Label, SupplierAccount Account);

    /// <summary>
    /// Item of the saved-rules list, pairing a rule with the text shown for it.
    /// </summary>
    private sealed record PatternItem(SharedStockPattern Pattern, string Label);
}
