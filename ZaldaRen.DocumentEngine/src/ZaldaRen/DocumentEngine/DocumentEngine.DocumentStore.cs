/*
 * Learns per-layout field maps from verified first-page values of confirmed documents, stores them
 * in layout_field_maps, and reads stored field, table and numeric table maps back from each own
 * table and its inherited_ counterpart. A read-only validity gate drops rows that fail it.
 * Planning goes PlanLayoutMaps → LearnLayoutMapPlan, which opens a private read-only snapshot
 * connection, then LearnLayoutFieldMaps → CollectLayoutFieldEvidence → TeachesLayoutField →
 * LayoutFieldMapper.Learn. RebuildLayoutFieldMaps installs a plan's maps, or learns them itself on
 * the main connection inside the caller's transaction when no plan is given. The corpus readers at
 * the end all delegate to ReadLayoutCorpusInPieces.
 */
using System.Text;
using System.Text.Json;
using System.Security.Cryptography;
using Microsoft.Data.Sqlite;
using SkiaSharp;

namespace ZaldaRen.DocumentEngine;

internal sealed partial class DocumentStore : IDisposable
{
    /// <summary>Collects, per layout and field name, the confirmed first-page examples that may
    /// teach a field map. Documents are read in chunks of 100 ids; unreadable document JSON is
    /// skipped.</summary>
    private IReadOnlyList<LayoutFieldEvidence> CollectLayoutFieldEvidence(
        string jobId, IReadOnlyList<LayoutFingerprint.LearnedLayout> layouts,
        Dictionary<string, string> confirmedType, Dictionary<string, PageResult> pageOf,
        SqliteTransaction? transaction, SqliteConnection? readConnection = null)
    {
        // Retired fields map a document id to a set of field names, and removed fields are
        // (document type id, field id) pairs. Both are read on the snapshot connection when one is
        // passed, otherwise on the store's own connection.
        var retiredFields = ReadRetiredLearningFields(jobId, transaction, readConnection ?? _connection);
        var removedFields = RemovedFieldIds(jobId, readConnection ?? _connection, transaction);
        // Keys are ordinal, so document ids that differ only in case stay separate entries.
        var documents = new Dictionary<string, LayoutEvidenceDocument>(StringComparer.Ordinal);
        var documentIds = confirmedType.Keys.ToList();
        // Chunking caps each IN list at 100 placeholders plus $jobId. For example, 250 confirmed
        // ids run three queries with 100, 100 and 50 placeholders.
        for (var offset = 0; offset < documentIds.Count; offset += 100)
        {
            var chunk = documentIds.Skip(offset).Take(100).ToList();
            using var command = (readConnection ?? _connection).CreateCommand();
            command.Transaction = transaction;
            // Placeholders $d0..$dN are generated into the SQL text while the ids themselves are
            // bound as parameters, so no id value enters the statement.
            command.CommandText =
                "SELECT document_id, document_json FROM batch_documents WHERE job_id = $jobId AND document_id IN (" +
                string.Join(",", chunk.Select((_, index) => "$d" + index)) + ");";
            command.Parameters.AddWithValue("$jobId", jobId);
            for (var index = 0; index < chunk.Count; index++)
                command.Parameters.AddWithValue("$d" + index, chunk[index]);
            using var reader = command.ExecuteReader();
            while (reader.Read())
            {
                try
                {
                    // A null result leaves the document out. Only JsonException is caught here, so
                    // any other read error propagates to the caller.
                    var document = ReadLayoutEvidenceDocument(reader.GetString(1));
                    if (document != null) documents[reader.GetString(0)] = document;
                }
                catch (JsonException)
                {
                    // unreadable document JSON teaches nothing
                }
            }
        }

        var evidence = new List<LayoutFieldEvidence>();
        foreach (var layout in layouts)
        {
            // A member counts only when its id (Item1) has a confirmed type, a known first page
            // and a readable document row.
            var members = layout.Members
                .Where(member => confirmedType.ContainsKey(member.Item1) && pageOf.ContainsKey(member.Item1))
                .Select(member => (Id: member.Item1, Document: documents.GetValueOrDefault(member.Item1)))
                .Where(entry => entry.Document != null)
                .ToList();
            // A layout with no usable member adds no evidence at all.
            if (members.Count == 0) continue;
            // Each document's first page number is compared in TeachesLayoutField against the page
            // a field's evidence sits on.
            var firstPageNumbers = members.ToDictionary(entry => entry.Id, entry => pageOf[entry.Id].Number);
            // Examples from all members are grouped by field name ignoring case, so "Total" and
            // "TOTAL" from two documents form one group. The group key takes the spelling of the
            // first example seen.
            foreach (var group in members
                .SelectMany(entry => entry.Document!.Fields
                    .Where(field => TeachesLayoutField(entry.Id, confirmedType[entry.Id], firstPageNumbers[entry.Id],
                        field.Verified, field.Name, field.FieldId, field.FieldKind, !string.IsNullOrWhiteSpace(field.Value),
                        field.EvidencePageNumber, retiredFields, removedFields))
                    .Select(field => (DocumentId: entry.Id, Field: field, ValueLines: field.EvidenceLineIndexes)))
                .GroupBy(example => example.Field.Name, StringComparer.OrdinalIgnoreCase))
            {
                // Each example pairs the document's first page with the field value and its
                // evidence line indexes, in member order.
                var examples = group
                    .Select(example => (pageOf[example.DocumentId], example.Field.Value, example.ValueLines))
                    .ToList();
                evidence.Add(new LayoutFieldEvidence(layout.Id, group.Key, examples));
            }
        }
        return evidence;
    }

