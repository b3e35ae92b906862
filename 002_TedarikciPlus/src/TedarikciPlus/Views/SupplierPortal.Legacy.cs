namespace TedarikciPlus;

// The legacy Ada Oto check that SupplierAccount (a WPF-free record) needs, apart from the portal window.
public partial class SupplierPortal
{
  internal static bool IsLegacyAdaOto(string name) =>
    Key(name).Contains("ADAOTO", StringComparison.Ordinal) || Key(name) == "DINAMIKOTO";
  private static string Key(string value) =>
    string.Concat(value.ToUpperInvariant().Normalize(System.Text.NormalizationForm.FormD).Where(char.IsLetterOrDigit)).Replace('ı', 'I');
}
