/*
 * Persists product observations, stock-pattern evidence, manual patterns, product approvals and
 * rejections, and loads them back as a SearchResolver snapshot. Each instance works in one of two
 * modes fixed by its constructor. With an NpgsqlDataSource it runs SQL against the
 * continuous_search schema. With a LicenseApiClient the read and write operations forward to a
 * named learning action instead. In API mode, bulk writes go through SendRows, which splits rows
 * into requests limited by row count and by the size estimate from LearningWireSize. Reads compare
 * stored revision counters with the previous Snapshot and return that same object when nothing
 * moved; otherwise they rebuild the resolver from all tables in one consistent read.
 */
using System.Text.Json;
using Npgsql;
using System.Data.Common;
using NpgsqlTypes;
using TedarikciPlus.Licensing;

namespace TedarikciPlus;

/// <summary>
/// Reads and writes the learned search knowledge, either directly in
/// PostgreSQL or through the licence server's learning API. Reads run in one
/// REPEATABLE READ transaction and send their queries as one batch.
/// </summary>
sealed class PostgresSearchMemory
{
    /// <summary>
    /// Holds the resolver from one read plus the two revision counters it was built at. ReadAsync
    /// returns the same Snapshot instance when both counters are unchanged. SharedRevision stays 0
    /// when the database schema is below version 3.
    /// </summary>
    internal sealed record Snapshot(
        SearchResolver Resolver, long Revision, long SharedRevision = 0);

    /// <summary>
    /// Upper bound for the estimated size of one learning API request, as computed by
    /// LearningWireSize. SendRows throws for any single row above it, and starts a new request
    /// before a batch would pass it.
    /// </summary>
    private const int MaximumRequestBytes = 30000;

    /// <summary>
    /// Each constructor assigns only one of source and api. A non-null api selects API mode in
    /// every method that checks it.
    /// </summary>
    private readonly NpgsqlDataSource? source;
    private readonly LicenseApiClient? api;

    // Multi-row upsert from a JSONB recordset; rows keep the newest
    // non-empty details and the widest first/last seen range.
    private const string Upsert =
        """
        INSERT INTO continuous_search.observation AS existing
          (integration, fingerprint, supplier_raw, supplier_code, brand, manufacturer_raw, manufacturer_code,
           brand_code, product_id, gtin, oem, equivalents, category, name_mentions_code, description_mentions_code,
           source, first_seen, last_seen, branded_code_hint)
        SELECT "Integration", "Fingerprint", "SupplierRaw", "SupplierCode", "Brand", "ManufacturerRaw", "ManufacturerCode",
               "BrandCode", "ProductId", "Gtin", "Oem", "Equivalents", "Category", "NameMentionsCode", "DescriptionMentionsCode",
               "Source", "Seen", "Seen", "BrandedCodeHint"
        FROM jsonb_to_recordset($1) AS incoming (
            "Integration" text, "Fingerprint" text, "SupplierRaw" text, "SupplierCode" text, "Brand" text,
            "ManufacturerRaw" text, "ManufacturerCode" text, "BrandCode" text, "ProductId" text, "Gtin" text,
            "Oem" jsonb, "Equivalents" jsonb, "Category" text, "NameMentionsCode" boolean,
            "DescriptionMentionsCode" boolean, "Source" text, "Seen" timestamptz, "BrandedCodeHint" text)
        ORDER BY "Integration", "Fingerprint"
        ON CONFLICT (tenant, integration, fingerprint) DO UPDATE
            SET last_seen = greatest(existing.last_seen, excluded.last_seen),
                first_seen = least(existing.first_seen, excluded.first_seen),
                oem = CASE WHEN excluded.last_seen >= existing.last_seen AND excluded.oem <> '[]'::jsonb
                      THEN excluded.oem ELSE existing.oem END,
                equivalents = CASE WHEN excluded.last_seen >= existing.last_seen AND excluded.equivalents <> '[]'::jsonb
                              THEN excluded.equivalents ELSE existing.equivalents END,
                category = CASE WHEN excluded.last_seen >= existing.last_seen AND excluded.category <> ''
                           THEN excluded.category ELSE existing.category END,
                name_mentions_code = existing.name_mentions_code OR excluded.name_mentions_code,
                description_mentions_code = existing.description_mentions_code OR excluded.description_mentions_code
        WHERE existing.last_seen < excluded.last_seen OR existing.first_seen > excluded.first_seen
        """;