    /// <summary>A field teaches its layout only when it is verified, neither retired for the
    /// document nor removed from the document type, carries a value, is not a line-item or
    /// document-type field, and its evidence sits on the document's first page.</summary>
    private static bool TeachesLayoutField(
        string documentId, string documentTypeId, int firstPageNumber, bool verified, string name,
        string fieldId, string fieldKind, bool hasValue, int evidencePageNumber,
        Dictionary<string, HashSet<string>> retiredFields, HashSet<(string, string)> removedFields)
    {
        // Retirement is matched by field name per document. Removal is matched by (type id, field
        // id) and only when both are non-empty, so a field without an id is never excluded as
        // removed.
        var taught = verified
            && (!retiredFields.TryGetValue(documentId, out var retired) || !retired.Contains(name))
            && (string.IsNullOrEmpty(fieldId) || string.IsNullOrEmpty(documentTypeId)
                || !removedFields.Contains((documentTypeId, fieldId)));
        // A null kind is compared as empty. For example, a verified value whose evidence is on
        // page 2 of a document whose first page is 1 is rejected.
        return taught && hasValue
            && !(fieldKind ?? "").Equals("line-items", StringComparison.OrdinalIgnoreCase)
            && !name.Equals("Document type", StringComparison.OrdinalIgnoreCase)
            && evidencePageNumber == firstPageNumber;
    }

    private void RebuildLayoutFieldMaps(
        string jobId, IReadOnlyList<LayoutFingerprint.LearnedLayout> layouts,
        Dictionary<string, string> confirmedType, Dictionary<string, PageResult> pageOf,
        IReadOnlySet<string>? onlyLayouts = null, SqliteTransaction? transaction = null, LayoutMapPlan? plan = null)
    {
        // A given plan's maps are installed as they are. Otherwise maps are learned here with the
        // job's document types (none if the job is missing) and its shape-cut verdicts, read
        // through the caller's transaction.
        IReadOnlyList<LayoutFieldMap> maps = plan?.FieldMaps
            ?? LearnLayoutFieldMaps(jobId, layouts, confirmedType, pageOf,
                ReadJob(transaction, jobId)?.DocumentTypes ?? Array.Empty<JobDocumentTypeDefinition>(),
                ShapeCutVerdicts(jobId, transaction), transaction, null);
        // Existing rows are cleared before any insert, with onlyLayouts passed to the clear. The
        // insert loop below does not filter by onlyLayouts.
        ClearLayoutMaps("layout_field_maps", jobId, onlyLayouts, transaction);
        foreach (var map in maps)
        {
            // Each map gets its own command, and all of them run on the caller's transaction, so
            // they commit or roll back together with the clear.
            using var insertCommand = _connection.CreateCommand();
            insertCommand.Transaction = transaction;
            insertCommand.CommandText =
                "INSERT INTO layout_field_maps (job_id, layout_id, field_name, strategy, anchor, value_line_count, built_from, built_at)\n" +
                "VALUES ($jobId, $layout, $field, $strategy, $anchor, $lines, $from, $at);";
            insertCommand.Parameters.AddWithValue("$jobId", jobId);
            insertCommand.Parameters.AddWithValue("$layout", map.LayoutId);
            insertCommand.Parameters.AddWithValue("$field", map.FieldName);
            insertCommand.Parameters.AddWithValue("$strategy", map.Strategy);
            insertCommand.Parameters.AddWithValue("$anchor", map.Anchor);
            insertCommand.Parameters.AddWithValue("$lines", map.ValueLineCount);
            insertCommand.Parameters.AddWithValue("$from", map.BuiltFromExamples);
            // built_at is stored as a UTC round-trip ("O") timestamp string.
            insertCommand.Parameters.AddWithValue("$at", DateTimeOffset.UtcNow.ToString("O"));
            insertCommand.ExecuteNonQuery();
        }
        // Diagnostic summary goes to standard error, not to the store.
        Console.Error.WriteLine($"[field-map] {jobId}: rebuilt {maps.Count} maps across {layouts.Count} layouts");
    }

