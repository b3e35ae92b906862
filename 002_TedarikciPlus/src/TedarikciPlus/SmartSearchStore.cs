/*
 * Keeps smart search learning (per-strategy counters, candidate evidence and per-query hit counts)
 * in a JSON file and builds a SmartSearchEngine from it plus an optional configuration file.
 * LoadEngine only reads. RecordQueries and Record each read the whole learning document, change it
 * and write it back under one process-wide lock. Writes go to a temporary file that is then moved
 * over the learning file. IO, access and JSON errors are logged as warnings by type name and
 * swallowed, so a missing or damaged file leaves search running with empty learning.
 */
using System.Diagnostics;
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace TedarikciPlus;

internal sealed record SearchCandidate(StrategyKey Key,
    List<SearchEvidence> Evidence)
{
    /// <summary>
    /// Set by AddEvidence when the third piece of evidence arrives; a value read from the file is
    /// only accepted below if it parses as a 32-digit hex Guid.
    /// </summary>
    public string ReviewId { get; set; }
    /// <summary>
    /// True only with exactly three evidence items, each with a non-empty code and brand and a
    /// non-default day, and with no product or day repeated among them.
    /// </summary>
    internal bool ReadyForReview => Guid.TryParseExact(ReviewId, "N", out _)
        && Evidence is { Count: 3 }
        && Evidence.All(item => item?.Product is { Code.Length: > 0, Brand.Length: > 0 }
            && item.Day != default)
        && Evidence.Select(item => item.Product).Distinct().Count() == 3
        && Evidence.Select(item => item.Day).Distinct().Count() == 3;
}

internal sealed record StrategyStatistics(StrategyKey Key,
    long VerifiedHits = 0,
    long WithoutVerifiedHit = 0,
    long Failures = 0);

internal sealed record SearchMeasurement(StrategyKey Key,
    bool Completed,
    bool VerifiedHit,
    StrategyKey Candidate = null,
    ProductIdentity Product = null);

internal sealed class SmartSearchLearning
{
    public int SchemaVersion { get; init; } = 1;

    public List<SearchCandidate> Candidates { get; init; } = [];

    public List<StrategyStatistics> Statistics { get; init; } = [];

    public List<QueryExperience> Queries { get; init; } = [];

    /// <summary>
    /// Ids of attempts already counted, so recording the same outcome twice does not count its
    /// queries twice; trimmed to the newest 4096.
    /// </summary>
    public List<Guid> QueryAttempts { get; init; } = [];
}

internal sealed class SmartSearchStore
{
    /// <summary>
    /// Static, so every store instance in the process takes turns at read-modify-write; it does
    /// nothing about other processes writing the same file.
    /// </summary>
    private static readonly object LearningLock = new();
    private static readonly JsonSerializerOptions Json = new()
    {
        PropertyNameCaseInsensitive = true,
        WriteIndented = true,
        Converters = { new JsonStringEnumConverter() }
    };
    private string directory;
    private readonly string configurationPath;
    private readonly string learningPath;

    public SmartSearchStore(string directory, string configurationDirectory = null)
    {
        this.directory = directory;
        // Only the configuration may live in a separate directory; learning always goes in the
        // main one.
        configurationPath = Path.Combine(configurationDirectory ?? directory, "smart-search.json");
        learningPath = Path.Combine(directory, "smart-search-learning.json");
    }

    /// <summary>
    /// Only a value that bool.TryParse accepts as true turns the feature on; unset or unparsable
    /// values mean off.
    /// </summary>
    internal static bool Enabled => bool.TryParse(
        Environment.GetEnvironmentVariable("SMART_SEARCH_ENABLED"), out bool enabled)
        && enabled;

    internal SmartSearchEngine LoadEngine(SearchResolver resolver = null,
        bool useSearchProfiles = true)
    {
        // With profiles off no configuration file is read at all.
        SmartSearchConfig config = useSearchProfiles ? ReadConfig() : new SmartSearchConfig();
        try
        {
            SmartSearchLearning learning = ReadLearning();
            return new SmartSearchEngine(config,
                learning.Candidates.Where(candidate => candidate != null).ToArray(),
                resolver,
                learning.Queries);
        }
        catch (Exception error) when (IsStorageError(error))
        {
            Warn(error);
            // A damaged learning file still yields a working engine, just without candidates or
            // query history.
            return new SmartSearchEngine(config, null, resolver);
        }
    }

