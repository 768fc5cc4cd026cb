/*
 * Measures, caches and applies a job's type evidence, and turns imported truth rows into document
 * results and training-set entries. MeasuredTypeEvidence stamps the job's confirmations, returns
 * the cached measurement while that stamp holds, and otherwise backfills page cues, reads examples
 * and confirmed values in one snapshot and runs TypeEvidenceLearning.Measure. TypeEvidenceFor
 * combines that measurement with the adopted signals from the tuning table, and falls back to the
 * case route when nothing is adopted. Answerable and TruthRowEntry both read one stored
 * DocumentResult against a type definition and a truth row, but each decides "retyped" by its own
 * rule.
 */
using System.Diagnostics;
using System.Globalization;
using System.Text.Json;
using Microsoft.Data.Sqlite;

namespace ZaldaRen.DocumentEngine;

internal sealed partial class DocumentStore : IDisposable
{
    /// <summary>
    /// Marks the given identities of one job as done in job_imported_truth. An empty sequence
    /// serialises to an empty JSON array and updates nothing.
    /// </summary>
    private void FinishTruthRows(string jobId, IEnumerable<string> identities)
    {
        using var guard = Enter(nameof(FinishTruthRows));
        // The guard from Enter stays held until the method returns, because of the using
        // declaration.
        using var command = _connection.CreateCommand();
        command.CommandText = "UPDATE job_imported_truth SET state = $done WHERE job_id = $j AND identity IN (SELECT value FROM json_each($identities));";
        command.Parameters.AddWithValue("$j", jobId);
        command.Parameters.AddWithValue("$done", Done);
        // The identity list travels as one JSON array parameter that json_each expands inside the
        // IN clause, so any number of identities needs a single statement.
        command.Parameters.AddWithValue("$identities", JsonSerializer.Serialize(identities.ToList()));
        command.ExecuteNonQuery();
    }

    /// <summary>
    /// Reshapes a stored result so it can answer for the given type. When the document is retyped,
    /// other stored fields are dropped, and fields the type defines are renamed copies or empty
    /// placeholders. Otherwise the stored fields are kept, and blanks are added only for defined
    /// fields that the truth row names.
    /// </summary>
    private static DocumentResult Answerable(DocumentResult stored, JobDocumentTypeDefinition type, TruthRow row)
    {
        // The document counts as retyped only when both the id and the trimmed name differ. For
        // example, stored "Invoice" against type name "invoice" with a new id is not retyped.
        var retyped = !string.Equals(stored.DocumentTypeId, type.Id, StringComparison.Ordinal) && !stored.DocumentType.Trim().Equals(type.Name, StringComparison.OrdinalIgnoreCase);
        // Placeholders point at the first stored page, or at page 1 when the result has no pages.
        var pageNumber = stored.Pages.Count > 0 ? stored.Pages[0].Number : 1;
        var fields = new List<FieldResult>();
        foreach (var field in stored.Fields)
        {
            // When retyped, the "Document type" field is kept but takes the new type's name and
            // loses its verification.
            if (field.Name.Equals("Document type", StringComparison.OrdinalIgnoreCase)) fields.Add(retyped ? field with { Value = type.Name, Verified = false } : field);
            else if (!retyped) fields.Add(field);
        }
        // Names the truth row answers, whether with a value or as empty, trimmed so they match
        // definition names.
        var truthNames = (row.Fields?.Keys ?? Enumerable.Empty<string>()).Concat(row.Empty ?? []).Select(name => name.Trim()).ToList();

        // Line-item definitions are skipped; only flat fields are matched or filled.
        foreach (var definition in type.Fields.Where(field => !field.Kind.Equals("line-items", StringComparison.OrdinalIgnoreCase)))
        {
            var storedField = stored.Fields.FirstOrDefault(field => field.Name.Equals(definition.Name, StringComparison.OrdinalIgnoreCase));
            // Not retyped and already present: the field was copied unchanged in the loop above.
            if (!retyped && storedField is not null) continue;
            // Retyped and present: the stored reading is kept but takes the definition's name, id
            // and kind, unverified.
            if (storedField is not null) fields.Add(storedField with { Name = definition.Name, FieldId = definition.Id, FieldKind = definition.Kind, Verified = false });
            else if (retyped || truthNames.Any(name => name.Equals(definition.Name, StringComparison.OrdinalIgnoreCase))) fields.Add(new FieldResult(definition.Name, "", 0d, "imported truth", true, pageNumber, Array.Empty<int>(), null, "unparsed", null, false, null, definition.Id, definition.Kind));
        }

        return retyped
            ? stored with { DocumentType = type.Name, DocumentTypeId = type.Id, DocumentTypeSchemaVersion = type.SchemaVersion, DocumentTypeVerified = false, Fields = fields }
            : stored with { Fields = fields };
    }

