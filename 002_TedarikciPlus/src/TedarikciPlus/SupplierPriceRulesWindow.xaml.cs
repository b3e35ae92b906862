/*
 * Shows one editable discount row per supplier and saves every row's percentage together through
 * the save callback. Rows are grouped by supplier key and prefilled from the current rules. Save
 * starts from a copy of the current rules, so rules for suppliers without a row survive. It checks
 * every row, removes zero entries and closes the dialog only when the callback succeeds.
 */
using System.Windows;
using System.Windows.Controls;

namespace TedarikciPlus;

/// <summary>
/// Her toptancı için ek iskonto yüzdesini düzenler.
/// </summary>
public partial class SupplierPriceRulesWindow : Window
{
    /// <summary>
    /// The tr-TR culture uses ',' as the decimal separator, and it is used for parsing, formatting
    /// and case-insensitive sorting by supplier name.
    /// </summary>
    private static readonly System.Globalization.CultureInfo Turkish = System.Globalization.CultureInfo.GetCultureInfo("tr-TR");
    private readonly IReadOnlyDictionary<string, decimal> current;
    private readonly Func<Dictionary<string, decimal>, bool> save;
    private readonly DiscountRow[] rows;

    internal SupplierPriceRulesWindow(
        Window owner,
        IEnumerable<SupplierAccount> accounts,
        IReadOnlyDictionary<string, decimal> current,
        bool available,
        Func<Dictionary<string, decimal>, bool> save)
    {
        this.current = current;
        this.save = save;
        Owner = owner;
        // XAML, ortak tema kaynaklarına DynamicResource ile bağlıdır;
        // owner'ın sözlük kökü alt pencerede de kalıcı olarak devralınır.
        Resources = owner.Resources;
        InitializeComponent();

        // Accounts sharing a supplier key share one row, named after the first account; a supplier
        // with no rule starts at 0.
        rows = accounts
            .GroupBy(SupplierRuleFiles.SupplierKey, StringComparer.Ordinal)
            .Select(group => new DiscountRow(
                group.Key,
                group.First().Supplier,
                current.GetValueOrDefault(group.Key)))
            .OrderBy(row => row.Supplier, StringComparer.Create(Turkish, ignoreCase: true))
            .ToArray();
        DiscountRows.ItemsSource = rows;
        DiscountRows.IsEnabled = available;
        // When the rules could not be read, editing and saving are both disabled so the existing
        // file is not overwritten.
        SaveButton.IsEnabled = available && rows.Length > 0;
        if (!available)
            ShowStatus(
                "Kayıtlı fiyat kuralları okunamadı. Dosya korunuyor.",
                isError: true);
        else if (rows.Length == 0)
            ShowStatus(
                "İskonto tanımlamak için önce bir toptancı hesabı ekleyin.",
                isError: false);
    }

    private void Save(object sender, RoutedEventArgs e)
    {
        var values = new Dictionary<string, decimal>(current, StringComparer.Ordinal);
        foreach (var row in rows)
        {
            // Turning '.' into ',' lets "12.5" and "12,5" both parse as 12.5. Signs, grouping
            // separators and empty input fail. "12.345" becomes 12.345, which rounds to 12.35 and
            // is rejected.
            if (!decimal.TryParse(
                        row.Percentage.Trim().Replace('.', ','),
                        System.Globalization.NumberStyles.AllowDecimalPoint,
                        Turkish,
                        out var percent)
                    || percent is < 0 or > 100
                    || decimal.Round(percent, 2) != percent)
            {
                ShowStatus(
                    $"{row.Supplier} için 0 ile 100 arasında, en fazla iki ondalık basamaklı bir yüzde girin.",
                    isError: true);
                // The first invalid row stops the whole save, so nothing is passed to the
                // callback.
                return;
            }
            if (percent == 0)
                values.Remove(row.Key);
            else
                values[row.Key] = percent;
        }

        // If the callback reports failure, the window stays open with the entered values.
        if (!save(values))
        {
            ShowStatus("İskontolar kaydedilemedi. Önceki fiyat kuralları geçerli.", isError: true);
            return;
        }
        DialogResult = true;
    }

    private void ShowStatus(string message, bool isError)
    {
        DiscountStatus.Text = message;
        // A resource reference keeps the colour in step with the theme resource instead of copying
        // it once.
        DiscountStatus.SetResourceReference(
            TextBlock.ForegroundProperty,
            isError ? "ErrorInk" : "Muted");
        DiscountStatus.Visibility = Visibility.Visible;
    }

    private sealed class DiscountRow
    {
        public DiscountRow(string key, string supplier, decimal percent)
        {
            Key = key;
            Supplier = supplier;
            // "0.##" drops trailing zeros: 12.50 shows as "12,5" and 0 shows as "0".
            Percentage = percent.ToString("0.##", Turkish);
        }

        internal string Key { get; }
        public string Supplier { get; }
        public string InputLabel => $"{Supplier} ek iskonto yüzdesi";
        public string Percentage { get; set; }
    }
}
