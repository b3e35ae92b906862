/*
 * Carries device records and the requests that list a user's devices or revoke one device with a
 * note.
 */
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;

namespace TedarikciPlus.Licensing;

public sealed record DeviceInfo(Guid Id, string Name, DateTimeOffset LastSeen, bool Revoked);

public sealed record DevicesRequest(Guid UserId);

public sealed record RevokeDeviceRequest(Guid DeviceId, string Note);
