/*
 * Derives a job's teaching proof from its dedicated answers, confirmed table truth and first table
 * predictions, then adds the layout field and table maps read from the database on each call.
 * Per-field parts, table parts and the merged proof are cached per job in _fieldProofs,
 * _tableProofs and _ledgerProofs, keyed by revision signatures, and all three are rebuilt under a
 * lock on _ledgerProofs. Document-type tuning receipts are written and read only while the job's
 * newest tuning passes the credited conditions, which AddCreditedTuningParameters binds for both
 * statements. Small JSON, key and value helpers shared across the store follow.
 */
using System.Collections.Concurrent;
using System.Globalization;
using System.Runtime.CompilerServices;
using System.Text.Json;
using ZaldaRen.SemanticReader;
using Microsoft.Data.Sqlite;
namespace ZaldaRen.DocumentEngine;
// The store's teaching-proof derivation, the document-type tuning receipts, and small shared helpers.
internal sealed partial class DocumentStore : IDisposable
{
    /// <summary>
    /// Admission goes through Enter with the "SaveBatch" name and returns the Guard it produces.
    /// </summary>
    private Guard Admit() => Enter("SaveBatch");

    /// <summary>
    /// Reports false when no JobOperations instance is set.
    /// </summary>
    private bool BusyWithExtraction() => JobOperations?.HasForegroundOperations ?? false;

