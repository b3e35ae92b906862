/*
 * Searches the supplier accounts for one part reference, one task per account, and returns the
 * outcomes in the accounts' order. Each account is either answered at once with a status-only
 * result (not ready, or its integration is already taken), run through an agreed stock-search plan
 * by RunStockAsync, or sent as a plain search by RunPlainAsync. Both search paths are timed and
 * reported through onCompleted. SupplierSearchGate keeps shared per-integration state for these
 * searches, and each successful TryStart is paired with a Finish. DynamicConcurrency runs indexed
 * jobs under a concurrency limit, and SupplierSearchGuard holds one display condition.
 */
using System.Diagnostics;

namespace TedarikciPlus;

// Pure orchestration behind the supplier portal search popup. Each eligible
// account is resolved on its own integration -- a stock search for the part
// when that integration has an agreed strategy, otherwise a plain code search
// -- so one portal's latency or layout never delays or affects the others.
// Outcomes are reported in the caller's account order, deliberately not
// fastest-first, so rows do not visibly reorder while searches are in flight.
internal static class SupplierSearch
{
    // `gate` paces and serialises searches per integration; callers that pass
    // none search ungated.
    internal static Task<Outcome[]> RunAsync(
        IEnumerable<SupplierAccount> accounts,
        string reference,
        OfferSearchMode mode,
        SmartSearchEngine? engine,
        Func<SupplierAccount, bool> canSearch,
        Func<SupplierAccount, string, CancellationToken, Task<B2bPortalSearch.Result>> run,
        CancellationToken cancellation,
        SupplierSearchGate? gate = null,
        Action<Outcome>? onCompleted = null,
        Func<StockSuggestionKey, bool>? isRejected = null)
    {
        // Only the Select lambda adds to this set, and Task.WhenAll calls that lambda for one
        // account after another while it enumerates. The first account of each scope therefore
        // claims it.
        var integrations = new HashSet<string>(StringComparer.Ordinal);
        // Task.WhenAll puts results in the accounts' order, whatever order the tasks finish in.
        return Task.WhenAll(
            accounts.Select(account =>
            {
                if (!canSearch(account))
                {
                    // Accounts rejected here take no scope and never call run. They are also not
                    // timed and are not reported through onCompleted.
                    return Task.FromResult(new Outcome(account, null,
                        new B2bPortalSearch.Result("Bu portal ürünü sorgulamaya hazır değil.", [])));
                }

                // The two keys come from different resolvers, and scope prefers the gate's key.
                // With an engine and a gate, scope is hostKey; with only an engine it is
                // integrationKey; with neither it is null and no deduplication happens.
                string? integrationKey = engine is null ? null
                    : SmartSearchEngine.IntegrationKey(account.PortalUrl);
                string? hostKey = gate is null ? null
                    : SearchResolver.IntegrationKey(account.PortalUrl);
                string? scope = hostKey ?? integrationKey;

                // Two accounts of one integration are searched only once.
                if (scope is not null && !integrations.Add(scope))
                    return Task.FromResult(new Outcome(account, null,
                        new B2bPortalSearch.Result(
                            "Bu portal için başka bir hesapla arama yapıldı.", [])));

                // Without an engine the query stays null, and RunPlainAsync falls back to the raw
                // reference text.
                var query = integrationKey is null ? null
                    : engine!.SelectQuery(integrationKey, reference, mode, hostKey);

                if (integrationKey is not null && scope is not null)
                {
                    // A null plan falls through to the plain search. The fresh StockSearch has
                    // nothing attempted, so RunStockAsync starts at the plan's first query and
                    // TryStart is called without the continuing flag.
                    var plan = engine!.PlanStockSearch(integrationKey, scope, reference, mode);
                    if (plan is not null)
                        return MeasureAsync(() => RunStockAsync(account, reference, engine,
                            new StockSearch(plan, [], null, []), run, gate, isRejected, cancellation));
                }

                // No stock strategy: a plain part-code search.
                return MeasureAsync(() => RunPlainAsync(account, query, scope));
            }));

        async Task<Outcome> MeasureAsync(Func<Task<Outcome>> execute)
        {
            // Duration covers the whole execution, including a gate refusal. If execute throws, no
            // callback fires and the exception propagates.
            var started = Stopwatch.StartNew();
            var outcome = await execute();
            outcome = outcome with { Duration = started.Elapsed };
            // The callback fires as each search finishes, before WhenAll completes, so listeners
            // see completion order while the array keeps account order.
            onCompleted?.Invoke(outcome);
            return outcome;
        }

        async Task<Outcome> RunPlainAsync(SupplierAccount account, SupplierQuery? query, string? integration)
        {
            // A refusal returns before the try, so Finish is not called and the gate's active,
            // pause and retry state stays untouched.
            if (gate is not null && integration is not null && !gate.TryStart(integration, account.Id))
                return new Outcome(account, query,
                    new B2bPortalSearch.Result(
                        "Portal sorgusu bekleme süresinde veya zaten çalışıyor.", []));

            bool failed = false;
            try
            {
                // The finally block still releases the gate slot when cancellation is already
                // requested here.
                cancellation.ThrowIfCancellationRequested();
                var result = await run(account, query?.Text ?? reference, cancellation);
                // A response that arrives but is not Completed counts as a failure, which sets the
                // account's retry delay.
                failed = !result.Completed;
                return new Outcome(account, query, result);
            }
            catch (OperationCanceledException) when (cancellation.IsCancellationRequested)
            {
                // Caller cancellation propagates with failed still false, so it does not start a
                // retry delay.
                throw;
            }
            catch (Exception exception) when (exception is not OutOfMemoryException)
            {
                // Any other exception except OutOfMemoryException becomes a status-only outcome.
                // It is marked failed, and only the exception's type name is traced.
                failed = true;
                Trace.TraceWarning("Supplier search: {0}", exception.GetType().Name);
                return new Outcome(account, query,
                    new B2bPortalSearch.Result("Portal araması tamamlanamadı.", []));
            }
            finally
            {
                if (integration is not null)
                    gate?.Finish(integration, account.Id, failed);
            }
        }
    }