    /// <summary>
    /// Guard for database mode: on an instance built over the API, this throws
    /// InvalidOperationException rather than dereferencing null. The API branches return before
    /// they reach it.
    /// </summary>
    private NpgsqlDataSource Source =>
        source ?? throw new InvalidOperationException(
            "Veritabanı yalnız sunucu veya test bağlantısında kullanılabilir.");

    /// <summary>
    /// Database mode: statements run directly through this data source.
    /// </summary>
    internal PostgresSearchMemory(NpgsqlDataSource source)
    {
        this.source = source;
    }

    /// <summary>
    /// API mode: every operation that checks api sends a learning action through this client.
    /// </summary>
    internal PostgresSearchMemory(LicenseApiClient api)
    {
        this.api = api;
    }

    /// <summary>
    /// Forwards a caller-built feedback payload to the learning API and discards the reply. It
    /// relies on api having been set by the API constructor.
    /// </summary>
    internal async Task SendFeedbackAsync(string action, JsonElement payload, CancellationToken ct)
    {
        await api!.LearningAsync<JsonElement>(action, payload, ct);
    }

    internal async Task WriteAsync(
        ProductObservation[] records, CancellationToken cancellation)
    {
        if (api is not null)
        {
            // Duplicates on (Integration, Fingerprint) are dropped before sending, keeping the
            // first occurrence. An empty array makes no request, because SendRows only sends
            // non-empty batches.
            await SendRows("observations",
                records.DistinctBy(r => (r.Integration, r.Fingerprint)), cancellation);
            return;
        }
        // Empty input skips the database round trip. Without this check, the statement would still
        // run over an empty recordset.
        if (records.Length == 0) return;

        // The upsert changes a conflicting row only when the incoming seen time widens its
        // first_seen/last_seen range. Example: with a stored range of 10..20, a row seen at 15
        // leaves the row unchanged, flags included. A row seen at 25 moves last_seen to 25 and,
        // being newer, replaces oem, equivalents and category unless they are empty. ORDER BY
        // makes concurrent batches take row locks in the same key order.
        var cmd = Source.CreateCommand(Upsert);
        try
        {
            // Rows are deduplicated on integration and fingerprint because PostgreSQL rejects an
            // ON CONFLICT DO UPDATE that would affect the same row twice in one statement. Default
            // serializer options keep the C# property names, which the quoted recordset columns
            // match exactly.
            cmd.Parameters.Add(new NpgsqlParameter
            {
                NpgsqlDbType = NpgsqlDbType.Jsonb,
                Value = JsonSerializer.Serialize(
                    records.DistinctBy(item => (item.Integration, item.Fingerprint)))
            });
            await cmd.ExecuteNonQueryAsync(cancellation);
        }
        finally { await cmd.DisposeAsync(); }
    }

    /// <summary>
    /// Convenience overload that always performs a full load (no previous snapshot) and drops the
    /// revision counters.
    /// </summary>
    internal async Task<SearchResolver> ReadAsync(CancellationToken cancellation)
        => (await ReadAsync(null, cancellation)).Resolver;

    internal async Task WriteEvidenceAsync(StockPatternEvidence[] evidence, CancellationToken cancellation)
    {
        if (api is not null)
        {
            // Unlike WriteAsync, evidence rows are not deduplicated before they are sent.
            await SendRows("evidence", evidence, cancellation);
            return;
        }
        // GROUP BY with bool_or collapses duplicate keys inside one batch, so a key counts as
        // confirmed if any copy was. On conflict, a row only ever moves from unconfirmed to
        // confirmed; this statement never withdraws a stored confirmation. An empty array runs
        // over an empty recordset and inserts nothing.
        var cmd = Source.CreateCommand(
            """
            INSERT INTO continuous_search.shared_stock_evidence AS prior
                (integration, brand, base_code, prefix, separator, confirmed)
            SELECT "Integration", "Brand", "BaseCode", "Prefix", "Separator", bool_or("Confirmed")
            FROM jsonb_to_recordset($1) AS incoming ("Integration" text, "Brand" text, "BaseCode" text,
                "Prefix" text, "Separator" text, "Confirmed" boolean)
            GROUP BY 1, 2, 3, 4, 5 ORDER BY 1, 2, 3, 4, 5
            ON CONFLICT (integration, brand, base_code, prefix, separator) DO UPDATE SET confirmed = true
            WHERE excluded.confirmed AND NOT prior.confirmed
            """);
        try
        {
            cmd.Parameters.Add(new NpgsqlParameter
            {
                NpgsqlDbType = NpgsqlDbType.Jsonb,
                Value = JsonSerializer.Serialize(evidence)
            });
            await cmd.ExecuteNonQueryAsync(cancellation);
        }
        finally { await cmd.DisposeAsync(); }
    }