    // A job's teaching proof, derived from its dedicated answers and its confirmed table truth. The
    // per-field and table parts are cached per job under the revisions they were built from and are
    // reused while incremental derivations are on; the layout field and table maps are read each call.
    private TeachingProof ReadTeachingProof(
        string jobId, IReadOnlyList<JobDocumentTypeDefinition> types,
        SqliteTransaction? transaction, ConfirmedTableTruthReplay? tableTruth = null)
    {
        // Keys are the trimmed, upper-cased type name paired with the upper-cased field name, and
        // only active types count. TryAdd keeps the first kind when two active types map to the
        // same pair.
        var fieldKinds = new Dictionary<(string DocumentType, string Field), string>();
        foreach (var type in types.Where(t => t.Status == "active"))
            foreach (var field in type.Fields)
                fieldKinds.TryAdd((type.Name.Trim().ToUpperInvariant(), field.Name.ToUpperInvariant()), field.Kind);

        var answers = DedicatedAnswerParts(jobId, transaction);
        // A caller-supplied truth is used only when incremental derivations are off, and it
        // carries revision -1. Every cache check below requires truthRevision >= 0, so that path
        // always rebuilds. With incremental derivations on, the supplied truth is ignored and the
        // stored truth and its revision are read instead.
        var (truth, truthRevision) = tableTruth is not null && !IncrementalDerivations
            ? (tableTruth, -1L) : ConfirmedTableTruthWithRevision(jobId, transaction);
        var tables = FirstTablePredictionParts(jobId, transaction);
        // The whole-proof key joins the three revisions with the field-kind signature, for example
        // "4/7/2/INVOICE|TOTAL=currency". A change in any answer, truth or table revision, or in
        // any active field kind, misses this cache.
        var key = $"{answers.Revision}/{truthRevision}/{tables.Revision}/{string.Join(";", fieldKinds.Select(pair => $"{pair.Key.DocumentType}|{pair.Key.Field}={pair.Value}"))}";

        TeachingProof? demonstrated = null;
        // This lock on _ledgerProofs also guards _fieldProofs and _tableProofs, which are only
        // touched inside it.
        lock (_ledgerProofs)
            if (IncrementalDerivations && truthRevision >= 0 &&
                _ledgerProofs.TryGetValue(jobId, out var cached) && cached.Signature == key)
                demonstrated = cached.Proof;
        if (demonstrated is null)
        {
        demonstrated = new TeachingProof();
        // The field-level cache depends only on field kinds, not on revisions, so a changed kind
        // invalidates every per-field proof of the job.
        var signature = string.Join(";", fieldKinds.Select(pair => $"{pair.Key.DocumentType}|{pair.Key.Field}={pair.Value}"));
        lock (_ledgerProofs)
        {
        // A job with no entry yields a default tuple whose Signature is null. That never equals
        // the joined signature, so Proofs is never dereferenced in that case.
        var fieldSignature = _fieldProofs.GetValueOrDefault(jobId);
        var fieldProofs = new Dictionary<(string DocumentId, string FieldId), (long Version, List<DedicatedAnswer> Answers, TeachingProof? Proof)>();
        var key_answer = DedicatedAnswerIndex(jobId, transaction);
        foreach (var itemKey in key_answer.ByKey.Keys)
        {
            var version = key_answer.KeyVersions[itemKey];
            // A cached per-field entry is considered only under incremental derivations with a
            // real truth revision and an unchanged kind signature.
            var cached_answer = IncrementalDerivations && truthRevision >= 0 &&
                fieldSignature.Signature == signature &&
                fieldSignature.Proofs.TryGetValue(itemKey, out var value)
                ? value : default;
            // Exact reuse: the key's answer version is unchanged, so the cached proof is merged as
            // is.
            if (cached_answer.Proof is not null && cached_answer.Version == version)
            {
                fieldProofs[itemKey] = cached_answer;
                demonstrated.MergeFrom(cached_answer.Proof);
                continue;
            }
            var fieldList = key_answer.ByKey[itemKey];
            // The kind is null when no active type defines this pair.
            var type = fieldKinds.GetValueOrDefault(itemKey);
            var reusePrefix = 0;
            TeachingProof itemProof;
            // Prefix reuse applies when the cached answers are the same object instances as the
            // start of the current list. For example, with 3 cached and 5 current answers, the
            // cached proof is cloned and only answers at indices 3 and 4 are recorded.
            if (cached_answer.Proof is not null && cached_answer.Answers.Count <= fieldList.Count &&
                cached_answer.Answers.Zip(fieldList).All(pair => ReferenceEquals(pair.First, pair.Second)))
            {
                // The cached proof is cloned before it is extended so the earlier cache entry is
                // not mutated. When the counts are equal, nothing is recorded, so the proof is
                // shared.
                itemProof = cached_answer.Answers.Count == fieldList.Count ? cached_answer.Proof : cached_answer.Proof.Clone();
                reusePrefix = cached_answer.Answers.Count;
            }
            else itemProof = new TeachingProof();
            for (var index = reusePrefix; index < fieldList.Count; ++index)
            {
                // A missing verified value is recorded as an empty string.
                itemProof.RecordField(itemKey.Item1, itemKey.Item2, type,
                    fieldList[index].Example.PredictedValue,
                    fieldList[index].Example.VerifiedValue ?? "",
                    fieldList[index].Source, fieldList[index].Layout);
            }
            // The stored list is a copy, so a later prefix check compares against the answers as
            // they were at this point.
            fieldProofs[itemKey] = (version, fieldList.ToList(), itemProof);
            demonstrated.MergeFrom(itemProof);
        }
        // The job's field cache is replaced wholesale, so keys no longer present in the answer
        // index drop out.
        _fieldProofs[jobId] = (signature, fieldProofs);
        // Table parts depend only on the truth and table revisions, not on field kinds.
        var tableSignature = $"{truthRevision}/{tables.Revision}";
        if (!IncrementalDerivations || truthRevision < 0 ||
            !_tableProofs.TryGetValue(jobId, out var tableCache) || tableCache.Signature != tableSignature)
        {
            var tableProof = new TeachingProof();
            // Each document with truth rows is recorded against its first-table prediction parts,
            // or the default value when it has none.
            foreach (var (documentId, truthRows) in truth.RowsByDocument)
                tableProof.RecordTable(documentId, tables.Parts.GetValueOrDefault(documentId), truthRows);
            _tableProofs[jobId] = tableCache = (tableSignature, tableProof);
        }
        demonstrated.MergeFrom(tableCache.Proof);
        // The merged proof is cached under the full key, so the next call with the same key skips
        // all per-field and table work.
        _ledgerProofs[jobId] = (key, demonstrated);
        }
        }
        var result = demonstrated.Clone();
        // The layout field and table maps are added to a copy, so the cached proof stays as derived.
        foreach (var (table, pattern) in new[] {
            ("layout_field_maps", "built_from"), ("inherited_layout_field_maps", "built_from") })
        {
            // Table names and column names are interpolated from the fixed arrays here, and only
            // the job id is bound as a parameter.
            using var maps = _connection.CreateCommand();
            maps.Transaction = transaction;
            maps.CommandText = $"SELECT layout_id,field_name,{pattern} FROM {table} WHERE job_id=$job;";
            maps.Parameters.AddWithValue("$job", jobId);
            using var map = maps.ExecuteReader();
            // Rows from the inherited_ tables are flagged as inherited.
            while (map.Read()) result.AddFieldMap(map.GetString(0), map.GetString(1), map.GetInt32(2),
                table.StartsWith("inherited_", StringComparison.Ordinal));
        }
        // The numeric table maps take their count from built_from_documents. Only the inherited_
        // tables are flagged inherited, and learning_table_routes never is.
        foreach (var (table, pattern) in new[] {
            ("layout_table_maps", "built_from"), ("inherited_layout_table_maps", "built_from"),
            ("layout_numeric_table_maps", "built_from_documents"), ("inherited_layout_numeric_table_maps", "built_from_documents"),
            ("learning_table_routes", "built_from") })
        {
            using var tables_from = _connection.CreateCommand();
            tables_from.Transaction = transaction;
            tables_from.CommandText = $"SELECT layout_id,{pattern} FROM {table} WHERE job_id=$job;";
            tables_from.Parameters.AddWithValue("$job", jobId);
            using var rows = tables_from.ExecuteReader();
            while (rows.Read()) result.AddTableMap(rows.GetString(0), rows.IsDBNull(1) ? 0 : rows.GetInt32(1), table.StartsWith("inherited_", StringComparison.Ordinal));
        }
        return result;
    }