    // Finishes the user's stock selection through the strategy already agreed
    // for the integration, in order, without restarting the portal from its
    // first request.
    internal static async Task<Outcome> RunStockAsync(
        SupplierAccount account,
        string reference,
        SmartSearchEngine? engine,
        StockSearch search,
        Func<SupplierAccount, string, CancellationToken, Task<B2bPortalSearch.Result>> run,
        SupplierSearchGate? gate,
        Func<StockSuggestionKey, bool>? isRejected,
        CancellationToken cancellation)
    {
        var plan = search.Plan;
        // A continuation (Attempted not empty) skips the pause between searches. It still waits
        // out the account's retry delay and the one-search-at-a-time rule. A refusal returns the
        // search unchanged so it can be tried again.
        if (gate is not null && !gate.TryStart(plan.Scope, account.Id, search.Attempted.Length != 0))
            return new Outcome(account, null,
                new B2bPortalSearch.Result(
                    "Portal sorgusu bekleme süresinde veya zaten çalışıyor.", []),
                search);

        // These are copies, so the incoming StockSearch is never changed. Example: with three
        // queries and one already attempted, the loop resumes at index 1.
        var attempted = search.Attempted.ToList();
        var queryAttempts = search.QueryAttempts.ToList();
        var collected = search.PreviousOffers.ToList();
        SupplierQuery? query = null;
        bool cancelled = false;
        // If every query was already attempted, the loop is skipped and this Completed result is
        // returned with a null query. Finish then records no failure.
        var result = new B2bPortalSearch.Result(
            "Denenen kodlarla bulunamadı.", []) { Completed = true };
        try
        {
            while (attempted.Count < plan.Queries.Length)
            {
                cancellation.ThrowIfCancellationRequested();
                query = plan.Queries[attempted.Count];
                // The query is recorded before the portal call, so a throwing call still counts as
                // attempted and is not repeated on continuation.
                attempted.Add(query.Text);
                result = await run(account, query.Text, cancellation);

                // An incomplete response stops the search; its remaining
                // queries are not run.
                if (!result.Completed)
                {
                    // The incomplete result stays in `result`, so Finish marks a failure and the
                    // account gets its retry delay.
                    queryAttempts.Add(new SearchQueryAttempt(query.Text, false, false));
                    break;
                }

                // A brand reported by the portal that prefixes the reference
                // refines the base-code query.
                collected.AddRange(result.Offers);
                // Picks the longest brand that the normalised reference starts with, followed by a
                // space or a hyphen. Example: brands "AB" and "AB CD" with reference "AB CD-10"
                // both qualify, and "AB CD" wins.
                var observedBrand = result.Offers
                    .Select(ProductObservation.ReportedBrand)
                    .Distinct(StringComparer.Ordinal)
                    .Where(brand => brand.Length > 0
                        && (SmartProductCode.Normalize(reference).StartsWith(brand + " ", StringComparison.Ordinal)
                            || SmartProductCode.Normalize(reference).StartsWith(brand + "-", StringComparison.Ordinal)))
                    .OrderByDescending(brand => brand.Length)
                    .FirstOrDefault();
                if (observedBrand is not null)
                {
                    var refined = StockCodeShape.Parse(reference, allowCompact: true, knownPrefix: observedBrand);
                    if (refined is not null && refined.Prefix != plan.Input.Prefix)
                    {
                        // The refined plan replaces BaseCode query texts with the refined base
                        // code and removes duplicates by normalised text, keeping the first. It is
                        // used for later iterations and is returned in the StockSearch.
                        plan = plan with
                        {
                            Input = refined,
                            Queries = plan.Queries
                                .Select(item => item.Key.Strategy == SearchStrategy.BaseCode
                                    ? item with { Text = refined.BaseCode }
                                    : item)
                                .DistinctBy(item => SmartProductCode.Normalize(item.Text))
                                .ToArray(),
                        };
                    }
                }

                // Matching looks only at this response's offers with the current plan. The
                // displayed offers are still the whole collected set.
                var match = engine!.FindStockMatch(plan, query, reference, result.Offers);
                queryAttempts.Add(new SearchQueryAttempt(query.Text, true, match is not null));
                if (match is not null)
                    return new Outcome(account, query, WholeSelection(result),
                        new StockSearch(plan, [.. attempted], match, [])
                        {
                            PreviousOffers = collected.ToArray(),
                            QueryAttempts = queryAttempts.ToArray(),
                        });

                // Conflicts are computed over the whole response, not only the
                // kept offers.
                var conflicts = ProductObservation.ConflictingOffers(result.Offers);
                // The first offer of each suggestion key is kept.
                var suggestions = result.Offers
                    .Where(offer =>
                        offer.CodeState == StockCodeState.Available
                        && !conflicts.Contains(offer)
                        // An exact-code match would have been the selection,
                        // and anything whose interpretation disagrees with the
                        // typed spelling is not a candidate for this system.
                        && SharedStockRules.SupportsSpelling(offer, plan.Input)
                        && StockCodeShape.ForBase(offer.Reference,
                            plan.Input.BaseCode, plan.Input.Prefix) is not null
                        && !SharedStockRules.ExactStock(offer, plan.CanonicalQuery))
                    .GroupBy(offer => StockSuggestionKey.Create(plan.Scope, plan.CanonicalQuery, offer))
                    // Reopening never offers a rejected suggestion again.
                    .Where(group => isRejected?.Invoke(group.Key) != true)
                    .Select(group => group.First())
                    .ToArray();
                // Suggestions stop further queries. When queries remain, CanContinue lets the
                // caller resume later by passing this StockSearch back.
                if (suggestions.Length != 0)
                    return new Outcome(account, query, WholeSelection(result),
                        new StockSearch(plan, [.. attempted], null, suggestions)
                        {
                            PreviousOffers = collected.ToArray(),
                            QueryAttempts = queryAttempts.ToArray(),
                        });
            }

            // Reached after every query ran without a match or suggestion, or after the break.
            // Only a completed last response gets the not-found status; an incomplete one keeps
            // the portal's own status.
            if (result.Completed)
                result = result with { Status = "Denenen kodlarla bulunamadı." };
            return new Outcome(account, query, WholeSelection(result),
                new StockSearch(plan, [.. attempted], null, [])
                {
                    PreviousOffers = collected.ToArray(),
                    QueryAttempts = queryAttempts.ToArray(),
                });
        }
        catch (OperationCanceledException) when (cancellation.IsCancellationRequested)
        {
            // The flag keeps the finally block from recording cancellation as a failed search.
            cancelled = true;
            throw;
        }
        catch (Exception exception) when (exception is not OutOfMemoryException)
        {
            Trace.TraceWarning("Supplier stock search: {0}", exception.GetType().Name);
            result = new B2bPortalSearch.Result("Portal araması tamamlanamadı.", []);
            // The failure outcome keeps the attempted queries and the offers collected so far, so
            // partial results can still be shown.
            return new Outcome(account, query, WholeSelection(result),
                new StockSearch(plan, [.. attempted], null, [])
                {
                    PreviousOffers = collected.ToArray(),
                    QueryAttempts = queryAttempts.ToArray(),
                });
        }
        finally
        {
            // Reached only after TryStart succeeded. Failure is judged from the last result, and
            // cancellation never counts as failure.
            gate?.Finish(plan.Scope, account.Id, !result.Completed && !cancelled);
        }
        B2bPortalSearch.Result WholeSelection(B2bPortalSearch.Result latest)
        {
            // Equal offers collapse into one, keeping the latest instance at the first one's
            // position. Example: [A, B, A2] where A2 equals A gives [A2, B].
            var whole = collected
                .GroupBy(offer => offer)
                .Select(group => group.Last())
                .ToArray();
            return latest with { Offers = whole };
        }
    }