    internal void RecordQueries(SupplierSearch.Outcome outcome)
    {
        // Outcomes without stock, or whose user input is empty or over 128 characters, are not
        // learned from.
        if (outcome.Stock is not { Plan.UserInput.Length: >= 1 and <= 128 } stock)
            return;
        lock (LearningLock)
        {
            try
            {
                SmartSearchLearning learning = ReadLearning();
                foreach (SearchQueryAttempt attempt in stock.QueryAttempts.Where(
                    attempt => attempt.Completed))
                {
                    // The id is stored before counting, so a duplicate attempt id is skipped even
                    // within one outcome.
                    if (learning.QueryAttempts.Contains(attempt.Id))
                        continue;
                    learning.QueryAttempts.Add(attempt.Id);
                    string input = SmartProductCode.Normalize(stock.Plan.UserInput);
                    ProductIdentity product = stock.Plan.Product;
                    // One entry per scope, product, normalized input and query text.
                    int index = learning.Queries.FindIndex(q => q.Scope == stock.Plan.Scope
                        && q.Product == product && q.UserInput == input
                        && q.Query == attempt.Query);
                    QueryExperience current = index < 0 ? new(stock.Plan.Scope,
                        product,
                        input, attempt.Query, 0, 0, DateTimeOffset.UtcNow) : learning.Queries[index];
                    // A verified hit adds 1 to VerifiedHits, anything else adds 1 to
                    // WithoutVerifiedHit; the timestamp is refreshed either way.
                    current = current with
                    {
                        VerifiedHits = current.VerifiedHits
                            + (attempt.VerifiedHit ? 1 : 0),
                        WithoutVerifiedHit = current.WithoutVerifiedHit
                            + (!attempt.VerifiedHit ? 1 : 0),
                        Updated = DateTimeOffset.UtcNow
                    };
                    if (index < 0)
                        learning.Queries.Add(current);
                    else
                        learning.Queries[index] = current;
                }
                // Trims by list position, not by Updated: with 1030 entries the first 6 are
                // removed, and an entry updated in place keeps its early position.
                if (learning.Queries.Count > 1024)
                    learning.Queries.RemoveRange(0, learning.Queries.Count - 1024);
                if (learning.QueryAttempts.Count > 4096)
                    learning.QueryAttempts.RemoveRange(0,
                        learning.QueryAttempts.Count - 4096);
                // The file is rewritten even when every attempt was skipped.
                WriteLearning(learning);
            }
            catch (Exception error) when (IsStorageError(error))
            {
                Warn(error);
            }
        }
    }

    internal void Record(IReadOnlyList<SearchMeasurement> measurements, DateOnly day)
    {
        if (measurements.Count == 0) return;
        lock (LearningLock)
        {
            try
            {
                SmartSearchLearning learning = ReadLearning();
                foreach (SearchMeasurement measurement in measurements)
                {
                    int index = learning.Statistics.FindIndex(item =>
                        item?.Key == measurement.Key);
                    StrategyStatistics current = index < 0
                        ? new(measurement.Key)
                        : learning.Statistics[index];
                    // Arm order matters: an incomplete measurement counts as a failure even if
                    // VerifiedHit is set.
                    current = measurement switch
                    {
                        { Completed: false } => current with
                        {
                            Failures = current.Failures + 1
                        },
                        { VerifiedHit: true } => current with
                        {
                            VerifiedHits = current.VerifiedHits + 1
                        },
                        _ => current with { WithoutVerifiedHit = current.WithoutVerifiedHit + 1 }
                    };
                    // Past 512 strategies new keys are not stored, but existing ones keep
                    // counting.
                    if (index >= 0)
                        learning.Statistics[index] = current;
                    else if (learning.Statistics.Count < 512)
                        learning.Statistics.Add(current);
                    // Evidence needs a completed, verified measurement that names both a candidate
                    // key and a product.
                    if (measurement is { Completed: true, VerifiedHit: true, Candidate: { } key,
                        Product: { } product })
                        AddEvidence(learning, key, new(product, day));
                }
                WriteLearning(learning);
            }
            catch (Exception error) when (IsStorageError(error))
            {
                Warn(error);
            }
        }
    }