    /// <summary>
    /// Upserts or deletes the manual prefix/separator pattern for one integration and brand. That
    /// pair is the key in both directions.
    /// </summary>
    internal async Task SavePatternAsync(
        SharedStockPattern pattern, bool remove, CancellationToken cancellation)
    {
        if (api is not null)
        {
            await api.LearningAsync<JsonElement>(
                "pattern", new { pattern, remove }, cancellation);
            return;
        }
        // Parameters are positional, so the Add order below must match $1..$5. The delete uses
        // only $1 and $2, which is why the other three are added only when not removing.
        var cmd = Source.CreateCommand(remove
            ? "DELETE FROM continuous_search.shared_manual_pattern WHERE integration = $1 AND brand = $2"
            : """
              INSERT INTO continuous_search.shared_manual_pattern (integration, brand, prefix, separator, numeric_fallback)
              VALUES ($1, $2, $3, $4, $5)
              ON CONFLICT (integration, brand) DO UPDATE SET prefix = excluded.prefix,
                  separator = excluded.separator, numeric_fallback = excluded.numeric_fallback
              """);
        try
        {
            cmd.Parameters.AddWithValue(pattern.Integration);
            cmd.Parameters.AddWithValue(pattern.Brand);
            if (!remove)
            {
                cmd.Parameters.AddWithValue(pattern.Prefix);
                cmd.Parameters.AddWithValue(pattern.Separator);
                cmd.Parameters.AddWithValue(pattern.NumericFallback);
            }
            await cmd.ExecuteNonQueryAsync(cancellation);
        }
        finally
        {
            await cmd.DisposeAsync();
        }
    }

    /// <summary>
    /// Returns whether a row was inserted or deleted. In API mode the answer comes from the reply's
    /// changed property.
    /// </summary>
    internal async Task<bool> SaveProductApprovalAsync(SharedProductApproval approval,
        bool remove, CancellationToken token)
    {
        if (api is not null)
        {
            var result = await api.LearningAsync<JsonElement>(
                "approval", new { approval, remove }, token);
            return result.GetProperty("changed").GetBoolean();
        }
        // The insert is skipped when the query code ($3) appears as a stock code in an approved
        // alias group that has a member in the target integration ($2). An existing approval for
        // the same integration and query code is also kept as is. In both cases zero rows change
        // and the method returns false. Removal matches on id only.
        var cmd = Source.CreateCommand(remove
            ? "DELETE FROM continuous_search.shared_product_approval WHERE id = $1"
            : """
              INSERT INTO continuous_search.shared_product_approval
                  (id, integration, query_code, stock_code, portal_brand, catalog_id)
              SELECT $1, $2, $3, $4, $5, $6
              WHERE NOT EXISTS (
                  SELECT FROM continuous_search.shared_approved_stock_alias AS source
                  JOIN continuous_search.shared_approved_stock_alias AS target USING (group_key)
                  WHERE source.stock_code = $3 AND target.integration = $2)
              ON CONFLICT (integration, query_code) DO NOTHING
              """);
        try
        {
            cmd.Parameters.AddWithValue(approval.Id);
            if (!remove)
            {
                cmd.Parameters.AddWithValue(approval.Integration);
                cmd.Parameters.AddWithValue(approval.Query);
                cmd.Parameters.AddWithValue(approval.StockCode);
                cmd.Parameters.AddWithValue(approval.PortalBrand);
                cmd.Parameters.AddWithValue(approval.CatalogId);
            }
            // A successful insert or delete touches exactly one row; 0 means nothing matched or
            // the insert was suppressed.
            int changed = await cmd.ExecuteNonQueryAsync(token);
            return changed == 1;
        }
        finally
        {
            await cmd.DisposeAsync();
        }
    }

