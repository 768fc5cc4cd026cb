/*
 * Computes a reviewed-accuracy estimate for a job by comparing what the engine predicted with what
 * reviewers verified or corrected. ReadReviewedAccuracy gathers scalar field observations and
 * line-item correction events, then walks each eligible document and tallies matched and total
 * cells, optionally using a replay callback to supply recomputed values.
 * ReadReviewedAccuracyInOneReading first prepares lookup indexes, layout routes and cached ink
 * grids, then runs that read inside one deferred transaction so every query sees the same
 * snapshot. The remaining members build lookup plans and hash OCR engine and field settings into
 * identity strings.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Microsoft.Data.Sqlite;

namespace ZaldaRen.DocumentEngine;

internal sealed partial class DocumentStore : IDisposable
{
    /// <summary>
    /// Returns the tallies with top/tax as the accuracy. It returns a zeroed estimate with null
    /// accuracy as soon as any input contradicts itself, such as conflicting duplicate observations
    /// or unparseable or inconsistent mutation events. replay receives the batch id, the document
    /// id and a map from field id to predicted value; when replay is null, stored predictions are
    /// scored as they stand.
    /// </summary>
    internal static ReviewedAccuracyEstimate ReadReviewedAccuracy(
        SqliteConnection connection, string jobId, JsonSerializerOptions json,
        Func<string, string, IReadOnlyDictionary<string, string>, ReviewedAccuracyReplay> replay = null,
        SqliteTransaction transaction = null)
    {
        // Per document, each scalar field id maps to its stored prediction and its verified value,
        // which is null when no reviewer confirmed it.
        Dictionary<(string BatchId, string DocumentId), Dictionary<string, (string Predicted, string Verified)>> scalarRows = [];
        using (var cmd = connection.CreateCommand())
        {
            cmd.Transaction = transaction;
            // Line-item fields are excluded here because they are scored from the document's rows
            // below. An observation matches a field by the fieldId in its features JSON, or by
            // name when no fieldId was recorded.
            cmd.CommandText = """
            SELECT o.batch_id,o.document_id,o.predicted_value,o.verified_value,f.field_id
            FROM field_value_observations o
            JOIN batch_documents d
                ON d.job_id=o.job_id AND d.batch_id=o.batch_id AND d.document_id=o.document_id
            JOIN job_fields f ON f.job_id=o.job_id AND f.type_id=d.document_type_id
                AND lower(trim(f.kind)) <> 'line-items'
                AND (f.field_id=json_extract(o.features_json,'$.fieldId')
                     OR (json_extract(o.features_json,'$.fieldId') IS NULL AND f.name=o.field_name))
            WHERE o.job_id=$jobId;
            """;
            cmd.Parameters.AddWithValue("$jobId", jobId);
            using var reader = cmd.ExecuteReader();
            while (reader.Read())
            {
                var key = (reader.GetString(0), reader.GetString(1));
                if (!scalarRows.TryGetValue(key, out var values)) scalarRows[key] = values = [];
                var predicted = (reader.GetString(2), reader.IsDBNull(3) ? null : reader.GetString(3));
                var fieldId = reader.GetString(4);
                // The same field may appear twice only when both rows agree; for example, two
                // observations of field "f1" predicting "10" and "12" void the whole estimate.
                if (values.TryGetValue(fieldId, out var prior) && (prior.Predicted != predicted.Item1 || prior.Verified != predicted.Item2))
                    return new(0, 0, 0, 0, null);
                values[fieldId] = predicted;
            }
        }
        Dictionary<(string BatchId, string DocumentId), List<(string Action, LineItemRow Before, LineItemRow After)>> rowMutations = [];
        using (var mutations = connection.CreateCommand())
        {
            mutations.Transaction = transaction;
            // Ordering by time, with rowid as a tiebreak, lets the later reverse walk undo edits
            // newest first.
            mutations.CommandText = """
            SELECT batch_id,before_json,after_json,kind FROM correction_events
            WHERE job_id=$jobId AND kind IN ('line-item-correction','line-item-added','line-item-deleted')
            ORDER BY occurred_at,rowid;
            """;
            mutations.Parameters.AddWithValue("$jobId", jobId);
            using var reader = mutations.ExecuteReader();
            while (reader.Read())
            {
                try
                {
                    // A mutation must parse on both sides, name the same document on both sides
                    // and carry a row on at least one side. Anything else, including a
                    // JsonException, voids the estimate.
                    if (!TryReadLineItemMutation(reader.IsDBNull(1) ? null : reader.GetString(1), json, out var before)
                        || !TryReadLineItemMutation(reader.IsDBNull(2) ? null : reader.GetString(2), json, out var after)
                        || before.DocumentId != after.DocumentId
                        || before.Row is null && after.Row is null)
                        return new(0, 0, 0, 0, null);
                    var key = (reader.GetString(0), before.DocumentId);
                    if (!rowMutations.TryGetValue(key, out var list)) rowMutations[key] = list = [];
                    list.Add((reader.GetString(3), before.Row, after.Row));
                }
                catch (JsonException) { return new(0, 0, 0, 0, null); }
            }
        }
        // sum counts scored documents, tax is the cell denominator and top counts matched cells;
        // @try and replayedValues are tallied alongside as noted at each step.
        var sum = 0; var tax = 0; var top = 0; var @try = 0; var replayedValues = 0;
        using (var docs = connection.CreateCommand())
        {
            docs.Transaction = transaction;
            // Documents without pages are ignored. The EXISTS column flags whether the document's
            // type has a line-items field, which decides whether rows are scored at all.
            docs.CommandText = """
            SELECT batch_id,document_id,document_json,EXISTS (
                SELECT 1 FROM job_fields f WHERE f.job_id=d.job_id AND f.type_id=d.document_type_id AND lower(trim(f.kind))='line-items')
            FROM batch_documents d WHERE job_id=$jobId AND page_count>0
            """;
            docs.Parameters.AddWithValue("$jobId", jobId);
            using var reader = docs.ExecuteReader();
            while (reader.Read())
            {
                DocumentResult answer;
                // A document whose stored JSON does not parse, or parses to null, is skipped
                // rather than voiding the estimate.
                try { answer = JsonSerializer.Deserialize<DocumentResult>(reader.GetString(2), json); }
                catch (JsonException) { continue; }
                if (answer is null) continue;
                var key = (BatchId: reader.GetString(0), DocumentId: reader.GetString(1));
                scalarRows.TryGetValue(key, out var observations);
                // A document is scored only if it shows some review: a verified scalar value, a
                // verified document type, a verified line item or a recorded row mutation.
                if (observations?.Values.Any(entry => entry.Verified is not null) != true
                    && !answer.DocumentTypeVerified && !answer.LineItems.Any(row => row.Verified)
                    && !rowMutations.ContainsKey(key)) continue;
                sum++;
                // Replay is called once per scored document with each observed field's predicted
                // value; a document with no observations gets an empty map.
                var expected = replay?.Invoke(key.BatchId, key.DocumentId,
                    observations?.ToDictionary(entry => entry.Key, entry => entry.Value.Predicted)
                    ?? new Dictionary<string, string>());
                foreach (var observed in observations ?? new Dictionary<string, (string, string)>())
                {
                    var (replayed, review) = observed.Value;
                    // A replayed value replaces the stored prediction for the comparison, and each
                    // such replacement is counted in replayedValues.
                    if (expected?.Fields.TryGetValue(observed.Key, out var value) == true)
                    {
                        replayed = value;
                        replayedValues++;
                    }
                    tax++;
                    // An unreviewed field is compared with its own prediction and counts toward
                    // both top and @try. A reviewed field counts toward top only when the value,
                    // possibly replayed, equals the verified value after trimming. For example,
                    // predicted " 42", verified "42" and no replay give tax 1, top 1 and @try 0.
                    if (review is null)
                    {
                        if (replayed.Trim() == observed.Value.Predicted.Trim()) { top++; @try++; }
                    }
                    else if (replayed.Trim() == review.Trim()) top++;
                }
                // Direct replay is the estimator; row mutations remain only for rows without this span.
                if (reader.GetInt32(3) != 0)
                {
                    // With a replayed table, every row position up to the longer table is worth
                    // four cells, so extra or missing rows count as misses. For example, 3
                    // replayed rows against 5 stored rows add 20 to tax, and only the first 3
                    // pairs are compared.
                    if (expected?.Table is { } replayedTable)
                    {
                        var size = Math.Max(replayedTable.Count, answer.LineItems.Count);
                        tax += size * 4; replayedValues += size * 4;
                        for (var i = 0; i < Math.Min(replayedTable.Count, answer.LineItems.Count); i++)
                        {
                            // The result is a count of agreeing cells, which the code elsewhere
                            // treats as out of four.
                            var matched = ReviewedAccuracyCells.Matches(replayedTable[i], answer.LineItems[i]);
                            top += matched;
                            // A reviewed row has no authored prediction against which table replay can be compared.
                            if (!answer.LineItems[i].Verified && !rowMutations.ContainsKey(key)) @try += matched;
                        }
                    }
                    else
                    {
                        // No earned template replay remains: predicted rows are data.
                        var state = answer.LineItems.Select(row => (Row: row, Predicted: (LineItemRow)row, Inserted: false)).ToList();
                        // Rows added during review have no pre-review counterpart, so they are set
                        // aside here with a null Row.
                        var deleted = new List<(LineItemRow Row, LineItemRow Predicted, bool Inserted)>();
                        if (rowMutations.TryGetValue(key, out var events))
                            foreach (var (action, before, after) in events.AsEnumerable().Reverse())
                            {
                                // Row numbers are one-based. A deletion has only a before row, so
                                // its position comes from that row.
                                var index = (after ?? before).RowNumber - 1;
                                // Undoing a deletion puts the removed row back at its old position
                                // with no stored counterpart. The index may equal Count so the row
                                // can be re-appended at the end, and the event must have a before
                                // row and no after row.
                                if (action == "line-item-deleted")
                                {
                                    if (index < 0 || index > state.Count || before is null || after is not null)
                                        return new(0, 0, 0, 0, null);
                                    state.Insert(index, (before, null, true));
                                    continue;
                                }
                                // For additions and corrections, the row at that position must
                                // still match the event's after row on all four cells. Otherwise
                                // the history does not line up with the document and the estimate
                                // is voided.
                                if (index < 0 || index >= state.Count) return new(0, 0, 0, 0, null);
                                var current = state[index];
                                if (after is null || current.Row is null || ReviewedAccuracyCells.Matches(current.Row, after) != 4)
                                    return new(0, 0, 0, 0, null);
                                // Undoing an addition removes the row from the reconstructed list
                                // and keeps only its stored side for scoring.
                                if (action == "line-item-added")
                                {
                                    if (before is not null) return new(0, 0, 0, 0, null);
                                    deleted.Add((null, current.Predicted, true));
                                    state.RemoveAt(index);
                                    continue;
                                }
                                // A correction must keep its row number. Undoing it restores the
                                // before row while the stored row stays for comparison.
                                if (before is null || before.RowNumber != after.RowNumber)
                                    return new(0, 0, 0, 0, null);
                                state[index] = (before, current.Predicted, true);
                            }
                        // Each row with either side present costs four cells, and only rows
                        // present on both sides can add matches. For example, one untouched
                        // unverified row and one undone deletion give tax 8 and @try 4, while top
                        // gains only what Matches reports for the untouched row.
                        foreach (var row in state.Concat(deleted))
                        {
                            if (row.Row is null && row.Predicted is null) continue;
                            tax += 4;
                            if (row.Row is not null && row.Predicted is not null)
                                top += ReviewedAccuracyCells.Matches(row.Row, row.Predicted);
                            // @try gains all four cells of every row that no mutation touched and
                            // that is not marked verified, whether or not those cells matched.
                            if (!row.Inserted && row.Predicted?.Verified != true) @try += 4;
                        }
                    }
                }
            }
        }
        // Accuracy stays null when nothing was scored; for example, top 45 of tax 50 gives 0.9.
        return new(sum, tax, top, @try, tax > 0 ? (double)top / tax : null) { ReplayedValues = replayedValues };
    }

    internal Action ReviewedAccuracyDocumentReplayForTests { get; set; }

    private ReviewedAccuracyEstimate ReadReviewedAccuracyInOneReading(string connectionString, string jobId)
    {
        // A dedicated connection keeps the metric's transaction apart from the store's other
        // connections.
        using var reads = new SqliteConnection(connectionString);
        reads.Open();

        // Index creation and ink warming run before the transaction opens. A lookup index failure
        // is captured and handed to the run rather than thrown.
        var indexCreationFailure = EnsureLookupColumnIndexes(jobId);
        var layout = ReadLayoutRuntimeRoutes(jobId);
        // The same counter object goes to the run, and both its Before and Inside counts are
        // reported after the read.
        var inkCounts = new ReviewedInkDecodes { Before = WarmReviewedAccuracyInk(jobId, layout) };
        TimeSnapshot(reads, "reviewed-accuracy");
        ReviewedAccuracyEstimate estimate;
        // The deferred transaction and the run's replay share one snapshot, so every query and
        // replay inside ReadReviewedAccuracy sees the same database state. The run is disposed
        // before the counts are reported.
        using (var transaction = reads.BeginTransaction(deferred: true))
        using (var run = new ReviewedAccuracyRun(this, transaction, jobId, layout, indexCreationFailure, inkCounts))
            estimate = ReadReviewedAccuracy(
                reads, jobId, _json, run.Replay, transaction);
        ReviewedInkDecodesForTests?.Invoke(inkCounts.Before, inkCounts.Inside);
        // Tracing happens only when something was decoded and the trace variable is "1". IO and
        // disposed-object failures while logging are swallowed so they cannot fail the metric.
        if ((inkCounts.Before > 0 || inkCounts.Inside > 0)
            && Environment.GetEnvironmentVariable("ZALDAREN_TRACE_CALLS") == "1")
            try { EngineLog.Write($"Reviewed accuracy ink decoded before={inkCounts.Before} inside={inkCounts.Inside}"); }
            catch (Exception ex) when (ex is IOException or ObjectDisposedException) { }

        return estimate;
    }

    internal Action<int, int> ReviewedInkDecodesForTests { get; set; }

    // Decode before the metric's shared transaction can even open.
    private int WarmReviewedAccuracyInk(
        string jobId,
        (LayoutIndex Index,
            IReadOnlyDictionary<string, IReadOnlyList<LayoutFieldMap>> Fields,
            IReadOnlyDictionary<string, LayoutTableMapper.TableMap> Tables,
            IReadOnlyDictionary<string, LayoutNumericTableMapper.NumericMap> NumericTables,
            IReadOnlyDictionary<string, LayoutLineItemDescriptionMapper.DescriptionMap> Descriptions) layout)
    {
        // Nothing is warmed unless the layout index uses ink.
        if (layout.Index is not { UsesInk: true }) return 0;
        // Row ids are collected first under their own snapshot, then processed in batches.
        List<long> rows = [];
        using (var read = OpenReadSnapshotConnection("reviewed-accuracy-ink:rows"))
        using (var reader = read.BeginTransaction(deferred: true))
        using (var command = read.CreateCommand())
        {
            command.Transaction = reader;
            // Mirrors ReadReviewedAccuracy's own governance selection.
            command.CommandText = """
            SELECT d.rowid FROM batch_documents d
            WHERE d.job_id = $job AND d.page_count > 0
              AND (d.document_type_verified = 1 OR EXISTS (SELECT 1 FROM field_value_observations o
                  WHERE o.job_id = d.job_id AND o.batch_id = d.batch_id AND o.document_id = d.document_id AND o.verified_value IS NOT NULL))
            ORDER BY d.rowid;
            """;
            command.Parameters.AddWithValue("$job", jobId);
            using var match = command.ExecuteReader();
            while (match.Read()) rows.Add(match.GetInt64(0));
        }

        var decoded = 0;
        // Batches hold 400 row ids each; for example, 1,000 rows become reads of 400, 400 and 200.
        for (var start = 0; start < rows.Count; start += 400)
        {
            List<(string Preview, string Json)> bodies = [];
            // Every standalone SELECT carries its own reader snapshot.
            using (var read = OpenReadSnapshotConnection("reviewed-accuracy-ink:piece"))
            using (var reader = read.BeginTransaction(deferred: true))
            using (var command = read.CreateCommand())
            {
                command.Transaction = reader;
                // The row id batch is passed as a JSON array and expanded with json_each. Only
                // documents with valid JSON, a text preview path on the first page and no
                // page_ink_cache entry for that path with zero columns and rows are returned.
                command.CommandText = """
                SELECT p.preview, p.document_json FROM (
                    SELECT json_extract(d.document_json, '$.pages[0].previewPath') AS preview, d.document_json
                    FROM batch_documents d
                    WHERE d.rowid IN (SELECT value FROM json_each($rows)) AND json_valid(d.document_json)) AS p
                WHERE typeof(p.preview) = 'text'
                  AND NOT EXISTS (SELECT 1 FROM page_ink_cache c WHERE c.preview_path = p.preview AND c.columns = 0 AND c.rows = 0);
                """;
                command.Parameters.AddWithValue("$rows", JsonSerializer.Serialize(rows.GetRange(start, Math.Min(400, rows.Count - start))));
                using var match = command.ExecuteReader();
                while (match.Read()) bodies.Add((match.GetString(0), match.GetString(1)));
            }

            // Keyed by normal string equality, never object identity.
            List<(string Preview, double Skew, byte[] Bytes)> grids = [];
            foreach (var (preview, text) in bodies)
            {
                // Previews whose file is missing, unparseable documents, documents without pages
                // and previews already decoded in this batch are skipped.
                if (!File.Exists(preview)) continue;
                DocumentResult document;
                try { document = JsonSerializer.Deserialize<DocumentResult>(text, _json); }
                catch (JsonException) { continue; }
                if (document?.Pages is not { Count: > 0 } || grids.Any(grid => grid.Preview == document.Pages[0].PreviewPath)) continue;
                var page = document.Pages[0];
                // The skew computed from the page is used for the read and stored with the grid.
                var skew = PageInkGrid.SkewOf(page);
                var cells = PageInkGrid.Read(page.PreviewPath, skew);
                if (cells is null) continue;
                // The decoded cells are copied into a byte array at four bytes per element for
                // persistence.
                var bytes = new byte[cells.Length * 4];
                System.Buffer.BlockCopy(cells, 0, bytes, 0, bytes.Length);
                grids.Add((page.PreviewPath, skew, bytes));
                decoded++;
            }
            // Persisting takes the store's admission. If persisting reports failure, warming stops
            // and returns the count so far, which includes this batch's decodes.
            if (grids.Count > 0)
            {
                using var admission = Enter("WarmReviewedAccuracyInk");
                if (!PersistInkGridsForJob(jobId, grids)) return decoded;
            }
        }
        return decoded;
    }

    /// <summary>
    /// Path of the database file behind the snapshot read connection.
    /// </summary>
    internal string DatabaseFileForTests =>
        new SqliteConnectionStringBuilder(_snapshotReadConnectionString).DataSource;

    /// <summary>
    /// Uses the same single-snapshot reading as production and sets Basis on the returned copy.
    /// </summary>
    internal ReviewedAccuracyEstimate ReadReviewedAccuracyForTests(string jobId) =>
        ReadReviewedAccuracyInOneReading(ReviewedAccuracyConnectionString(), jobId) with { Basis = "reviewed-estimate" };

    /// <summary>
    /// Runs the estimate without a shared transaction, replaying each document's scalar values
    /// separately through ReplayReviewedScalarValues.
    /// </summary>
    internal ReviewedAccuracyEstimate ReadReviewedAccuracyPerDocumentForTests(string jobId)
    {
        using var connection = new SqliteConnection(ReviewedAccuracyConnectionString());
        connection.Open();
        return ReadReviewedAccuracy(connection, jobId, _json,
            (batch, document, values) => ReplayReviewedScalarValues(jobId, batch, document, values), null)
            with { Basis = "reviewed-estimate" };
    }

    private string ReviewedAccuracyConnectionString()
    {
        // The read connection's string is read while holding the store's admission.
        using var admission = Enter("ReviewedAccuracyConnectionString");
        return _readConnection.ConnectionString;
    }

    /// <summary>
    /// Returns null when the job has no lookups, the job does not exist, or the indexes were
    /// ensured. An InvalidDataException is returned rather than thrown, and other exceptions
    /// propagate.
    /// </summary>
    private Exception EnsureLookupColumnIndexes(string jobId)
    {
        try
        {
            if (HasNoLookups(jobId)) return null;
            using var admission = Enter("EnsureLookupColumnIndexes");
            var job = ReadJob(jobId);
            if (job is null) return null;
            // Only rules actually assigned to some field get column indexes; rule ids are compared
            // ordinally.
            var assignedRules = job.DocumentTypes
                .SelectMany(type => type.Fields)
                .Where(LookupPlan.HasAssignment)
                .SelectMany(field => LookupApplication.Assignments(field))
                .Select(assignment => assignment.RuleId)
                .ToHashSet(StringComparer.Ordinal);
            foreach (var rule in ReadLookupRules(null, jobId))
                if (assignedRules.Contains(rule.Id)) EnsureRuleColumnIndexes(rule);
            return null;
        }
        catch (InvalidDataException ex) { return ex; }
    }

    private LookupPlan OpenLookupPlanIn(SqliteTransaction transaction, string jobId, JobDefinition definition)
    {
        if (definition is null) return null;
        // When no field has an assignment, a plan is still built if the job defines any lookup
        // rule; otherwise the result is null.
        if (!definition.DocumentTypes.Any(type => type.Fields.Any(LookupPlan.HasAssignment)))
        {
            using var exists = transaction.Connection.CreateCommand();
            exists.Transaction = transaction;
            exists.CommandText = "SELECT EXISTS(SELECT 1 FROM lookup_rules WHERE job_id = $jobId);";
            exists.Parameters.AddWithValue("$jobId", jobId);
            if (Convert.ToInt64(exists.ExecuteScalar()) == 0) return null;
        }
        // Maps data table ids to their names for the plan.
        Dictionary<string, string> tableNames = new(StringComparer.Ordinal);
        using (var tables = transaction.Connection.CreateCommand())
        {
            tables.Transaction = transaction;
            tables.CommandText = "SELECT data_table_id, name FROM data_tables WHERE job_id = $jobId;";
            tables.Parameters.AddWithValue("$jobId", jobId);
            using var reader = tables.ExecuteReader();
            while (reader.Read()) tableNames[reader.GetString(0)] = reader.GetString(1);
        }
        var plan = LookupPlan.Build(definition.DocumentTypes, ReadLookupRules(transaction, jobId), tableNames, rule =>
        {
            // Before an index is opened, the rule's data table must belong to the rule's job;
            // otherwise the build fails with InvalidDataException.
            if (!ReadDataTableColumns(rule.DataTableId, transaction).Item1.Equals(rule.JobId, StringComparison.Ordinal))
                throw new InvalidDataException("That data table belongs to a different job.");
            return OpenLookupIndex(rule, transaction);
        });
        // Earned fills are attached only when Build produced a plan.
        return plan?.WithEarnedFills(ReadEarnedFills(jobId, transaction));
    }

    /// <summary>
    /// Returns an empty string when the engine is missing, not initialized, or blank in any of the
    /// five identity values. Otherwise it returns a 64-character uppercase hex SHA-256 of those
    /// values plus the "scalar-ocr-v2" tag, so changing any one of them changes the identity.
    /// </summary>
    internal static string ScalarRecipeOcrIdentity(PageResult page)
    {
        var engine = page.OcrEngine;
        if (engine is null || !engine.Initialized
            || new[] { engine.Provider, engine.DetectionModel, engine.RecognitionModel, engine.RuntimeVersion, engine.OcrVersion }
                .Any(string.IsNullOrWhiteSpace))
            return "";
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(JsonSerializer.Serialize(new
        {
            Version = "scalar-ocr-v2",
            engine.Provider,
            engine.DetectionModel,
            engine.RecognitionModel,
            engine.RuntimeVersion,
            engine.OcrVersion,
        }))));
    }

    /// <summary>
    /// Appends "2" to LayoutAlgorithmVersion, so this string changes whenever the layout version
    /// does.
    /// </summary>
    internal static string ScalarRecipeAlgorithm => LayoutAlgorithmVersion + 2;

    /// <summary>
    /// Hashes a copy of the field with ReviewBelow and LearnedFromCount reset, so changing only
    /// those two settings leaves the contract hash unchanged.
    /// </summary>
    internal static string ScalarRecipeFieldContract(JobFieldDefinition field) =>
        Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(
            JsonSerializer.Serialize(field with { ReviewBelow = null, LearnedFromCount = 0 }))));
}