    // Records that a document was typed under the job's newest tuning, provided that tuning is still
    // credited: adopted after the last document-type reset, measured, better than what it replaced,
    // and adopted with the given parameters.
    private void RecordTypeTuningUse(SqliteTransaction transaction, string jobId, string batchId,
        string documentId, string documentType, TypeProfileTuning tuning)
    {
        using var command = _connection.CreateCommand();
        command.Transaction = transaction;
        // INSERT … SELECT yields no row when the job's newest tuning fails any credited condition,
        // so nothing is written. The reset and adoption times are compared as text. With no reset
        // row, COALESCE gives '', which any non-empty adopted_at exceeds.
        command.CommandText = """
            INSERT INTO learning_type_tuning_uses(job_id,batch_id,document_id,adopted_at,document_type,used_at)
            SELECT $job,$batch,$document,t.adopted_at,$type,$now
            FROM job_type_tuning t
            WHERE t.job_id=$job
              AND t.adopted_at=(SELECT MAX(adopted_at) FROM job_type_tuning WHERE job_id=$job)
              AND t.adopted_at > COALESCE((SELECT MAX(created_at) FROM learning_resets
                  WHERE job_id=$job AND scope='document-type' AND origin='reset'),'')
              AND t.labels_measured>0 AND t.fitness_after>t.fitness_before
              AND t.examples_needed=$examples AND t.stability_share=$stability
              AND t.distinguishing_share=$distinguishing AND t.matching_cues_needed=$cues
              AND t.coverage_floor=$coverage AND t.winning_margin=$margin
            ON CONFLICT(job_id,batch_id,document_id) DO UPDATE SET
                adopted_at=excluded.adopted_at,document_type=excluded.document_type,used_at=excluded.used_at
            """;
        // The same receipt again is no new use: it is left as it stands, so a settle run again writes nothing.
        command.CommandText += " WHERE learning_type_tuning_uses.adopted_at IS NOT excluded.adopted_at" +
            "   OR learning_type_tuning_uses.document_type IS NOT excluded.document_type;";
        command.Parameters.AddWithValue("$batch", batchId);
        command.Parameters.AddWithValue("$document", documentId);
        command.Parameters.AddWithValue("$type", documentType);
        // The time is written in the round-trip "O" format, in UTC.
        command.Parameters.AddWithValue("$now", DateTimeOffset.UtcNow.ToString("O"));
        // This call also binds $job, which the statement uses both for the insert and in its
        // conditions.
        AddCreditedTuningParameters(command, jobId, tuning);
        command.ExecuteNonQuery();
    }

    // Binds the job and the tuning parameters the credited-tuning conditions compare against.
    private static void AddCreditedTuningParameters(SqliteCommand command, string jobId, TypeProfileTuning tuning)
    {
        command.Parameters.AddWithValue("$job", jobId);
        command.Parameters.AddWithValue("$examples", tuning.ExamplesNeeded);
        command.Parameters.AddWithValue("$stability", tuning.StabilityShare);
        command.Parameters.AddWithValue("$distinguishing", tuning.DistinguishingShare);
        command.Parameters.AddWithValue("$cues", tuning.MatchingCuesNeeded);
        command.Parameters.AddWithValue("$coverage", tuning.CoverageFloor);
        command.Parameters.AddWithValue("$margin", tuning.WinningMargin);
    }