    internal async Task SaveRejectionAsync(
        Guid installation, StockSuggestionKey key, bool hide, CancellationToken token)
    {
        if (api is not null)
        {
            // API mode sends only the key and the hide flag. The installation id and the shape
            // check below apply to database mode only.
            await api.LearningAsync<JsonElement>(
                "rejection", new { key, hide }, token);
            return;
        }
        // The query must parse as a stock code, with the brand as known prefix and no compact
        // form. The suggested stock code must also fit that base code's shape. Otherwise the
        // rejection is dropped without error.
        var shape = StockCodeShape.Parse(key.Query, allowCompact: false, knownPrefix: key.Brand);
        if (shape is null ||
            StockCodeShape.ForBase(key.StockCode, shape.BaseCode, brand: null) is null) return;
        // The stored function takes installation, integration, query, stock code and hide in that
        // positional order.
        var cmd = Source.CreateCommand(
            "SELECT continuous_search.set_shared_stock_rejection($1, $2, $3, $4, $5)");
        try
        {
            cmd.Parameters.AddWithValue(installation);
            cmd.Parameters.AddWithValue(key.Integration);
            cmd.Parameters.AddWithValue(key.Query);
            cmd.Parameters.AddWithValue(key.StockCode);
            cmd.Parameters.AddWithValue(hide);
            await cmd.ExecuteNonQueryAsync(token);
        }
        finally
        {
            await cmd.DisposeAsync();
        }
    }

    /// <summary>
    /// Lists at most 100 reported suggestions, most reports first. Ties are broken by integration,
    /// query code and stock code.
    /// </summary>
    internal async Task<IReadOnlyList<StockReviewItem>> ReadReviewAsync(CancellationToken token)
    {
        if (api is not null)
            return await api.LearningAsync<StockReviewItem[]>("review", new { }, token);
        var cmd = Source.CreateCommand(
            """
            SELECT integration, query_code, stock_code, reports FROM continuous_search.shared_stock_review
            ORDER BY reports DESC, integration, query_code, stock_code LIMIT 100
            """);
        try
        {
            // Reader and command are disposed in nested finally blocks, so an exception while
            // reading still releases both.
            var rows = await cmd.ExecuteReaderAsync(token);
            try
            {
                var result = new List<StockReviewItem>();
                while (await rows.ReadAsync(token))
                    result.Add(new StockReviewItem(
                        rows.GetString(0), rows.GetString(1), rows.GetString(2), rows.GetInt64(3)));
                return result;
            }
            finally { await rows.DisposeAsync(); }
        }
        finally { await cmd.DisposeAsync(); }
    }

    /// <summary>
    /// Streams rows into requests of at most 50 rows and at most MaximumRequestBytes by estimate.
    /// Each row is first measured alone, so one oversized row throws JsonException. Requests
    /// already sent stay sent.
    /// </summary>
    private async Task SendRows<T>(
        string action, IEnumerable<T> rows, CancellationToken ct)
    {
        var batch = new List<JsonElement>();
        foreach (var row in rows)
        {
            var value = JsonSerializer.SerializeToElement(row);
            if (LearningWireSize(new[] { value }) > MaximumRequestBytes)
                throw new JsonException("Öğrenme kaydı boyut sınırını aşıyor.");
            // Before a row is appended, the batch is flushed if this row would push the estimate
            // over the limit or if the batch already holds 50 rows. Because && binds tighter than
            // ||, the count test applies regardless of size. Example: with 50 small rows buffered,
            // row 51 sends those 50 and starts a new batch with itself.
            if (batch.Count > 0 &&
                (LearningWireSize(batch.Append(value)) is var size &&
                 size > MaximumRequestBytes || batch.Count >= 50))
            {
                // The reply is ignored. A failed call throws and leaves the current batch unsent.
                await api!.LearningAsync<JsonElement>(action, new { rows = batch }, ct);
                batch.Clear();
            }
            batch.Add(value);
        }
        // Sends the last partial batch; nothing is sent when rows was empty.
        if (batch.Count > 0)
            await api!.LearningAsync<JsonElement>(action, new { rows = batch }, ct);
    }