    /// <summary>
    /// Query is null for skipped, duplicate or refused accounts and for plain searches without an
    /// engine. Stock is set only on the stock path, and Duration only by MeasureAsync.
    /// </summary>
    internal sealed record Outcome(
        SupplierAccount Account,
        SupplierQuery? Query,
        B2bPortalSearch.Result Result,
        StockSearch? Stock = null)
    {
        internal TimeSpan Duration { get; init; }
    }

    internal sealed record StockSearch(
        StockSearchPlan? Plan, string[] Attempted,
        PartOffer? Match, PartOffer[] Suggestions)
    {
        internal SearchQueryAttempt[] QueryAttempts { get; init; } = [];
        /// <summary>
        /// This relies on Plan being non-null. Example: three queries with two attempted gives
        /// true.
        /// </summary>
        internal bool CanContinue => Attempted.Length < Plan!.Queries.Length;
        internal PartOffer[] PreviousOffers { get; init; } = [];
    }
}

// Coordinates one upstream system: one search at a time, a short pause between
// searches and a retry delay per account after a failed search.
internal sealed class SupplierSearchGate
{
    private readonly TimeProvider time;
    private readonly object sync = new();
    /// <summary>
    /// Holds the integrations with a search currently running.
    /// </summary>
    private readonly HashSet<string> active = new(StringComparer.Ordinal);
    /// <summary>
    /// Holds the earliest time the next new search may start per integration. A missing key gives
    /// the default timestamp, which never blocks.
    /// </summary>
    private readonly Dictionary<string, DateTimeOffset> readyAt = new(StringComparer.Ordinal);
    /// <summary>
    /// Holds a retry time per integration and account, set after a failed search.
    /// </summary>
    private readonly Dictionary<(string Integration, Guid Account), DateTimeOffset> retryAt = new();