    // The adoption time of the job's newest credited tuning and every document's recorded tuning use;
    // no uses at all when there is no credited head.
    private static (string? AdoptedAt, Dictionary<(string BatchId, string DocumentId), (string AdoptedAt, string DocumentType)> Uses) ReadTuningReceipts(
        SqliteConnection connection, SqliteTransaction? transaction, string jobId, TypeProfileTuning tuning)
    {
        // These conditions match the SELECT in RecordTypeTuningUse, so a head is found exactly
        // when a receipt could have been written.
        using var head = connection.CreateCommand();
        head.Transaction = transaction;
        head.CommandText = """
            SELECT t.adopted_at FROM job_type_tuning t
            WHERE t.job_id=$job
              AND t.adopted_at=(SELECT MAX(adopted_at) FROM job_type_tuning WHERE job_id=$job)
              AND t.adopted_at > COALESCE((SELECT MAX(created_at) FROM learning_resets
                  WHERE job_id=$job AND scope='document-type' AND origin='reset'),'')
              AND t.labels_measured>0 AND t.fitness_after>t.fitness_before
              AND t.examples_needed=$examples AND t.stability_share=$stability
              AND t.distinguishing_share=$distinguishing AND t.matching_cues_needed=$cues
              AND t.coverage_floor=$coverage AND t.winning_margin=$margin;
            """;
        AddCreditedTuningParameters(head, jobId, tuning);
        // ExecuteScalar returns null when no tuning qualifies, and the as cast also turns a
        // database NULL into null.
        var headAdoptedAt = head.ExecuteScalar() as string;
        var uses = new Dictionary<(string BatchId, string DocumentId), (string AdoptedAt, string DocumentType)>();
        // Without a credited head, the receipts table is not read at all.
        if (headAdoptedAt is null) return (null, uses);
        using var command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = "SELECT batch_id, document_id, adopted_at, document_type FROM learning_type_tuning_uses WHERE job_id=$job;";
        command.Parameters.AddWithValue("$job", jobId);
        using var reader = command.ExecuteReader();
        while (reader.Read()) uses[(reader.GetString(0), reader.GetString(1))] = (reader.GetString(2), reader.GetString(3));
        return (headAdoptedAt, uses);
    }

    // How many distinct credited tunings, and how many receipts, back documents whose type came from
    // confirmed examples under the type the receipt recorded.
    private (int Judgements, int Receipts) ReadTypeTuningUse(string jobId)
    {
        // Reads on the separate read connection without a transaction, so it sees only committed
        // rows.
        using var command = _readConnection.CreateCommand();
        command.CommandText = """
            SELECT COUNT(DISTINCT u.adopted_at), COUNT(*)
            FROM learning_type_tuning_uses u
            JOIN batch_documents d ON d.job_id=u.job_id AND d.batch_id=u.batch_id AND d.document_id=u.document_id
            JOIN job_type_tuning t ON t.job_id=u.job_id AND t.adopted_at=u.adopted_at
            WHERE u.job_id=$job AND t.labels_measured>0 AND t.fitness_after>t.fitness_before
              -- A tuning adopted before the job's document-type learning was reset no longer
              -- counts, as in RecordTypeTuningUse and ReadLayoutImprovementUse.
              AND t.adopted_at > COALESCE((SELECT MAX(created_at) FROM learning_resets
                  WHERE job_id=$job AND scope='document-type' AND origin='reset'),'')
              AND d.document_type=u.document_type COLLATE NOCASE
              AND COALESCE(d.document_type_source,json_extract(d.document_json,'$.documentTypeSource'))='confirmed-examples';
            """;
        command.Parameters.AddWithValue("$job", jobId);
        using var reader = command.ExecuteReader();
        // An aggregate query always returns one row, so both counts are 0 when nothing matches.
        reader.Read();
        return (reader.GetInt32(0), reader.GetInt32(1));
    }

    /// <summary>
    /// Joins the evidence key and the schema key with a colon.
    /// </summary>
    internal static string FieldPlanKey(DedicatedFieldPlan candidate) =>
        candidate.EvidenceKey + ":" + candidate.SchemaKey;

    // A replay measurement is sound when its counts are not negative and every answer names a distinct
    // document and field.
    internal static bool IsSoundReplayMeasurement(BarcodeReplayMeasurement measured) =>
        measured.UnconfirmedFields >= 0 && measured.UnmeasuredTables >= 0 &&
        measured.Answers.All(answer => !string.IsNullOrWhiteSpace(answer.DocumentId) && !string.IsNullOrWhiteSpace(answer.FieldId)) &&
        measured.Answers.Select(answer => (answer.DocumentId, answer.FieldId)).Distinct().Count() == measured.Answers.Count;

