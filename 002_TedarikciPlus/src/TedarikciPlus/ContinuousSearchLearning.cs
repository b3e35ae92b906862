/*
 * Collects supplier search results, pattern evidence and user feedback into an outbox of files,
 * which a background worker sends on while keeping a snapshot of shared search memory fresh. One
 * constructor talks to PostgreSQL directly through a data source; the other goes through the
 * license API client, where feedback is queued as files instead of written at once. Staging work
 * is chained on one task under stagingLock so files are written in order, and SignalWorker wakes
 * the loop early. Current serves the snapshot only while it is under a minute old. Close stops
 * staging, cancels the worker and waits briefly for pending writes.
 */
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Npgsql;
using TedarikciPlus.Licensing;

namespace TedarikciPlus;

internal sealed partial class ContinuousSearchLearning
{
    private sealed record SearchSnapshot(
        PostgresSearchMemory.Snapshot Memory, DateTimeOffset Loaded);

    private readonly string directory;
    private readonly NpgsqlDataSource? source;
    private readonly PostgresSearchMemory memory;
    private readonly Task worker;
    /// <summary>
    /// Replaced whole and read through Volatile so readers never see a half-built snapshot.
    /// </summary>
    private SearchSnapshot? snapshot;
    private bool closing;
    private static readonly TimeSpan RefreshInterval = TimeSpan.FromSeconds(20);
    private readonly CancellationTokenSource stop = new();
    /// <summary>
    /// Capacity one, so many signals collapse into a single wake-up.
    /// </summary>
    private readonly SemaphoreSlim wake = new(0, 1);
    private readonly SemaphoreSlim snapshotRefresh = new(1, 1);
    private readonly object stagingLock = new();
    private Task staging = Task.CompletedTask;

    private ContinuousSearchLearning(string directory, NpgsqlDataSource source)
    {
        this.directory = directory;
        this.source = source;
        memory = new PostgresSearchMemory(source);
        worker = Task.Run(RunAsync);
    }

    private ContinuousSearchLearning(string directory, LicenseApiClient client)
    {
        this.directory = directory;
        memory = new PostgresSearchMemory(client);
        worker = Task.Run(RunAsync);
    }

    /// <summary>
    /// Each licensed user gets a separate outbox directory keyed by the user id.
    /// </summary>
    internal static ContinuousSearchLearning Connect(
        string directory, LicenseApiClient client) =>
        new(Path.Combine(directory, "continuous-search-outbox", "api",
            client.Current.User.Id.ToString("N")), client);