    /// <summary>
    /// Conservative byte-size estimate for a request whose body is { rows } with web (camelCase)
    /// naming.
    /// </summary>
    internal static int LearningWireSize(IEnumerable<JsonElement> rows)
    {
        string body = JsonSerializer.Serialize(
            new { rows }, new JsonSerializerOptions(JsonSerializerDefaults.Web));
        // Takes the larger of two margins. The first is the body serialized again as a JSON string
        // plus 2048; escaping makes each quote or non-ASCII character grow to several bytes. The
        // second is the plain UTF-8 length plus 10000. Example: a 1000-byte body gives at least
        // 11000 from the second term. The first term wins only when escaping adds roughly 8000
        // bytes or more.
        return Math.Max(
            JsonSerializer.SerializeToUtf8Bytes(body).Length + 2048,
            System.Text.Encoding.UTF8.GetByteCount(body) + 10000);
    }

    /// <summary>
    /// Loads the full learned state unless both revision counters match previous; in that case
    /// previous itself is returned.
    /// </summary>
    internal async Task<Snapshot> ReadAsync(Snapshot? previous, CancellationToken cancellation)
    {
        if (api is not null)
        {
            // -1 is sent when there is no previous snapshot. Even if the reply says unchanged, a
            // missing previous forces the full decode below.
            var result = await api.LearningAsync<JsonElement>(
                "snapshot", new {
                    revision = previous?.Revision ?? -1,
                    sharedRevision = previous?.SharedRevision ?? -1 },
                cancellation);
            if (result.GetProperty("unchanged").GetBoolean() && previous is not null)
                return previous;
            var options = new JsonSerializerOptions(JsonSerializerDefaults.Web);
            // Each named array is deserialized with web options. A JSON null gives an empty array,
            // while a missing property makes GetProperty throw KeyNotFoundException.
            T[] rows<T>(string key) => result.GetProperty(key).Deserialize<T[]>(options) ?? [];
            var products = rows<LearnedProduct>("products");
            var evidence = CombinePatternEvidence(
                products, rows<StockPatternEvidence>("evidence"));
            // The API snapshot always enables both SharedStockRules flags, the same as a database
            // at schema version 7 or later.
            var value = new SearchResolver(
                products, rows<LearnedPattern>("patterns"), rows<SupplierCodeClaim>("claims"),
                rows<string>("brands"), rows<ApprovedStockAlias>("aliases"),
                new SharedStockRules(
                    rows<SharedStockPattern>("manual"), evidence,
                    rows<SharedProductApproval>("approvals"), true, true));
            return new Snapshot(
                value,
                result.GetProperty("revision").GetInt64(),
                result.GetProperty("sharedRevision").GetInt64());
        }
        // Database mode opens a dedicated connection for this read and disposes it in the outer
        // finally.
        var connection = await Source.OpenConnectionAsync(cancellation);
        try
        {
            // REPEATABLE READ makes the revision query and every batched query see one database
            // snapshot, so the returned revisions describe exactly the data read.
            var transaction = await connection.BeginTransactionAsync(
                System.Data.IsolationLevel.RepeatableRead, cancellation);
            try
            {
                // Missing rows become 0. A tenant with no projection_revision row has revision 0,
                // and an empty schema_version table means version 0, which selects the oldest
                // query set.
                await using var versions = new NpgsqlCommand(
                    """
                    SELECT coalesce((SELECT revision FROM continuous_search.projection_revision WHERE tenant = current_user), 0),
                           coalesce((SELECT max(version) FROM continuous_search.schema_version), 0)
                    """, connection, transaction);
                long revision;
                int version;
                await using (var values = await versions.ExecuteReaderAsync(cancellation))
                {
                    await values.ReadAsync(cancellation);
                    revision = values.GetInt64(0);
                    version = values.GetInt32(1);
                }
                long sharedRevision = 0;
                // shared_revision is read only from schema version 3. An empty table yields a null
                // scalar and therefore 0.
                if (version >= 3)
                {
                    await using var command = new NpgsqlCommand(
                        "SELECT revision FROM continuous_search.shared_revision", connection, transaction);
                    sharedRevision = (long?)await command.ExecuteScalarAsync(cancellation) ?? 0;
                }
                // When both counters are unchanged, the transaction is committed and the caller's
                // snapshot is reused without running the batch.
                if (previous is not null &&
                    previous.Revision == revision &&
                    previous.SharedRevision == sharedRevision)
                {
                    await transaction.CommitAsync(cancellation);
                    return previous;
                }
                // All queries go out in one batch; schema versions below 3
                // read the tenant's own tables instead of the shared ones.
                await using var batch = new NpgsqlBatch(connection, transaction);
                // Result sets come back strictly in the order commands are added, so every version
                // condition here must mirror the one used when reading below.
                batch.BatchCommands.Add(new(
                    version >= 3
                        ? "SELECT integration, brand, manufacturer_code, stock_code, status, stock_raw FROM continuous_search.shared_direct_mapping"
                        : """
                          SELECT integration, brand, code, supplier_code, status, supplier_raw
                          FROM continuous_search.product_mapping WHERE tenant = current_user
                          """));
                // At version 3 and above, this query returns no rows but still fills the second
                // result slot, so the later result sets keep their positions.
                batch.BatchCommands.Add(new(
                    version >= 3
                        ? "SELECT '', '', '', '', '', NULL::text WHERE false"
                        : """
                          SELECT integration, brand, prefix, separator, status, raw_stem
                          FROM continuous_search.brand_pattern WHERE tenant = current_user
                          """));
                // nullif turns an empty manufacturer code into NULL, which the reader maps to a
                // null claim code.
                batch.BatchCommands.Add(new(
                    version >= 3
                        ? "SELECT integration, stock_code, brand, nullif(manufacturer_code, '') FROM continuous_search.shared_catalog_code"
                        : """
                          SELECT DISTINCT integration, supplier_code, brand, code
                          FROM continuous_search.mapping_evidence WHERE tenant = current_user
                          """));
                batch.BatchCommands.Add(new(
                    version >= 3
                        ? "SELECT DISTINCT brand FROM continuous_search.shared_catalog_code"
                        : "SELECT brand FROM continuous_search.canonical_brand WHERE tenant = current_user"));
                // Approved aliases are read from version 2, and from the shared table from version
                // 3.
                if (version >= 2)
                    batch.BatchCommands.Add(new(
                        version >= 3
                            ? "SELECT group_key, integration, stock_code FROM continuous_search.shared_approved_stock_alias"
                            : """
                              SELECT group_key, integration, stock_code
                              FROM continuous_search.approved_stock_alias WHERE tenant = current_user
                              """));
                if (version >= 3)
                {
                    batch.BatchCommands.Add(new(
                        "SELECT integration, brand, prefix, separator, numeric_fallback FROM continuous_search.shared_manual_pattern"));
                    batch.BatchCommands.Add(new(
                        "SELECT integration, brand, base_code, prefix, separator, confirmed FROM continuous_search.shared_stock_evidence"));
                }
                // Product approvals are read only from schema version 4.
                if (version >= 4)
                    batch.BatchCommands.Add(new(
                        "SELECT id, integration, query_code, stock_code, portal_brand, catalog_id FROM continuous_search.shared_product_approval"));

                var products = new List<LearnedProduct>();
                var patterns = new List<LearnedPattern>();
                var claims = new List<SupplierCodeClaim>();
                var brands = new List<string>();
                var aliases = new List<ApprovedStockAlias>();
                var manualPatterns = new List<SharedStockPattern>();
                var evidence = new List<StockPatternEvidence>();
                var approvals = new List<SharedProductApproval>();
                // The first four result sets are always present. The rest are consumed under the
                // same version checks that added them.
                await using (var rows = await batch.ExecuteReaderAsync(cancellation))
                {
                    while (await rows.ReadAsync(cancellation))
                        products.Add(new LearnedProduct(
                            rows.GetString(0),
                            new(rows.GetString(1), rows.GetString(2)),
                            rows.GetString(3), rows.GetString(4), rows.GetString(5)));
                    await rows.NextResultAsync(cancellation);
                    while (await rows.ReadAsync(cancellation))
                        patterns.Add(new LearnedPattern(
                            rows.GetString(0), rows.GetString(1), rows.GetString(2),
                            rows.GetString(3), rows.GetString(4),
                            rows.IsDBNull(5) ? null : rows.GetString(5)));
                    await rows.NextResultAsync(cancellation);
                    while (await rows.ReadAsync(cancellation))
                        claims.Add(new SupplierCodeClaim(
                            rows.GetString(0), rows.GetString(1), rows.GetString(2),
                            rows.IsDBNull(3) ? null : rows.GetString(3)));
                    await rows.NextResultAsync(cancellation);
                    while (await rows.ReadAsync(cancellation))
                        brands.Add(rows.GetString(0));
                    // Short-circuiting keeps NextResultAsync from being called when no alias query
                    // was added.
                    if (version >= 2 && await rows.NextResultAsync(cancellation))
                        while (await rows.ReadAsync(cancellation))
                            aliases.Add(new(
                                rows.GetString(0), rows.GetString(1), rows.GetString(2)));
                    if (version >= 3)
                    {
                        await rows.NextResultAsync(cancellation);
                        while (await rows.ReadAsync(cancellation))
                            manualPatterns.Add(new SharedStockPattern(
                                rows.GetString(0), rows.GetString(1), rows.GetString(2),
                                rows.GetString(3), rows.GetBoolean(4)));
                        await rows.NextResultAsync(cancellation);
                        while (await rows.ReadAsync(cancellation))
                            evidence.Add(new StockPatternEvidence(
                                rows.GetString(0), rows.GetString(1), rows.GetString(2),
                                rows.GetString(3), rows.GetString(4), rows.GetBoolean(5)));
                    }
                    if (version >= 4 && await rows.NextResultAsync(cancellation))
                        while (await rows.ReadAsync(cancellation))
                            approvals.Add(new SharedProductApproval(
                                rows.GetGuid(0), rows.GetString(1), rows.GetString(2),
                                rows.GetString(3), rows.GetString(4), rows.GetString(5)));
                }
                // Commit ends the read-only transaction before the resolver is built from the
                // in-memory lists.
                await transaction.CommitAsync(cancellation);
                // Below version 3 no evidence was read, so the empty list passes through and
                // verified products are not turned into evidence.
                var patternEvidence = version >= 3
                    ? CombinePatternEvidence(products, evidence)
                    : evidence;
                // The two SharedStockRules flags are version >= 4 and version >= 7.
                return new Snapshot(new SearchResolver(
                    products, patterns, claims, brands, aliases,
                    new SharedStockRules(
                        manualPatterns, patternEvidence, approvals, version >= 4, version >= 7)),
                    revision, sharedRevision);
            }
            finally
            {
                await transaction.DisposeAsync();
            }
        }
        finally
        {
            await connection.DisposeAsync();
        }
    }