    public SupplierSearchGate(TimeProvider? clock = null) { time = clock ?? TimeProvider.System; }

    internal bool TryStart(string integration, Guid account, bool continuing = false)
    {
        lock (sync)
        {
            var now = time.GetUtcNow();
            // All three checks happen under one lock, and Add comes last so a refused call never
            // marks the integration active. Example: after Finish at t, a new search at t+300 ms
            // is refused unless continuing, and passes at t+600 ms.
            return (continuing || now >= readyAt.GetValueOrDefault(integration))
                && now >= retryAt.GetValueOrDefault((integration, account))
                && active.Add(integration);
        }
    }

    internal void Finish(string integration, Guid account, bool failed)
    {
        lock (sync)
        {
            var now = time.GetUtcNow();
            // The 500 ms pause is set after success and after failure alike.
            readyAt[integration] = now.AddMilliseconds(500);
            if (failed)
                retryAt[(integration, account)] = now.AddSeconds(5);
            else
                retryAt.Remove((integration, account));
            active.Remove(integration);
        }
    }
}

// Runs count jobs with at most maxConcurrency at a time; a job starts as soon as a running one ends.
internal static class DynamicConcurrency
{
    internal static async Task ForEachAsync(int count, int maxConcurrency,
        Func<int, CancellationToken, Task> body, CancellationToken cancellation)
    {
        // A maxConcurrency of zero or below is treated as one.
        using var slots = new SemaphoreSlim(Math.Max(1, maxConcurrency));
        var running = new List<Task>(count);
        for (var position = 0; position < count; position++)
        {
            try { await slots.WaitAsync(cancellation); }
            catch (OperationCanceledException) { await Task.WhenAll(running); throw; }
            // The per-iteration copy gives each job its own index.
            var current = position;
            running.Add(Run());
            async Task Run()
            {
                try { await body(current, cancellation); }
                finally { slots.Release(); }
            }
        }
        // A failing job does not stop later jobs from starting, and its exception surfaces here.
        await Task.WhenAll(running);
    }
}

// Decides whether results imported from a portal window may replace the displayed rows.
internal static class SupplierSearchGuard
{
    /// <summary>
    /// Displayed rows are replaced only while the window is visible, no search is busy, and
    /// matching has not invalidated the import.
    /// </summary>
    internal static bool ShouldRefreshResultDisplay(bool invalidatedByMatching, bool busy, bool visible) =>
        visible && !busy && !invalidatedByMatching;
}