    internal static ContinuousSearchLearning? Connect(string localDirectory)
    {
        try
        {
            string? connection = Environment.GetEnvironmentVariable("CONTINUOUS_SEARCH_POSTGRES");
            if (string.IsNullOrWhiteSpace(connection))
            {
                // Stored encrypted for the current Windows user; the decrypted bytes are zeroed
                // once turned into a string.
                string protectedPath = Path.Combine(localDirectory, "continuous-search-connection.dat");
                if (!File.Exists(protectedPath)) return null;
                byte[] protectedBytes = ProtectedData.Unprotect(
                    File.ReadAllBytes(protectedPath), null, DataProtectionScope.CurrentUser);
                try { connection = Encoding.UTF8.GetString(protectedBytes); }
                finally { CryptographicOperations.ZeroMemory(protectedBytes); }
            }

            var builder = new NpgsqlConnectionStringBuilder(connection!);
            if (string.IsNullOrWhiteSpace(builder.Username)
                || string.IsNullOrWhiteSpace(builder.Database))
                throw new ArgumentException("The dedicated database and tenant role are required.");
            // Short connect timeout and a pool of two keep the background worker light; error
            // details and parameters stay out of logs.
            builder.Timeout = 3;
            builder.CommandTimeout = 15;
            builder.MaxPoolSize = 2;
            builder.IncludeErrorDetail = false;
            builder.LogParameters = false;
            // The outbox name hashes host, port, database and user but not the password, so each
            // target has its own outbox and a password change keeps it.
            string destination = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(JsonSerializer.Serialize(new[]
            {
                builder.Host, builder.Port.ToString(), builder.Database, builder.Username
            }))));
            return new ContinuousSearchLearning(
                Path.Combine(localDirectory, "continuous-search-outbox", destination),
                NpgsqlDataSource.Create(builder.ConnectionString));
        }
        catch (Exception error) when (error is ArgumentException
            or InvalidOperationException or FormatException or IOException
            or UnauthorizedAccessException or CryptographicException)
        {
            Warn(error);
            return null;
        }
    }

    internal SearchResolver Current
    {
        get
        {
            var current = Volatile.Read(ref snapshot);
            // With the 20-second loop the snapshot normally stays fresh; if the worker is stuck in
            // backoff for a minute, lookups fall back to SearchResolver.Empty.
            return current is not null
                && DateTimeOffset.UtcNow - current.Loaded < TimeSpan.FromMinutes(1)
                    ? current.Memory.Resolver : SearchResolver.Empty;
        }
    }

    internal ProductApprovalRecords LoadProductApprovals(string integration) =>
        new([.. Current.Shared.Approvals.Where(approval => approval.Integration == integration)], !SharedAvailable);

    /// <summary>
    /// Unlike Current, this ignores snapshot age.
    /// </summary>
    internal bool SharedAvailable =>
        Volatile.Read(ref snapshot) is { Memory.SharedRevision: > 0 };

    internal Task SaveRejectionAsync(Guid installation, StockSuggestionKey key, bool hide, CancellationToken token)
    {
        if (source is not null)
            return memory.SaveRejectionAsync(installation, key, hide, token);
        // In API mode the rejection is only written to disk; the returned task completes before
        // anything is sent.
        QueueFeedback("rejection", new { installation, key, hide });
        return Task.CompletedTask;
    }

    private void QueueFeedback(string action, object payload)
    {
        // The file name is the SHA-256 of the content, so an identical payload queued twice
        // becomes one file; IO errors here reach the caller.
        byte[] bytes = JsonSerializer.SerializeToUtf8Bytes(new { action, payload },
            new JsonSerializerOptions(JsonSerializerDefaults.Web));
        Save(bytes, Convert.ToHexString(SHA256.HashData(bytes)), ".feedback");
        SignalWorker();
    }

    internal Task<IReadOnlyList<StockReviewItem>> ReadReviewAsync(CancellationToken token) =>
        memory.ReadReviewAsync(token);

    internal async Task SavePatternAsync(SharedStockPattern pattern, bool remove, CancellationToken token)
    {
        await memory.SavePatternAsync(pattern, remove, token);
        await RefreshAsync(token);
        SignalWorker();
    }

    internal async Task<bool> SaveProductApprovalAsync(
        SharedProductApproval approval, bool remove, CancellationToken token)
    {
        if (source is null)
        {
            QueueFeedback("approval", new { approval, remove });
            // Reports true without knowing whether the approval changed anything.
            return true;
        }
        bool changed = await memory.SaveProductApprovalAsync(approval, remove, token);
        await RefreshAsync(token);
        SignalWorker();
        return changed;
    }

    internal void EnqueueEvidence(IEnumerable<StockPatternEvidence> items)
    {
        var rows = items.Distinct().ToArray();
        if (rows.Length == 0) return;
        lock (stagingLock)
        {
            if (closing) return;
            // Appended to the staging chain so writes happen in call order off the caller's
            // thread; TaskContinuationOptions.None runs each step even if an earlier one faulted.
            staging = staging.ContinueWith(_ =>
            {
                try
                {
                    byte[] bytes = JsonSerializer.SerializeToUtf8Bytes(rows);
                    Save(bytes, Convert.ToHexString(SHA256.HashData(bytes)), ".evidence");
                }
                catch (Exception error) when (error is IOException or UnauthorizedAccessException
                    or JsonException) { Warn(error); }
                finally { SignalWorker(); }
            }, CancellationToken.None, TaskContinuationOptions.None, TaskScheduler.Default);
        }
    }

    internal void Enqueue(IReadOnlyList<SupplierSearch.Outcome> results)
    {
        // The timestamp is taken at call time; the results list itself is read later when the
        // staged step runs.
        DateTimeOffset seen = DateTimeOffset.UtcNow;
        lock (stagingLock)
        {
            if (closing) return;
            staging = staging.ContinueWith(_ => Stage(results, seen), CancellationToken.None,
                TaskContinuationOptions.None, TaskScheduler.Default);
        }
    }

    private void Stage(IReadOnlyList<SupplierSearch.Outcome> results, DateTimeOffset seen)
    {
        try
        {
            foreach (var outcome in results)
            {
                if (!outcome.Result.Completed || outcome.Result.Offers.Count == 0) continue;
                string? integration = SearchResolver.IntegrationKey(outcome.Account.PortalUrl);
                if (integration is null) continue;
                var observations = outcome.Result.Offers
                    .Select(offer => ProductObservation.Create(
                        integration, offer, seen))
                    .OfType<ProductObservation>();
                // At most 250 observations per file.
                foreach (var chunk in observations.Chunk(250)) SaveObservations(chunk);
            }
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException
            or JsonException) { Warn(error); }
        finally { SignalWorker(); }
    }

    private void SignalWorker()
    {
        // Releasing only at count zero avoids SemaphoreFullException; the lock makes the check and
        // release one step.
        lock (stagingLock) if (wake.CurrentCount == 0) wake.Release();
    }
    private void SaveObservations(ProductObservation[] observations)
    {
        // The name depends only on the sorted, distinct integration-plus-fingerprint set, so a
        // later chunk with the same products is dropped while the earlier file exists.
        string digest = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(string.Concat(
            observations
                .Select(item => item.Integration + item.Fingerprint)
                .Distinct()
                .Order(StringComparer.Ordinal)))));
        Save(JsonSerializer.SerializeToUtf8Bytes(observations), digest, ".pending");
    }

    private void Save(byte[] bytes, string digest, string extension)
    {
        Directory.CreateDirectory(directory);
        string path = Path.Combine(directory, digest + extension);
        if (File.Exists(path)) return;
        // Writing to a unique temporary file, flushing to disk, then moving means the worker,
        // which lists only final extensions, never sees a partial file.
        string temporaryFile = Path.Combine(directory, Guid.NewGuid().ToString("N") + ".tmp");
        try
        {
            using (var stream = new FileStream(
                temporaryFile, FileMode.CreateNew, FileAccess.Write))
            {
                stream.Write(bytes);
                stream.Flush(true);
            }
            try { File.Move(temporaryFile, path); }
            catch (IOException) when (File.Exists(path)) { }
        }
        finally { File.Delete(temporaryFile); }
    }

    private async Task RefreshAsync(CancellationToken token)
    {
        await snapshotRefresh.WaitAsync(token);
        try
        {
            // The previous snapshot is handed to ReadAsync, and the new one is stamped with the
            // current time.
            var loaded = await memory.ReadAsync(Volatile.Read(ref snapshot)?.Memory, token);
            Volatile.Write(ref snapshot, new SearchSnapshot(loaded, DateTimeOffset.UtcNow));
        }
        finally { snapshotRefresh.Release(); }
    }

    private async Task RunAsync()
    {
        TimeSpan retryDelay = TimeSpan.FromSeconds(2);
        var token = stop.Token;
        try
        {
            while (true)
            {
                token.ThrowIfCancellationRequested();
                try
                {
                    await RefreshAsync(token);
                    if (Directory.Exists(directory))
                    {
                        // Feedback goes first, then observations; evidence waits until the shared
                        // snapshot has a positive revision.
                        foreach (string file in Directory.EnumerateFiles(directory, "*.feedback"))
                            await SendAsync(file, token);
                        foreach (string file in Directory.EnumerateFiles(directory, "*.pending"))
                            await SendAsync(file, token);
                        if (SharedAvailable)
                            foreach (string file in Directory.EnumerateFiles(directory, "*.evidence"))
                                await SendAsync(file, token);
                    }
                    await RefreshAsync(token);
                    retryDelay = TimeSpan.FromSeconds(2);
                    // Sleeps until SignalWorker releases the semaphore or 20 seconds pass,
                    // whichever is first.
                    await wake.WaitAsync(RefreshInterval, token);
                }
                catch (Exception error) when (error is NpgsqlException or TimeoutException
                    or IOException or UnauthorizedAccessException or LicenseApiException
                    or HttpRequestException)
                {
                    Warn(error);
                    await Task.Delay(retryDelay, token);
                    // Backoff doubles from 2 seconds up to 60 and resets after a clean pass; other
                    // exception types end the worker, and Close logs them.
                    retryDelay = TimeSpan.FromSeconds(Math.Min(60, retryDelay.TotalSeconds * 2));
                }
            }
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested) { }
        finally { if (source is not null) await source.DisposeAsync(); }
    }

    internal void Close()
    {
        Task pending;
        // Setting closing under the lock stops new staging steps from being chained after the last
        // one is captured.
        lock (stagingLock) { closing = true; pending = staging; }
        stop.Cancel();
        // Waits at most two seconds for staged writes; the worker is not awaited, and its
        // continuation disposes the token source.
        try { pending.Wait(TimeSpan.FromSeconds(2)); }
        catch (AggregateException error) { Warn(error); }
        worker.ContinueWith(task =>
        {
            if (task.Exception is not null) Warn(task.Exception);
            stop.Dispose();
        }, TaskScheduler.Default);
    }

    /// <summary>
    /// Logs only the SQL state or exception type name, never the message.
    /// </summary>
    private static void Warn(Exception error) =>
        System.Diagnostics.Trace.TraceWarning(
            "Continuous search learning: {0}",
            error is PostgresException postgres ? postgres.SqlState : error.GetType().Name);
}