    /// <summary>
    /// Serializing the parts as a JSON array keeps keys distinct even when a part contains
    /// separator characters. The generation is written in the invariant culture.
    /// </summary>
    private static string TableWorkKey(TableWork work) =>
        JsonSerializer.Serialize(new[]
        {
            work.Plan.DocumentType, work.Plan.LayoutId, work.Plan.EvidenceKey, work.Plan.SchemaKey, work.Plan.SourceKey,
            work.Generation.ToString(CultureInfo.InvariantCulture)
        });

    /// <summary>
    /// Null or empty input gives false. The match is case-sensitive and requires the trailing space
    /// after "Source".
    /// </summary>
    internal static bool HasSourceReason(IEnumerable<string>? reasons) =>
        reasons is not null && reasons.Any(reason => reason.StartsWith("Source ", StringComparison.Ordinal));

    internal static bool FeaturesHaveSourceReason(string featuresJson)
    {
        try
        {
            // Malformed JSON is caught below and reported as having no source reason. Non-string
            // array items are skipped.
            using var document = JsonDocument.Parse(featuresJson);
            return document.RootElement.TryGetProperty("reasons", out var reasons) &&
                reasons.ValueKind == JsonValueKind.Array &&
                reasons.EnumerateArray().Any(reason => reason.ValueKind == JsonValueKind.String &&
                    (reason.GetString() ?? "").StartsWith("Source ", StringComparison.Ordinal));
        }
        catch (JsonException)
        {
            return false;
        }
    }

    /// <summary>
    /// Both parts are upper-cased but, unlike the field-kind keys in ReadTeachingProof, the type is
    /// not trimmed.
    /// </summary>
    internal static string TypeFieldKey(string type, string field) =>
        type.ToUpperInvariant() + "/" + field.ToUpperInvariant();

    internal static bool IsNegativeAmount(string? value)
    {
        // The value is read as a currency, and only a canonical value that parses as a decimal
        // below zero counts. Zero, blank input and unparseable values give false.
        var canonical = FieldValueInterpreter.Interpret("currency", value ?? "").CanonicalValue;
        return canonical is not null &&
            decimal.TryParse(canonical, NumberStyles.Number, CultureInfo.InvariantCulture, out var amount) &&
            amount < 0m;
    }

    /// <summary>
    /// Pairs a refusal reason with no regrouped window.
    /// </summary>
    private static (RegroupedWindow?, string) RegroupRefused(string reason) => (null, reason);

    // The parsed JSON's root as a one-element sequence; empty for blank or malformed JSON.
    internal static IEnumerable<JsonElement> RootElements(string? json)
    {
        if (string.IsNullOrWhiteSpace(json)) return Array.Empty<JsonElement>();
        try
        {
            using var document = JsonDocument.Parse(json);
            // The root is cloned because the JsonDocument is disposed when this block exits.
            return [document.RootElement.Clone()];
        }
        catch (JsonException)
        {
            return Array.Empty<JsonElement>();
        }
    }

    // The first page number of every document listed under a root's "documents" array.
    internal static HashSet<int> DocumentStartPages(string? json)
    {
        var pages = new HashSet<int>();
        foreach (var root in RootElements(json))
        {
            // Roots that are not objects, or that lack a "documents" array, contribute nothing.
            if (root.ValueKind != JsonValueKind.Object || !root.TryGetProperty("documents", out var documents) ||
                documents.ValueKind != JsonValueKind.Array)
                continue;
            foreach (var document in documents.EnumerateArray())
            {
                // Only the first element of each "pages" array is used, and only when it is an
                // Int32 number. Empty arrays and other value kinds are skipped, and the set drops
                // repeated pages.
                if (document.ValueKind == JsonValueKind.Object && document.TryGetProperty("pages", out var documentPages) &&
                    documentPages.ValueKind == JsonValueKind.Array && documentPages.GetArrayLength() > 0 &&
                    documentPages[0].ValueKind == JsonValueKind.Number && documentPages[0].TryGetInt32(out var page))
                    pages.Add(page);
            }
        }
        return pages;
    }

    internal static void AddDocument<TKey>(Dictionary<TKey, HashSet<string>> target, TKey key, string document)
        where TKey : notnull
    {
        // The set for a key is created on first use, and adding a document that is already present
        // changes nothing.
        if (!target.TryGetValue(key, out var documents))
            target[key] = documents = new HashSet<string>();
        documents.Add(document);
    }
}