    // One imported truth row as a training-set entry, with each of its
    // answers recorded.
    private static JobTrainingSetDocument TruthRowEntry(DocumentResult stored, JobDocumentTypeDefinition type, TruthRow row, string identity)
    {
        // Each answer is the person's, a correction where the stored reading said otherwise.
        JobTrainingSetAnswer Answer(string name, string value)
        {
            // The stored reading is found by name, ignoring case; a missing field reads as an
            // empty value.
            var read = stored.Fields.FirstOrDefault(field => field.Name.Equals(name, StringComparison.OrdinalIgnoreCase));
            // Values are compared trimmed but case-sensitive. Stored "12.50 " against "12.50" is
            // verified, while "abc" against "ABC" is a correction.
            var kind = (read?.Value ?? "").Trim().Equals(value.Trim(), StringComparison.Ordinal) ? "field-value-verified" : "field-value-correction";
            return new JobTrainingSetAnswer(name, value, null, null, "person", kind, null, read?.Value, read?.Confidence, null);
        }
        // Valued answers come first, then one empty answer per name the row lists as empty.
        var answers = (row.Fields ?? new Dictionary<string, string>()).Select(field => Answer(field.Key, field.Value))
            .Concat((row.Empty ?? []).Select(name => Answer(name, "")))
            .ToList();
        var planned = type.Fields.Where(field => !field.Kind.Equals("line-items", StringComparison.OrdinalIgnoreCase)).ToList();
        // Complete only when the type has no line-item fields and every field is named in the
        // row's values or empties; a type with no fields at all is complete.
        var complete = planned.Count == type.Fields.Count && planned.All(field => row.Fields?.Keys.Any(name => name.Equals(field.Name, StringComparison.OrdinalIgnoreCase)) == true || (row.Empty ?? []).Any(name => name.Equals(field.Name, StringComparison.OrdinalIgnoreCase)));
        // Unlike Answerable, only the trimmed name decides a retype here; the type id is not
        // compared.
        var retyped = !stored.DocumentType.Trim().Equals(type.Name, StringComparison.OrdinalIgnoreCase);
        var documentType = new JobTrainingSetType(type.Name, "person", retyped ? "document-type-correction" : "document-type-verified", null, stored.DocumentType, stored.DocumentTypeConfidence);
        return new JobTrainingSetDocument(1, identity, row.SourceKey, [], "train", documentType, answers, complete, null, [], stored);
    }

    /// <summary>
    /// When the job cannot be read, an all-zero measurement with no verdicts or results is
    /// returned, carrying only the explanatory text.
    /// </summary>
    public TypeEvidenceMeasurement MeasureTypeEvidence(string jobId)
        => MeasuredTypeEvidence(jobId)?.Measurement ?? new TypeEvidenceMeasurement(0, 0, null, Array.Empty<TypeEvidenceVerdict>(), Array.Empty<TypeCueVerdict>(), 0, 0, 0, Array.Empty<TypeEvidenceTypeResult>(), "Each confirmed document replayed in the order it was confirmed, knowing only the answers before it, against the type it had when it was confirmed. Put right and turned wrong count changed answers only; a turned-wrong answer costs four put right. Each nearest-document bar and each distinctive-phrase setting is its own signal, and per type the licensed one that pays best is kept; in-force signals answer together only when they agree, and each adopted signal must, together with the others, put four right for each answer it turns wrong within every confirmed type it harms, or it is held (worst first). Held-back counts hold each confirmed sender out in turn, the signal knowing only the others; a page printing no confirmed sender hears only what they proved. Cues are shares of confirmed documents carrying them that were confirmed as their type. Recent counts are the newest 1,000 confirmations.");

    // The job's case route answers types on its own; the measured evidence
    // replaces it only while at least one signal is in force.
    internal TypeEvidence TypeEvidenceFor(string jobId)
    {
        var route = CaseRouteFor(jobId);
        // The case route gives evidence only when it answers types; otherwise there is no fallback
        // evidence.
        var system = route != null && route.AnswersTypes ? TypeEvidence.ForCaseRoute(route) : null;
        if (MeasuredTypeEvidence(jobId) is not { } measured) return system;
        var inForce = TypeEvidenceInForce(jobId);
        // The measurement is always computed or fetched first, but it is used only if at least one
        // (signal, type) pair is adopted; the route is attached even when it does not answer types
        // itself.
        return inForce.Count == 0 ? system : new TypeEvidence(measured.Knowledge, measured.Measurement, inForce) { CaseRoute = route };
    }

    /// <summary>
    /// Invoked after the stamp is read and before the cache is checked, so a test can change data
    /// in that gap.
    /// </summary>
    internal Action<string>? AfterTypeEvidenceStampReadForTests { get; set; }