    // What the field mapper is told about a field: its kind, from the job's type that the layout
    // was learned for.
    private static LayoutFieldMapper.Context LayoutFieldContext(string layoutId, string fieldName,
        IReadOnlyList<JobDocumentTypeDefinition> definitions, IReadOnlyDictionary<string, string> typeOf) =>
        new(typeOf.TryGetValue(layoutId, out var typeName)
            ? definitions.Where(type => type.Name.Equals(typeName, StringComparison.OrdinalIgnoreCase))
                .SelectMany(type => type.Fields)
                .FirstOrDefault(field => field.Name.Equals(fieldName, StringComparison.OrdinalIgnoreCase))?.Kind
            : null);

    private List<LayoutFieldMap> LearnLayoutFieldMaps(
        string jobId, IReadOnlyList<LayoutFingerprint.LearnedLayout> layouts,
        Dictionary<string, string> confirmedType, Dictionary<string, PageResult> pageOf,
        IReadOnlyList<JobDocumentTypeDefinition> definitions, IReadOnlyList<ShapeCutVerdict> verdicts,
        SqliteTransaction? transaction, SqliteConnection? readConnection)
    {
        var maps = new List<LayoutFieldMap>();
        // Maps layout id to the document type name it was learned for. ToDictionary throws if two
        // layouts share an id.
        var typeOf = layouts.ToDictionary(layout => layout.Id, layout => layout.DocumentType, StringComparer.Ordinal);
        var inForce = verdicts.Where(verdict => verdict.InForce).ToArray();
        foreach (var evidence in CollectLayoutFieldEvidence(jobId, layouts, confirmedType, pageOf, transaction, readConnection))
        {
            // Learn may return null, in which case that field simply gets no map.
            var map = LayoutFieldMapper.Learn(evidence.LayoutId, evidence.FieldName, evidence.Examples,
                LayoutFieldContext(evidence.LayoutId, evidence.FieldName, definitions, typeOf));
            if (map != null) maps.Add(map);
        }
        return maps;
    }

    /// <summary>TEST seam: ANY plan derivation/serialization after a gate means the learner's
    /// process-global transaction was reopened.</summary>
    internal bool LayoutMapsLearnedUnderGateForTests { get; set; }

    /// <summary>Derive all warm-up map decisions outside the process-global learner transaction,
    /// using a private WAL snapshot for the bulk corpus. The caller installs only this in-memory
    /// plan under the write transaction.</summary>
    private LayoutMapPlan? PlanLayoutMaps(
        string jobId, IReadOnlyList<LayoutFingerprint.LearnedLayout> layouts,
        Dictionary<string, string> confirmedType, Dictionary<string, PageResult> pageOf)
    {
        // With the test flag set, no plan is made. RebuildLayoutFieldMaps, when handed a null
        // plan, then learns its maps itself.
        if (LayoutMapsLearnedUnderGateForTests) return null;
        // The probe receives a function that learns a fresh plan on every call and returns its
        // JSON only when asked, otherwise an empty string. Any probe call therefore learns again,
        // apart from the plan returned below.
        LayoutMapPlanProbeForTests?.Invoke(serialize =>
        {
            var plan = LearnLayoutMapPlan(jobId, layouts, confirmedType, pageOf);
            return serialize ? JsonSerializer.Serialize(plan, _json) : "";
        });
        return LearnLayoutMapPlan(jobId, layouts, confirmedType, pageOf);
    }

