/*
 * Carries the fields for saving one company user, with optional id and owner id.
 */
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;

namespace TedarikciPlus.Licensing;

public sealed record SaveCompanyUserRequest(
    Guid? Id,
    string Email,
    string DisplayName,
    string? Password,
    bool Active,
    bool Manager,
    Guid? CompanyOwnerId = null);