    // The measurement is memoised per job against a stamp of the confirmed
    // rows and the job's last update.
    private (TypeEvidenceLearning.Knowledge Knowledge, TypeEvidenceMeasurement Measurement)? MeasuredTypeEvidence(string jobId)
    {
        // The stamp joins the count and newest verified_at of confirmed type rows, the same for
        // confirmed value rows, and the job's updated_at. Any new confirmation, re-verification or
        // job edit changes it; with 12 confirmed types and 40 confirmed values it begins "12:" and
        // its second part begins "40:".
        var stamp = ReadSnapshot((connection, transaction) =>
        {
            using var command = connection.CreateCommand();
            command.Transaction = transaction;
            command.CommandText = """
                SELECT (SELECT COUNT(*) || ':' || IFNULL(MAX(verified_at),'') FROM document_type_observations
                          WHERE job_id=$job AND verified_type IS NOT NULL)
                    || '|' || (SELECT COUNT(*) || ':' || IFNULL(MAX(verified_at),'') FROM field_value_observations
                          WHERE job_id=$job AND verified_value IS NOT NULL)
                    || '|' || IFNULL((SELECT updated_at FROM jobs WHERE job_id=$job),'');
                """;
            command.Parameters.AddWithValue("$job", jobId);
            return Convert.ToString(command.ExecuteScalar(), CultureInfo.InvariantCulture) ?? "";
        });
        AfterTypeEvidenceStampReadForTests?.Invoke(jobId);
        // The cache dictionary doubles as the lock; a hit needs an identical stamp, and Item2 and
        // Item3 are the knowledge and the measurement.
        lock (_typeEvidence)
            if (_typeEvidence.TryGetValue(jobId, out var cached) && cached.Item1 == stamp)
                return (cached.Item2, cached.Item3);

        // Cue backfilling runs on the live connection before, and outside, the snapshot read
        // below.
        BackfillTypePageCues(jobId);
        var sources = ReadSnapshot<(IReadOnlyList<string> Everyday, IReadOnlyList<DocumentTypeExample> Examples, Dictionary<string, IReadOnlyDictionary<string, string>> Values)?>((connection, transaction) =>
        {
            var definition = ReadJob(transaction, jobId);
            // A missing job yields null, which is returned uncached; removed types are left out of
            // the everyday list, and at most 5000 examples are read.
            return definition == null ? null : (
                (IReadOnlyList<string>)definition.DocumentTypes.Where(type => type.Status != "removed").Select(type => type.Name).ToList(),
                ReadDocumentTypeExamples(connection, transaction, jobId, 5000),
                ReadConfirmedValuesByDocument(connection, transaction, jobId));
        });
        if (sources is not { } found) return null;
        var (everyday, examples, values) = found;
        // Only the measurement itself is timed for RecordTypeEvidence.
        var stopwatch = Stopwatch.StartNew();
        var (knowledge, measurement) = TypeEvidenceLearning.Measure(TypeEvidenceLearning.Chronology(examples, values, _json), everyday, TypeEvidenceLearning.Rarity.Of(examples, _json), true, true);
        RecordTypeEvidence(jobId, measurement, stopwatch.Elapsed);
        // The entry is stored under the stamp read before measuring. If confirmations landed in
        // between, the next call reads a different stamp and measures again, and concurrent
        // callers may both measure, with the last write kept.
        lock (_typeEvidence) _typeEvidence[jobId] = (stamp, knowledge, measurement);
        return (knowledge, measurement);
    }

