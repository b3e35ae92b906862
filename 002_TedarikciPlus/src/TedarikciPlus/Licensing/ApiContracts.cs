/*
 * Immutable positional records with value equality that hold licensing data: user and license
 * details, login and challenge messages, a signed proof, an error, and a session lease that nests
 * a user and a license.
 */
using System;

namespace TedarikciPlus.Licensing;

public sealed record UserInfo(Guid Id, string Email, string DisplayName, string Role, bool CompanyManager = false);
public sealed record LoginRequest(string Email, string Password, string DeviceName);
public sealed record ApiProof(string Challenge, string Token, string PublicKey, string Payload, string Signature);
public sealed record ChallengeResponse(string Challenge);
public sealed record ApiError(string Code, string Message);
/// <summary>
/// UserLimit is 1 when a caller leaves it out, while DeviceLimit has no default and must always be
/// given.
/// </summary>
public sealed record LicenseInfo(Guid Id, string Company, string Status, DateTimeOffset StartsAt, DateTimeOffset ExpiresAt, int DeviceLimit, int UserLimit = 1);
public sealed record SessionLease(UserInfo User, LicenseInfo License, DateTimeOffset ServerTime, double ValidForSeconds, int CaptureQuota = 1);