    /// <summary>TEST seam: invoked with a lazy JSON view of the complete plan, before any
    /// install transaction.</summary>
    internal Action<Func<bool, string>>? LayoutMapPlanProbeForTests { get; set; }

    private LayoutMapPlan LearnLayoutMapPlan(
        string jobId, IReadOnlyList<LayoutFingerprint.LearnedLayout> layouts,
        Dictionary<string, string> confirmedType, Dictionary<string, PageResult> pageOf)
    {
        JobDefinition? job;
        // Only the job read happens inside the Enter guard. The snapshot learning below runs after
        // the guard is released.
        using (Enter("LearnLayoutMapPlan")) job = ReadJob(jobId);
        if (job == null) return null!;
        // Fails fast with ObjectDisposedException once the store's connections are disposed,
        // before a new connection is opened.
        ObjectDisposedException.ThrowIf(Volatile.Read(ref _connectionsDisposed) != 0, this);

        // A separate read-only, unpooled connection with a private cache is used, and it is
        // disposed when the method returns.
        using var snapshotConnection = new SqliteConnection(new SqliteConnectionStringBuilder(_snapshotReadConnectionString) { Mode = SqliteOpenMode.ReadOnly, Cache = SqliteCacheMode.Private, Pooling = false }.ConnectionString);
        snapshotConnection.Open();
        // Every read below shares this one deferred transaction, so all learners see the same
        // database snapshot.
        using var read = snapshotConnection.BeginTransaction(deferred: true);
        // Confirmed table truth is read once and shared by the table, numeric and description
        // learners.
        var confirmedTable = ReadConfirmedTableTruth(snapshotConnection, _json, jobId, read);
        var fieldMaps = LearnLayoutFieldMaps(jobId, layouts, confirmedType, pageOf,
            job.DocumentTypes, ShapeCutVerdictsOn(snapshotConnection, read, jobId, () => job), read, snapshotConnection);
        return new LayoutMapPlan(
            fieldMaps,
            confirmedTable,
            LearnLayoutTableMaps(layouts, pageOf, confirmedTable),
            LearnLayoutNumericTableMaps(layouts, pageOf, confirmedTable),
            LearnLayoutLineItemDescriptionMaps(jobId, layouts, confirmedTable, snapshotConnection, read));
    }

    /// <summary>
    /// Rows from the own table and then the inherited table are pooled and grouped by layout id. A
    /// layout present in both gets one list, with its own rows first.
    /// </summary>
    public IReadOnlyDictionary<string, IReadOnlyList<LayoutFieldMap>> ReadLayoutFieldMaps(string jobId)
    {
        using var guard = Enter("ReadLayoutFieldMaps");
        var result = new Dictionary<string, IReadOnlyList<LayoutFieldMap>>(StringComparer.Ordinal);
        var rows = new List<LayoutFieldMap>();
        foreach (var table in new[] { "layout_field_maps", "inherited_layout_field_maps" })
        {
            using var fieldMapCommand = _connection.CreateCommand();
            fieldMapCommand.CommandText =
                "SELECT layout_id, field_name, strategy, anchor, value_line_count, built_from FROM " + table + " WHERE job_id = $jobId;";
            fieldMapCommand.Parameters.AddWithValue("$jobId", jobId);
            using var reader = fieldMapCommand.ExecuteReader();
            // Column order matches the LayoutFieldMap constructor: layout, field, strategy,
            // anchor, value line count, built-from count.
            while (reader.Read()) rows.Add(new LayoutFieldMap(
                reader.GetString(0), reader.GetString(1), reader.GetString(2), reader.GetString(3),
                reader.GetInt32(4), reader.GetInt32(5)));
        }
        foreach (var group in rows.GroupBy(map => map.LayoutId, StringComparer.Ordinal))
            result[group.Key] = [.. group];
        return result;
    }