    private static void AddEvidence(SmartSearchLearning learning,
        StrategyKey key, SearchEvidence evidence)
    {
        SearchCandidate candidate = learning.Candidates.Find(item => item?.Key == key);
        if (candidate == null)
        {
            // Past 256 candidates, evidence for new keys is dropped.
            if (learning.Candidates.Count < 256)
                learning.Candidates.Add(new(key, [evidence]));
            return;
        }
        List<SearchEvidence> evidences = candidate.Evidence;
        // Evidence is only added while there are fewer than three items and neither its product
        // nor its day is already present; the same product seen on a new day is rejected.
        if (evidences is { Count: < 3 } && !evidences.Any(item => item?.Product == evidence.Product
            || item?.Day == evidence.Day))
        {
            evidences.Add(evidence);
            if (evidences.Count == 3)
                candidate.ReviewId = Guid.NewGuid().ToString("N");
        }
    }

    private SmartSearchConfig ReadConfig()
    {
        try
        {
            SmartSearchConfig configuration = Read<SmartSearchConfig>(configurationPath);
            // A missing file gives defaults; a version other than 1 throws here and is caught
            // below, which also gives defaults.
            return configuration is null ? new SmartSearchConfig()
                : configuration.SchemaVersion == 1 ? configuration
                : throw new JsonException("Unknown smart search configuration version.");
        }
        catch (Exception error) when (IsStorageError(error))
        {
            Warn(error);
            return new();
        }
    }

    private SmartSearchLearning ReadLearning()
    {
        SmartSearchLearning learning = Read<SmartSearchLearning>(learningPath);
        if (learning is null)
            return new();
        // Any unknown version or null list or field is raised as JsonException, so callers handle
        // it like any other storage error; in Record and RecordQueries this means nothing is
        // written.
        if (learning.SchemaVersion != 1 || learning.Candidates is null
            || learning.Statistics is null || learning.Queries is null
            || learning.QueryAttempts is null || !learning.Queries.All(q => q is { Product: {
                Brand: not null, Code: not null }, Scope: not null, Query: not null,
                    UserInput: not null, VerifiedHits: >= 0, WithoutVerifiedHit: >= 0 }))
            throw new JsonException("Unknown smart search learning schema.");
        return learning;
    }

    /// <summary>
    /// Returns null only for a missing file or directory; a document that deserializes to null
    /// throws instead.
    /// </summary>
    private static T Read<T>(string path) where T : class
    {
        try
        {
            using FileStream stream = File.Open(path,
                FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Delete);
            return JsonSerializer.Deserialize<T>(stream, Json)
                ?? throw new JsonException("Empty smart search document.");
        }
        catch (Exception error) when (error is FileNotFoundException
            or DirectoryNotFoundException)
        {
            return null;
        }
    }

    private void WriteLearning(SmartSearchLearning learning)
    {
        Directory.CreateDirectory(directory);
        // A fresh Guid per write keeps concurrent writers from sharing a temporary file.
        string temporary = learningPath + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            using (FileStream stream = File.Create(temporary))
            {
                JsonSerializer.Serialize(stream, learning, Json);
                // Flushes to disk before the move, so the file that gets moved into place is
                // complete.
                stream.Flush(true);
            }
            File.Move(temporary, learningPath, true);
        }
        finally
        {
            // After a successful move the temporary path is gone and this does nothing; after a
            // failure it removes the leftover file.
            File.Delete(temporary);
        }
    }

    /// <summary>
    /// Other exceptions are not caught and reach the caller.
    /// </summary>
    private static bool IsStorageError(Exception error) => error is IOException
        or UnauthorizedAccessException or JsonException;

    /// <summary>
    /// Only the exception type name is logged, not its message or paths.
    /// </summary>
    private static void Warn(Exception error) => Trace.TraceWarning(
        "Smart search storage: {0}", error.GetType().Name);
}