    /// <summary>
    /// Merges stored evidence with evidence derived from verified products, putting base codes in
    /// canonical form so both sources compare equal. The result is a deferred LINQ query, evaluated
    /// again on each enumeration.
    /// </summary>
    internal static IEnumerable<StockPatternEvidence> CombinePatternEvidence(
        IEnumerable<LearnedProduct> products, IEnumerable<StockPatternEvidence> stored)
    {
        // A verified product contributes a confirmed row when its stock code fits the shape of its
        // manufacturer code for that brand. Prefix and separator come from that shape, and
        // products whose stock code does not fit produce nothing.
        var derived = products
            .Where(item => item.Status == "verified")
            .Select(item => new { item, shape = StockCodeShape.ForBase(item.Code, item.Product.Code, item.Product.Brand) })
            .Where(item => item.shape is not null)
            .Select(item => new StockPatternEvidence(
                item.item.Integration, item.item.Product.Brand,
                    ManufacturerCodeIdentity.Canonical(item.item.Product.Brand, item.item.Product.Code), item.shape!.Prefix, item.shape.Separator, true));
        // Only confirmed stored rows are kept. After every base code is canonicalized, Distinct
        // removes duplicates by value equality, so a pattern that is both stored and derived
        // appears once.
        return stored.Where(item => item.Confirmed).Concat(derived)
            .Select(item => item with {
                BaseCode = ManufacturerCodeIdentity.Canonical(item.Brand, item.BaseCode) })
            .Distinct();
    }
}
