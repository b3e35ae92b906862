/*
 * Validates and shapes license purchase requests. A typed form submission converts into a
 * NewLicenseRequest, whose ValidationError returns the first failing check's message or null. A
 * receipt derives a short request number from its id.
 */
using System.Net.Http;
using System.Net.Http.Json;
using System.Net.Mail;
using System.Text.Json;

namespace TedarikciPlus.Licensing;

public sealed record NewLicenseRequest(
    string DisplayName,
    string Email,
    string Phone,
    string Company,
    string TaxOffice,
    string TaxNumber,
    int UserCount,
    string Address)
{
    /// <summary>Hata varsa açıklama, yoksa null.</summary>
    public string? ValidationError()
    {
        if (string.IsNullOrWhiteSpace(DisplayName) || DisplayName.Length > 120)
            return "Ad soyad girin (en fazla 120 karakter).";

        if (string.IsNullOrWhiteSpace(Email) || Email.Length > 254
            || !MailAddress.TryCreate(Email.Trim(), out var mail)
            || mail.Address != Email.Trim())
            return "Geçerli bir e-posta adresi girin.";

        // Separators are allowed, but there must be at least seven digits, e.g. "+90 (212) 555"
        // has eight.
        if (string.IsNullOrWhiteSpace(Phone) || Phone.Length > 40
            || Phone.Count(char.IsDigit) < 7)
            return "Geçerli bir telefon numarası girin.";

        if (string.IsNullOrWhiteSpace(Company) || Company.Length > 160)
            return "Firma unvanını girin (en fazla 160 karakter).";

        // Tax fields may be empty strings; only null and length are rejected.
        if (TaxOffice is null || TaxOffice.Length > 120 || TaxNumber is null || TaxNumber.Length > 20)
            return "Vergi bilgilerini kontrol edin.";

        if (UserCount is < 1 or > 1000)
            return "Kullanıcı sayısı 1 ile 1000 arasında olmalıdır.";

        if (string.IsNullOrWhiteSpace(Address) || Address.Length > 1000)
            return "Firma adresini girin (en fazla 1000 karakter).";

        return null;
    }
}

public sealed record LicenseRequestReceipt(Guid Id, bool? ContactedByMail = null)
{
    /// <summary>
    /// The first eight hex characters of the dashless id, uppercased, e.g. an id starting 3f2a9c1b
    /// gives "3F2A9C1B".
    /// </summary>
    public string RequestNo => Id.ToString("N")[..8].ToUpperInvariant();
}

/// <summary>The purchase request form as typed; the optional fields are null when left empty.</summary>
public sealed record LicenseRequestSubmission(
    string Company,
    string DisplayName,
    string Email,
    string Phone,
    string? TaxOffice,
    string? TaxNumber,
    string? UserCount,
    string? Address)
{
    /// <summary>
    /// A missing user count becomes 1, while unparsable text becomes 0, which ValidationError then
    /// rejects as out of range.
    /// </summary>
    public NewLicenseRequest ToRequest() => new(DisplayName, Email, Phone, Company, TaxOffice ?? "", TaxNumber ?? "",
        UserCount is null ? 1 : int.TryParse(UserCount, out var count) ? count : 0, Address ?? "");
}

public sealed record LicenseRequestInfo(Guid Id, NewLicenseRequest Details, DateTimeOffset CreatedAt);
