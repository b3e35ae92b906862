/*
 * Talks to the license server, with every request going through Send. Send runs one call at a
 * time, fetches a fresh challenge, signs it with the device's ECDSA key, and posts it with the
 * payload. The device key is created on first run and kept on disk in DPAPI-protected form.
 * LoginAsync and ValidateAsync store the session token and a lease whose lifetime is timed from
 * before the request was sent, which IsLeaseValid checks locally. Dispose marks the client
 * unusable at once, but frees the HTTP client and key only after any call already in flight has
 * finished.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Json;
using System.Net.Security;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace TedarikciPlus.Licensing;

/// <summary>
/// Carries a short error code apart from the user-facing message, so callers can branch on it.
/// Check produces "rate_limit", "unavailable" or the server's own code, and AcceptLease produces
/// "invalid_lease" or "expired_lease".
/// </summary>
internal sealed class LicenseApiException(string code, string message) : Exception(message)
{
    internal string Code { get; } = code;
}

/// <summary>
/// Url must be an absolute https root address. CertificateSha256 may be blank, or else 64 hex
/// characters giving the SHA-256 of the server certificate's DER bytes.
/// </summary>
internal sealed record LicenseApiConfiguration(string Url, string CertificateSha256);

internal sealed class LicenseApiClient : IDisposable
{
    private readonly HttpClient http;
    private readonly ECDsa key;
    private readonly string publicKey;
    /// <summary>
    /// Lets one Send run at a time, which also keeps token reads and key use ordered.
    /// ReleaseResources waits on the same semaphore before disposing anything.
    /// </summary>
    private readonly SemaphoreSlim calls = new(1, 1);
    /// <summary>
    /// Stays empty until a login succeeds and goes into every signed proof. LogoutAsync skips the
    /// server call while it is empty.
    /// </summary>
    private string token = "";
    /// <summary>
    /// Stopwatch timestamp taken before the lease request was sent, so network time counts against
    /// the lease.
    /// </summary>
    private long leaseStarted;
    private double leaseSeconds;
    /// <summary>
    /// 0 while the client is live and 1 after Dispose. It is set with Interlocked and read with
    /// Volatile.
    /// </summary>
    private int disposed;
    internal SessionLease? Current { get; private set; }

    /// <summary>
    /// Checked only locally. Example: with a 30-second lease requested at time T, this turns false
    /// 30 seconds after T, however recently the response arrived.
    /// </summary>
    internal bool IsLeaseValid => Current is not null &&
        Stopwatch.GetElapsedTime(leaseStarted).TotalSeconds < leaseSeconds;

    internal Uri? AdminPanelUri => http.BaseAddress;
    /// <summary>
    /// Web defaults use camelCase property names and case-insensitive reading, and every request
    /// and response uses them.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    internal Task<Security.SignedEnvelope> AdaptersAsync(CancellationToken ct = default)
        => Send<Security.SignedEnvelope>("/v1/runtime/adapters", new { }, ct);

    internal Task<AvailableUpdate?> UpdateAsync(CancellationToken ct = default)
        => Send<AvailableUpdate?>("/v1/updates/latest", new { }, ct);

    internal Task<ReleaseChunk> UpdateChunkAsync(ReleaseChunkRequest input, CancellationToken ct = default)
        => Send<ReleaseChunk>("/v1/updates/chunk", input, ct);

    internal Task<ReleaseChoice[]> ReleasesAsync(CancellationToken ct = default)
        => Send<ReleaseChoice[]>("/v1/admin/releases/list", new { }, ct);

    internal Task<JsonElement> PublishReleaseAsync(PublishReleaseRequest input, CancellationToken ct = default)
        => Send<JsonElement>("/v1/admin/releases/publish", input, ct);

    /// <summary>
    /// The action text is appended to the path unchanged.
    /// </summary>
    internal Task<T> LearningAsync<T>(string action, object input, CancellationToken ct = default)
        => Send<T>("/v1/learning/" + action, input, ct);

    internal Task<CompanyUserInfo[]> CompanyUsersAsync(Guid? userId = null, CancellationToken ct = default)
        => Send<CompanyUserInfo[]>("/v1/company/users", new CompanyUsersRequest(userId), ct);

    internal Task<JsonElement> SaveCompanyUserAsync(SaveCompanyUserRequest request, CancellationToken ct = default)
        => Send<JsonElement>("/v1/company/save", request, ct);

    /// <summary>
    /// Reads the configuration and the device key from disk, so it throws when license-api.json is
    /// missing or invalid.
    /// </summary>
    internal static LicenseApiClient Open() => new();

    internal LicenseApiClient() : this(ReadConfiguration(), ReadDeviceKey())
    {
    }

    /// <summary>
    /// A missing file makes File.ReadAllText throw. A file holding the JSON literal null becomes an
    /// InvalidDataException.
    /// </summary>
    private static LicenseApiConfiguration ReadConfiguration() =>
        JsonSerializer.Deserialize<LicenseApiConfiguration>(
            File.ReadAllText(Path.Combine(AccountStore.DirectoryPath, "license-api.json")), Json) ??
        throw new InvalidDataException("Lisans sunucusu yapılandırması bulunamadı.");

    /// <summary>
    /// Returns the unprotected PKCS#8 bytes of the device key, and the caller must wipe them. The
    /// constructor does this in its finally block.
    /// </summary>
    private static byte[] ReadDeviceKey()
    {
        Directory.CreateDirectory(AccountStore.DirectoryPath);
        var keyPath = Path.Combine(AccountStore.DirectoryPath, "license-device-key.dat");
        using var generated = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        // On first run, a new P-256 key is written protected. When the file already exists, the
        // generated key goes unused.
        if (!File.Exists(keyPath))
        {
            var privateKeyData = generated.ExportPkcs8PrivateKey();
            try
            {
                // With CurrentUser scope, only the same Windows user can unprotect the file.
                var protectedKey = ProtectedData.Protect(privateKeyData, null, DataProtectionScope.CurrentUser);
                try
                {
                    // CreateNew fails if another process wrote the file first. That IOException is
                    // swallowed only when the file now exists, and the read below then picks up
                    // the other process's key.
                    using var stream = new FileStream(keyPath, FileMode.CreateNew, FileAccess.Write, FileShare.None);
                    stream.Write(protectedKey);
                }
                catch (IOException) when (File.Exists(keyPath))
                {
                }
            }
            finally
            {
                CryptographicOperations.ZeroMemory(privateKeyData);
            }
        }

        // The key is always read back from disk, so all callers end up with the one key stored in
        // the file, even after losing a creation race.
        return ProtectedData.Unprotect(File.ReadAllBytes(keyPath), null, DataProtectionScope.CurrentUser);
    }

    internal LicenseApiClient(LicenseApiConfiguration config, byte[] privateKey)
    {
        // The caller hands over the key bytes; they are wiped whether or not the client comes up.
        try
        {
            if (!Uri.TryCreate(config.Url, UriKind.Absolute, out var uri) || uri.Scheme != "https" ||
                uri.UserInfo.Length != 0 || uri.AbsolutePath != "/" || uri.Query.Length != 0 || uri.Fragment.Length != 0)
            {
                throw new InvalidDataException("Lisans sunucusu HTTPS adresi geçersiz.");
            }

            // A blank pin means normal certificate validation. A pin that is not hex, or has an
            // odd length, makes FromHexString throw a FormatException.
            byte[]? pin = string.IsNullOrWhiteSpace(config.CertificateSha256)
                ? null
                : Convert.FromHexString(config.CertificateSha256);
            // The pin must decode to exactly 32 bytes, the length of a SHA-256 digest.
            if (pin is not null && pin.Length != SHA256.HashSizeInBytes)
                throw new InvalidDataException("Lisans sunucusu sertifikası geçersiz.");
            // Redirects are off, so every request stays on the configured host. Cookies are off,
            // since requests are authenticated by the signed proof.
            var handler = new HttpClientHandler
            {
                AllowAutoRedirect = false,
                UseCookies = false,
                ServerCertificateCustomValidationCallback = (_, cert, _, errors) =>
                {
                    // A missing certificate or a host-name mismatch is rejected whether or not a
                    // pin is set.
                    if (cert is null || errors.HasFlag(SslPolicyErrors.RemoteCertificateNotAvailable) ||
                        errors.HasFlag(SslPolicyErrors.RemoteCertificateNameMismatch))
                    {
                        return false;
                    }

                    // Without a pin, platform validation must report no errors at all. With a pin,
                    // chain errors no longer decide the result.
                    if (pin is null) return errors == SslPolicyErrors.None;
                    // The certificate must be inside its validity dates and its raw DER hash must
                    // match the pin. The comparison runs in fixed time.
                    return DateTime.UtcNow >= cert.NotBefore.ToUniversalTime() &&
                        DateTime.UtcNow <= cert.NotAfter.ToUniversalTime() &&
                        CryptographicOperations.FixedTimeEquals(pin,
                            SHA256.HashData(cert.RawData));
                }
            };
            // Send's own 8- or 40-second deadline fires before this 45-second timeout. GetAsync
            // and PostAsJsonAsync buffer the whole body, so a response over 4 MiB fails the call.
            http = new HttpClient(handler)
            {
                BaseAddress = uri,
                Timeout = TimeSpan.FromSeconds(45),
                MaxResponseContentBufferSize = 4 * 1024 * 1024
            };
            key = ECDsa.Create();
            key.ImportPkcs8PrivateKey(privateKey, out _);
            // The base64 SubjectPublicKeyInfo is sent and signed with every request, which ties
            // each call to this device key.
            publicKey = Convert.ToBase64String(key.ExportSubjectPublicKeyInfo());
        }
        finally
        {
            CryptographicOperations.ZeroMemory(privateKey);
        }
    }

    /// <summary>
    /// Clears the token and lease first, so a failed login leaves the client signed out. The login
    /// proof is then signed with an empty token.
    /// </summary>
    internal async Task<SessionLease> LoginAsync(string email, string password, CancellationToken ct = default)
    {
        token = "";
        Current = null;
        var started = Stopwatch.GetTimestamp();
        var response = await Send<LoginResponse>("/v1/login",
            new LoginRequest(email, password, Environment.MachineName), ct);
        token = response.Token;
        AcceptLease(response.Lease, started);
        return response.Lease;
    }

    /// <summary>
    /// Keeps the token, but clears Current on any failure, including cancellation, so IsLeaseValid
    /// turns false.
    /// </summary>
    internal async Task<SessionLease> ValidateAsync(CancellationToken ct = default)
    {
        var started = Stopwatch.GetTimestamp();
        try
        {
            var lease = await Send<SessionLease>("/v1/session", new { }, ct);
            AcceptLease(lease, started);
            return lease;
        }
        catch
        {
            Current = null;
            throw;
        }
    }

    /// <summary>
    /// Rejects a lease whose ValidForSeconds is not finite or lies outside (0, 60]. It also rejects
    /// one whose user is not "owner" and carries no License.
    /// </summary>
    private void AcceptLease(SessionLease lease, long started)
    {
        // Dispose may have run while the request was awaited. Stopping here keeps a lease from
        // being stored on a disposed client.
        if (Volatile.Read(ref disposed) != 0) throw new OperationCanceledException();
        if (!double.IsFinite(lease.ValidForSeconds) || lease.ValidForSeconds is <= 0 or > 60 ||
            lease.User.Role != "owner" && lease.License is null)
        {
            throw new LicenseApiException("invalid_lease", "Lisans doğrulanamadı.");
        }

        Current = lease;
        leaseStarted = started;
        leaseSeconds = lease.ValidForSeconds;
        // Because leaseStarted comes from before the request, a lease of 10 seconds whose round
        // trip took 12 seconds is already expired. It is then dropped and reported as
        // "expired_lease".
        if (!IsLeaseValid)
        {
            Current = null;
            throw new LicenseApiException("expired_lease", "Lisans doğrulamasının süresi doldu. Tekrar deneyin.");
        }
    }

    internal Task<SupplierCatalogResponse> SupplierCatalogAsync(CancellationToken ct = default)
        => Send<SupplierCatalogResponse>("/v1/suppliers/catalog", new { }, ct);

    internal Task<NativeSupplierRelease[]> NativeSuppliersAsync(CancellationToken ct = default)
        => Send<NativeSupplierRelease[]>("/v1/admin/suppliers/native", new { }, ct);

    internal Task<NativeSupplierRelease> PublishNativeSupplierAsync(
        NativeSupplierPublish input, CancellationToken ct = default)
        => Send<NativeSupplierRelease>("/v1/admin/suppliers/native-publish", input, ct);

    internal Task<JsonElement> RequestSupplierAsync(
        SupplierRequestInput input, CancellationToken ct)
        => Send<JsonElement>("/v1/suppliers/request", input, ct);

    internal Task<JsonElement> PublishSupplierAsync(
        SharedSupplierProfile profile, CancellationToken ct)
        => Send<JsonElement>("/v1/admin/suppliers/publish", profile, ct);

    internal Task<JsonElement> SubmitSupplierAsync(SharedSupplierProfile profile, CancellationToken ct)
        => Send<JsonElement>("/v1/suppliers/submit", profile, ct);

    internal Task<SupplierSupportRequest[]> SupplierRequestsAsync(CancellationToken ct)
        => Send<SupplierSupportRequest[]>("/v1/admin/suppliers/requests", new { }, ct);

    internal Task<JsonElement> EnableSupplierTrainingAsync(SupplierSupportInput input, CancellationToken ct)
        => Send<JsonElement>("/v1/admin/suppliers/enable", input, ct);

    internal Task<SharedSupplierProfile> SupplierDraftAsync(
        SupplierSupportInput input, CancellationToken ct)
        => Send<SharedSupplierProfile>("/v1/admin/suppliers/draft", input, ct);

    /// <summary>
    /// The lease is revalidated first. If that fails, ValidateAsync throws and the capture is never
    /// sent.
    /// </summary>
    internal async Task<SupplierCaptureReceipt> SubmitCaptureAsync(
        SupplierCaptureSubmission input, CancellationToken ct = default)
    {
        await ValidateAsync(ct);
        return await Send<SupplierCaptureReceipt>("/v1/suppliers/capture", input, ct);
    }

    internal Task<SupplierCaptureInfo[]> CapturesAsync(CancellationToken ct = default)
        => Send<SupplierCaptureInfo[]>("/v1/admin/suppliers/captures", new { }, ct);

    internal Task<SupplierCaptureDownload> DownloadCaptureAsync(
        Guid id, CancellationToken ct = default)
        => Send<SupplierCaptureDownload>("/v1/admin/suppliers/capture-download",
            new SupplierCaptureId(id), ct);

    internal Task<JsonElement> ReviewCaptureAsync(
        SupplierCaptureReview input, CancellationToken ct = default)
        => Send<JsonElement>("/v1/admin/suppliers/capture-review", input, ct);

    internal Task<JsonElement> DeleteCaptureAsync(Guid id, CancellationToken ct = default)
        => Send<JsonElement>("/v1/admin/suppliers/capture-delete",
            new SupplierCaptureId(id), ct);

    internal Task<JsonElement> CaptureProfileAsync(
        SupplierCaptureProfile input, CancellationToken ct = default)
        => Send<JsonElement>("/v1/admin/suppliers/capture-profile", input, ct);

    /// <summary>
    /// When no hash is supplied, the draft is fetched and serialized with the same Json options.
    /// Its SHA-256 is sent as uppercase hex, and the two steps are separate signed calls.
    /// </summary>
    internal async Task<JsonElement> InstallSupplierAsync(
        SupplierSupportInput input, CancellationToken ct = default)
    {
        if (input.ExpectedSha256 is null)
        {
            var reviewed = await SupplierDraftAsync(input, ct);
            input = input with
            {
                ExpectedSha256 = Convert.ToHexString(SHA256.HashData(JsonSerializer.SerializeToUtf8Bytes(reviewed, Json)))
            };
        }

        return await Send<JsonElement>("/v1/admin/suppliers/install", input, ct);
    }

    internal Task<JsonElement> SupplierHistoryAsync(CancellationToken ct = default)
        => Send<JsonElement>("/v1/admin/suppliers/history", new { }, ct);

    /// <summary>
    /// The anonymous object serializes as {"key":…,"revision":…} under the camelCase options.
    /// </summary>
    internal Task<JsonElement> RollbackSupplierAsync(
        string key, int revision, CancellationToken ct = default)
        => Send<JsonElement>("/v1/admin/suppliers/rollback", new { key, revision }, ct);

    internal Task<CustomerInfo[]> CustomersAsync(CancellationToken ct = default)
        => Send<CustomerInfo[]>("/v1/admin/customers", new { }, ct);

    internal Task<LicenseRequestReceipt> RequestLicenseAsync(
        NewLicenseRequest request, CancellationToken ct = default)
        => Send<LicenseRequestReceipt>("/v1/license-requests", request, ct);

    /// <summary>
    /// Checks the request locally. An invalid request throws synchronously, before any task exists,
    /// as a 400 HttpRequestException with no server call.
    /// </summary>
    internal Task<LicenseRequestReceipt> SubmitRequestAsync(
        LicenseRequestSubmission submission, CancellationToken ct = default)
    {
        var request = submission.ToRequest();
        return request.ValidationError() is { } error
            ? throw new HttpRequestException(error, null, HttpStatusCode.BadRequest)
            : RequestLicenseAsync(request, ct);
    }

    internal Task<LicenseRequestInfo[]> LicenseRequestsAsync(CancellationToken ct = default)
        => Send<LicenseRequestInfo[]>("/v1/admin/license-requests", new { }, ct);

    internal Task<JsonElement> SaveCustomerAsync(
        SaveCustomerRequest request, CancellationToken ct = default)
        => Send<JsonElement>("/v1/admin/save", request, ct);

    internal Task<DeviceInfo[]> DevicesAsync(Guid user, CancellationToken ct = default)
        => Send<DeviceInfo[]>("/v1/admin/devices", new DevicesRequest(user), ct);

    /// <summary>
    /// Revoke and restore send the same request shape and differ only in the fixed reason text.
    /// </summary>
    internal Task<JsonElement> RevokeDeviceAsync(Guid device, CancellationToken ct = default)
        => Send<JsonElement>("/v1/admin/revoke-device",
            new RevokeDeviceRequest(device, "Sahip panelinden erişim kaldırıldı."), ct);

    internal Task<JsonElement> RestoreDeviceAsync(Guid device, CancellationToken ct = default)
        => Send<JsonElement>("/v1/admin/restore-device",
            new RevokeDeviceRequest(device, "Sahip panelinden erişim açıldı."), ct);

    /// <summary>
    /// The server logout runs only with a token. Local state is cleared even when that call fails
    /// or is cancelled.
    /// </summary>
    internal async Task LogoutAsync(CancellationToken ct = default)
    {
        try
        {
            if (token.Length > 0) await Send<JsonElement>("/v1/logout", new { }, ct);
        }
        finally
        {
            token = "";
            Current = null;
        }
    }

    private async Task<T> Send<T>(string path, object payload, CancellationToken ct)
    {
        ObjectDisposedException.ThrowIf(Volatile.Read(ref disposed) != 0, this);
        // Waiting for the semaphore uses only the caller's token, so time spent queued does not
        // count against the deadline created next.
        await calls.WaitAsync(ct);
        using var deadline = CancellationTokenSource.CreateLinkedTokenSource(ct);
        // Capture uploads get 40 seconds and every other call gets 8. One deadline covers both the
        // challenge and the post.
        deadline.CancelAfter(TimeSpan.FromSeconds(path == "/v1/suppliers/capture" ? 40 : 8));
        ct = deadline.Token;
        try
        {
            // Checks disposal again, because Dispose may have run while this call was queued.
            ObjectDisposedException.ThrowIf(Volatile.Read(ref disposed) != 0, this);
            // Each call fetches a new challenge. The signature covers the ProofContext text built
            // from the path, challenge, token, public key and payload.
            using var challengeReply = await http.GetAsync("/v1/challenge", ct);
            await Check(challengeReply, ct);
            var challenge = await challengeReply.Content.ReadFromJsonAsync<ChallengeResponse>(Json, ct) ??
                            throw new InvalidDataException("Sunucu yanıtı alınamadı.");
            // The payload is serialized once, and that exact string is both signed and sent. Any
            // change in serialization would otherwise break the signature.
            var signedPayload = JsonSerializer.Serialize(payload, Json);
            var proof = new ProofContext(path, challenge.Challenge, token, publicKey, signedPayload);
            var signatureBytes = key.SignData(Encoding.UTF8.GetBytes(proof.ToString()),
                HashAlgorithmName.SHA256);
            var signature = Convert.ToBase64String(signatureBytes);
            var request = new ApiProof(challenge.Challenge, token, publicKey, signedPayload, signature);
            using var response = await http.PostAsJsonAsync(path, request, Json, ct);
            await Check(response, ct);
            // A JSON null body is treated as an invalid response.
            return await response.Content.ReadFromJsonAsync<T>(Json, ct) ??
                   throw new InvalidDataException("Sunucu yanıtı geçersiz.");
        }
        finally
        {
            // The semaphore is released even on failure or timeout, so the next queued call and
            // ReleaseResources can proceed.
            calls.Release();
        }
    }

    /// <summary>
    /// Turns any non-success status into a LicenseApiException. The server's code and message are
    /// used when the body parses as ApiError.
    /// </summary>
    private static async Task Check(HttpResponseMessage response, CancellationToken ct)
    {
        if (response.IsSuccessStatusCode) return;
        ApiError? error = null;
        try
        {
            error = await response.Content.ReadFromJsonAsync<ApiError>(Json, ct);
        }
        catch (JsonException)
        {
            // The transport, proxy, or service returned non-JSON data. Preserve
            // the stable error category so callers retain their normal recovery
            // path and do not attempt to parse an unknown body as a license.
        }

        // A 429 becomes the generic "rate_limit", unless the server reported "capture_quota",
        // whose own code and message pass through.
        if (response.StatusCode == HttpStatusCode.TooManyRequests && error?.Code != "capture_quota")
            throw new LicenseApiException("rate_limit",
                "Çok fazla deneme yapıldı. Bir dakika bekleyip tekrar deneyin.");

        // When the body was empty or not JSON, this falls back to "unavailable" with a generic
        // message.
        throw new LicenseApiException(error?.Code ?? "unavailable",
            error?.Message ?? "Lisans hizmetine ulaşılamadı. Lütfen tekrar deneyin.");
    }

    /// <summary>
    /// Interlocked.Exchange makes repeat calls no-ops. Current is cleared at once, while the
    /// cleanup runs in the background without being awaited.
    /// </summary>
    public void Dispose()
    {
        if (Interlocked.Exchange(ref disposed, 1) != 0) return;
        Current = null;
        _ = ReleaseResources();
    }

    /// <summary>
    /// Waits without cancellation until any running Send releases the semaphore, so the HTTP client
    /// and key are never disposed under a live request.
    /// </summary>
    private async Task ReleaseResources()
    {
        await calls.WaitAsync();
        try
        {
            token = "";
            http.Dispose();
            key.Dispose();
        }
        finally
        {
            calls.Release();
        }
    }
}