    /// <summary>
    /// The inherited table is read second, so its row replaces an own row for the same layout id.
    /// Dedicated routes are added last.
    /// </summary>
    public IReadOnlyDictionary<string, LayoutTableMapper.TableMap> ReadLayoutTableMaps(string jobId)
    {
        using var guard = Enter("ReadLayoutTableMaps");
        var result = new Dictionary<string, LayoutTableMapper.TableMap>(StringComparer.Ordinal);
        foreach (var table in new[] { "layout_table_maps", "inherited_layout_table_maps" })
        {
        using var command = _connection.CreateCommand();
        // The separator version is the specific one Invoice uses. Other formats keep their
        // semantically current renderer; a stale non-null row in any of them reads as absent
        // and the one-time table learner relearns it once under the lock.
        command.CommandText =
            "SELECT layout_id, header_anchor, footer_anchor, built_from, description_separator, header_variants FROM " + table + "\n" +
            "WHERE job_id = $jobId AND renderer_version = (CASE WHEN description_separator IS NULL THEN $renderer ELSE $separatorRenderer END + CASE WHEN header_variants IS NULL THEN 0 ELSE 4000 END);";
        command.Parameters.AddWithValue("$jobId", jobId);
        command.Parameters.AddWithValue("$renderer", 3);
        command.Parameters.AddWithValue("$separatorRenderer", LayoutTableMapper.RendererVersionFor('—'));
        using var reader = command.ExecuteReader();
        while (reader.Read())
        {
            IReadOnlyList<string>? headerVariants;
            // Corrupt header-variant JSON skips only this row.
            try { headerVariants = reader.IsDBNull(5) ? null : JsonSerializer.Deserialize<string[]>(reader.GetString(5), _json); }
            catch (JsonException) { continue; }  // corrupt sidecar -> absent; one relearn, never table-lock the worker
            // A stored JSON null deserializes to null even though the column is not NULL, so such
            // a row is skipped too.
            if (!reader.IsDBNull(5) && headerVariants == null) continue;
            // Deployment row integrity: shared with the learner — bad headers -> absent -> relearn, not rebuild.
            if (!LayoutTableMapper.ValidHeaders(reader.GetString(1), headerVariants)) continue;
            // The separator is taken from the first character of the stored string.
            result[reader.GetString(0)] =
                new LayoutTableMapper.TableMap(reader.GetString(0), reader.GetString(1), reader.GetString(2), reader.GetInt32(3)) { DescriptionSeparator = reader.IsDBNull(4) ? null : reader.GetString(4)[0], HeaderVariants = headerVariants };
        }
        }
        // Routes added here can replace table maps already read for the same layout id.
        AddDedicatedTableRoutes(jobId, result);
        return result;
    }