    // Fills only the rows an older document wrote without the cue fields; the
    // joined document may be absent, unreadable or cueless. Cued rows stay
    // untouched, valid or corrupt.
    private void BackfillTypePageCues(string jobId)
    {
        // Works in batches of 100 uncued rows, each committed on its own, until the query finds
        // none. The loop ends only because every processed row gains a "cues": key, and the guard
        // is re-entered for each batch.
        while (true)
        {
            using var guard = Enter(nameof(BackfillTypePageCues));
            var batch = new List<(long Row, string Features, string? Document)>();
            using (var command = _connection.CreateCommand())
            {
                command.CommandText = """
                    SELECT o.rowid, o.features_json, d.document_json FROM document_type_observations o
                    LEFT JOIN batch_documents d ON d.batch_id=o.batch_id AND d.document_id=o.document_id
                    WHERE o.job_id=$job AND o.features_json NOT LIKE '%"cues":%' LIMIT $limit;
                    """;
                command.Parameters.AddWithValue("$job", jobId);
                command.Parameters.AddWithValue("$limit", 100);
                using var reader = command.ExecuteReader();
                while (reader.Read()) batch.Add((reader.GetInt64(0), reader.GetString(1), reader.IsDBNull(2) ? null : reader.GetString(2)));
            }
            if (batch.Count == 0) return;
            using var transaction = _connection.BeginTransaction();
            foreach (var (row, features, document) in batch)
            {
                // A joined document with no pages, or an observation whose
                // document is gone, gets the empty list, so no row is ever
                // rewritten on every read.
                IReadOnlyList<string> pages = Array.Empty<string>();
                if (document is not null)
                    try { if (JsonSerializer.Deserialize<DocumentResult>(document, _json) is { Pages.Count: > 0 } stored) pages = TypePageCues.Of(stored.Pages); }
                    catch (JsonException) { }
                var stamped = DocumentTypeSuggestionEngine.WithCues(features, pages, _json);
                // When WithCues returns the very same string, "cues":[] is spliced in by hand so
                // the row still leaves the uncued set. For example, {"a":1} becomes
                // {"a":1,"cues":[]} and {} becomes {"cues":[]}.
                if (ReferenceEquals(stamped, features))
                {
                    var body = features.TrimEnd();
                    if (body.EndsWith('}')) body = body[..^1].TrimEnd();
                    stamped = body + (body.EndsWith('{') ? "" : ",") + "\"cues\":[]}";
                }
                using var update = _connection.CreateCommand();
                update.Transaction = transaction;
                update.CommandText = "UPDATE document_type_observations SET features_json=$features WHERE rowid=$row;";
                update.Parameters.AddWithValue("$features", stamped);
                update.Parameters.AddWithValue("$row", row);
                update.ExecuteNonQuery();
            }
            // Committing per batch keeps finished batches stamped even if a later batch fails.
            transaction.Commit();
        }
    }

    /// <summary>
    /// Collects, per document key, the confirmed non-blank field values of documents whose type is
    /// also confirmed, restricted further by the TeachesField condition on the value rows.
    /// </summary>
    private static Dictionary<string, IReadOnlyDictionary<string, string>> ReadConfirmedValuesByDocument(SqliteConnection connection, SqliteTransaction transaction, string jobId)
    {
        var values = new Dictionary<string, Dictionary<string, string>>(StringComparer.Ordinal);
        using var command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = "SELECT o.batch_id, o.document_id, o.field_name, o.verified_value FROM field_value_observations o\n"
            + "JOIN document_type_observations t ON t.job_id=o.job_id AND t.batch_id=o.batch_id AND t.document_id=o.document_id\n"
            + "WHERE o.job_id=$job AND o.verified_value IS NOT NULL AND TRIM(o.verified_value)<>'' AND t.verified_type IS NOT NULL\n"
            + "  AND " + DocumentStore.TeachesField("o", "$job") + ";";
        command.Parameters.AddWithValue("$job", jobId);
        using var reader = command.ExecuteReader();
        while (reader.Read())
        {
            var document = TypeEvidenceLearning.KeyOf(reader.GetString(0), reader.GetString(1));
            // Field names are keyed ignoring case, so a later row with the same name in another
            // casing overwrites an earlier one; this also absorbs duplicate rows from the join.
            if (!values.TryGetValue(document, out var fields)) values[document] = fields = new(StringComparer.OrdinalIgnoreCase);
            fields[reader.GetString(2)] = reader.GetString(3);
        }
        // Re-keys into read-only views with ordinal document keys, as the learning code expects.
        return values.ToDictionary(entry => entry.Key, entry => (IReadOnlyDictionary<string, string>)entry.Value, StringComparer.Ordinal);
    }

    // The set of signals in force for a job: the newest revision of a setting
    // decides, so an adoption retires the signal's rejection for that type
    // while a later rejection takes its place.
    private Dictionary<(string SignalDocument, string DocumentType), string> TypeEvidenceStates(string jobId)
    {
        using var guard = Enter(nameof(TypeEvidenceStates));
        using var command = _connection.CreateCommand();
        // Keeps, for each (signal, type) pair, only the rows with the newest adopted_at; if
        // several rows share that time, the last one read wins.
        command.CommandText = "SELECT t.signal, t.document_type, t.state FROM job_type_evidence_tuning t\n"
            + "WHERE t.job_id=$job AND t.adopted_at=(SELECT MAX(n.adopted_at) FROM job_type_evidence_tuning n\n"
            + "    WHERE n.job_id=t.job_id AND n.signal=t.signal AND n.document_type=t.document_type);";
        command.Parameters.AddWithValue("$job", jobId);
        using var reader = command.ExecuteReader();
        var states = new Dictionary<(string, string), string>();
        while (reader.Read()) states[(reader.GetString(0), reader.GetString(1))] = reader.GetString(2);
        return states;
    }

    private HashSet<(string, string)> TypeEvidenceInForce(string jobId)
        => TypeEvidenceStates(jobId).Where(entry => entry.Value == "adopted").Select(entry => entry.Key).ToHashSet();
}
