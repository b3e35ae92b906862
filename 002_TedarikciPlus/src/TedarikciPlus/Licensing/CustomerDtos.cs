/*
 * Immutable records carry login, customer, customer-save and company-user data to and from JSON.
 * JsonPropertyName pins each property to a camelCase key, so the C# names can change without
 * changing the JSON keys.
 */
using System;
using System.Text.Json.Serialization;

namespace TedarikciPlus.Licensing
{
    /// <summary>
    /// The token and the SessionLease come back together in one login reply.
    /// </summary>
    public sealed record LoginResponse([property: JsonPropertyName("token")] string Token, [property: JsonPropertyName("lease")] SessionLease Lease);

    /// <summary>
    /// The customer's license arrives nested as a LicenseInfo object under the "license" key.
    /// </summary>
    public sealed record CustomerInfo(
        [property: JsonPropertyName("userId")] Guid UserId,
        [property: JsonPropertyName("email")] string Email,
        [property: JsonPropertyName("displayName")] string DisplayName,
        [property: JsonPropertyName("active")] bool Active,
        [property: JsonPropertyName("license")] LicenseInfo License);

    /// <summary>
    /// UserId and LicenseRequestId may be null. A caller that omits the last two arguments gets a
    /// null LicenseRequestId and a UserLimit of 1.
    /// </summary>
    public sealed record SaveCustomerRequest(
        [property: JsonPropertyName("userId")] Guid? UserId,
        [property: JsonPropertyName("email")] string Email,
        [property: JsonPropertyName("displayName")] string DisplayName,
        [property: JsonPropertyName("password")] string Password,
        [property: JsonPropertyName("company")] string Company,
        [property: JsonPropertyName("status")] string Status,
        [property: JsonPropertyName("startsAt")] DateTimeOffset StartsAt,
        [property: JsonPropertyName("expiresAt")] DateTimeOffset ExpiresAt,
        [property: JsonPropertyName("deviceLimit")] int DeviceLimit,
        [property: JsonPropertyName("note")] string Note,
        [property: JsonPropertyName("licenseRequestId")] Guid? LicenseRequestId = null,
        [property: JsonPropertyName("userLimit")] int UserLimit = 1);

    /// <summary>
    /// Manager marks which company users hold the manager flag.
    /// </summary>
    public sealed record CompanyUserInfo(
        [property: JsonPropertyName("id")] Guid Id,
        [property: JsonPropertyName("email")] string Email,
        [property: JsonPropertyName("displayName")] string DisplayName,
        [property: JsonPropertyName("active")] bool Active,
        [property: JsonPropertyName("manager")] bool Manager);

    /// <summary>
    /// Constructed with no argument, UserId stays null.
    /// </summary>
    public sealed record CompanyUsersRequest([property: JsonPropertyName("userId")] Guid? UserId = null);
}