    /// <summary>Persistent, layout-scoped LEFTMOST quantity→unit price→amount routes. Cached
    /// load reads rows only; no page/native extraction. Version is the row gate so an alternate
    /// learner that writes a valid row at the old version 0 cannot poison this rule.</summary>
    public IReadOnlyDictionary<string, LayoutNumericTableMapper.NumericMap> ReadLayoutNumericTableMaps(
        string jobId)
    {
        using var guard = Enter("ReadLayoutNumericTableMaps");
        var result = new Dictionary<string, LayoutNumericTableMapper.NumericMap>(StringComparer.Ordinal);
        // As with table maps, an inherited row overwrites an own row for the same layout.
        foreach (var table in new[] { "layout_numeric_table_maps", "inherited_layout_numeric_table_maps" })
        {
        using var command = _connection.CreateCommand();
        // Versions 1 (row-rule), 1003 (spatial-grid), 2 (portable compact; no spatial
        // geometry). Unknown versions are invisible.
        command.CommandText = "SELECT layout_id, quantity_from_right, unit_price_from_right,\n       amount_from_right, footer_anchor, built_from_documents,\n       supporting_rows, refused_rows, evidence_json, renderer_version\nFROM " + table + "\n" +
            "WHERE job_id = $jobId AND renderer_version IN (" +
            "$renderer, $spatialRenderer, $compactRenderer" +
            ");";
        // Only these three stored versions pass the IN filter. Rows with any other version are
        // never read.
        command.Parameters.AddWithValue("$jobId", jobId);
        command.Parameters.AddWithValue("$renderer", 1);
        command.Parameters.AddWithValue("$spatialRenderer", 1003);
        command.Parameters.AddWithValue("$compactRenderer", 2);
        using var reader = command.ExecuteReader();
        while (reader.Read())
        {
            var quantity = reader.GetInt32(1);
            var unitPrice = reader.GetInt32(2);
            var amount = reader.GetInt32(3);
            var footer = reader.GetString(4);
            var builtFromDocuments = reader.GetInt32(5);
            var supportingRows = reader.GetInt32(6);
            var refusedRows = reader.GetInt32(7);
            IReadOnlyList<LayoutNumericTableMapper.NumericMapEvidence>? evidence;
            try
            {
                evidence = JsonSerializer.Deserialize<List<LayoutNumericTableMapper.NumericMapEvidence>>(
                    reader.GetString(8), _json);
            }
            catch (JsonException)
            {
                continue;
            }

            // A private successed cache is advisory: malformed rows miss in the hot lookup.
            if (quantity < 1 || unitPrice < 1 || amount < 1 || quantity == unitPrice ||
                quantity == amount || unitPrice == amount || string.IsNullOrWhiteSpace(footer) ||
                builtFromDocuments < 3 || refusedRows < 0 || evidence == null ||
                evidence.Count != builtFromDocuments || evidence.Any(item => string.IsNullOrWhiteSpace(item.DocumentId)) ||
                evidence.Select(item => item.DocumentId).Distinct(StringComparer.Ordinal).Count() != builtFromDocuments ||
                evidence.Sum(item => item.SupportingRows) != supportingRows ||
                evidence.Sum(item => item.RefusedRows) != refusedRows)
                continue;

            var layoutId = reader.GetString(0);
            // GridRendererVersion keeps the stored version (1, 1003 or 2), so a consumer can tell
            // which accepted version the row came from.
            result[layoutId] = new LayoutNumericTableMapper.NumericMap(
                layoutId, quantity, unitPrice, amount, footer, builtFromDocuments, supportingRows, refusedRows, evidence)
            { GridRendererVersion = reader.GetInt32(9) };
        }
        }
        return result;
    }

    internal Action<int>? AfterLayoutCorpusChunkForTests { get; set; }

    /// <summary>
    /// Both wrappers read materialized pages. This one discards the corpus key and returns only the
    /// rows.
    /// </summary>
    private List<(string Id, string Text, PageResult? Layout, bool Confirmed, string DocumentTypeId)>
        FirstPagesWithVerdictOfUnlocked(string jobId, bool includeLegacyCandidates = false)
        => ReadFirstPagesWithVerdictUnlocked(jobId, includeLegacyCandidates, wantKey: false).Rows;

    private CorpusForLearn FirstPagesWithVerdictKeyedOfUnlocked(string jobId, bool includeLegacyCandidates = false)
        => ReadFirstPagesWithVerdictUnlocked(jobId, includeLegacyCandidates, wantKey: true);

    private SlimCorpusForLearn FirstPagesWithVerdictSlimKeyedOfUnlocked(string jobId, bool includeLegacyCandidates = false)
    {
        // Bounded-memory corpus read without materialized page bodies.
        var slimRead = ReadLayoutCorpusInPieces(
            jobId, includeLegacyCandidates, "layout-corpus-slim", wantKey: true, keepPages: false);
        return new SlimCorpusForLearn(slimRead.Entries, slimRead.CorpusKey);
    }

    /// <summary>Materialized-page corpus read; each call is counted.</summary>
    private CorpusForLearn ReadFirstPagesWithVerdictUnlocked(
        string jobId, bool includeLegacyCandidates, bool wantKey)
    {
        // Interlocked keeps the count of materialized-page reads exact when reads run
        // concurrently.
        Interlocked.Increment(ref _corpusPageReads);
        var read = ReadLayoutCorpusInPieces(
            jobId, includeLegacyCandidates, "layout-corpus", wantKey: wantKey, keepPages: true);
        return new CorpusForLearn(read.Corpus, read.CorpusKey);
    }
}
