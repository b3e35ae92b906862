namespace TedarikciPlus;

// The legacy Ada Oto check and the profile folder that WPF-free code needs, apart from the portal window.
public partial class SupplierPortal
{
  internal static bool IsLegacyAdaOto(string name) =>
    Key(name).Contains("ADAOTO", StringComparison.Ordinal) || Key(name) == "DINAMIKOTO";
  /// <summary>
  /// FormD splits accented letters into base letter plus mark, and the letter-or-digit filter then
  /// drops the marks, spaces and punctuation.
  /// </summary>
  private static string Key(string value) =>
    string.Concat(value.ToUpperInvariant().Normalize(System.Text.NormalizationForm.FormD).Where(char.IsLetterOrDigit)).Replace('ı', 'I');
  private static readonly B2bPortalAddress LegacyAdaPortal = new(B2bPortalAddress.LegacyAdaOrigin);
  /// <summary>
  /// Accounts on the legacy origin use the "AdaOto" folder and all others use "Portals", with one
  /// profile per account id.
  /// </summary>
  internal static string ProfileFolder(SupplierAccount account) =>
    Path.Combine(AccountStore.DirectoryPath,
      LegacyAdaPortal.IsSameOrigin(account.PortalUrl) ? "AdaOto" : "Portals", account.Id.ToString("N"));
}
