/*
 * Works out what a job's learning has earned from the person answers it has kept. It checks
 * whether every confirmed document type has enough person-confirmed documents, and it reads or
 * rewrites a job's stored learning stance inside a caller's transaction. It also gathers each
 * document's capability answers (taught types and fields, checked fields and types, line-item
 * table answers) from the observation and correction tables. FoldCapabilityAnswers takes those
 * parts, derived through DeriveOnReadSide, and folds them into caller-owned dictionaries keyed by
 * scope entry id; type support found in its first pass gates the field and table support of its
 * second. The remaining members measure capability for tests or gather case acceptance evidence
 * through read snapshots.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.IO.Compression;
using Microsoft.Data.Sqlite;

namespace ZaldaRen.DocumentEngine;

internal sealed partial class DocumentStore : IDisposable
{
    /// <summary>
    /// Returns true only when the job has at least one non-blank type group and its weakest group
    /// has four or more distinct confirmed documents, with confirmations marked 'ai-reviewer' left
    /// out. For example, types A with 5 and B with 3 documents give COUNT 2 and MIN 3, so the
    /// answer is false. Misses are cached per job in _calibrationTypesShort, and a hit clears the
    /// entry.
    /// </summary>
    private bool EveryConfirmedTypeConfirmedEnough(string jobId)
    {
        var now = DateTimeOffset.UtcNow;
        // Within CalibrationTypesRecount of a cached miss, false is returned without querying;
        // only misses are cached, so a success is always re-checked.
        if (_calibrationTypesShort.TryGetValue(jobId, out var shown) && now - shown < CalibrationTypesRecount)
        {
            return false;  // the miss is remembered for a short while
        }

        using var command = _connection.CreateCommand();
        // DISTINCT target_id: one document may carry several document-confirmed rows; counting
        // rows would let one document's echoes satisfy the total. Four DISTINCT confirmed
        // documents per type.
        command.CommandText = """
            SELECT COUNT(*), MIN(confirmed) FROM (
                SELECT COUNT(DISTINCT c.target_id) AS confirmed
                FROM correction_events c
                JOIN batch_documents d ON d.batch_id=c.batch_id AND d.document_id=c.target_id
                WHERE c.job_id=$job AND c.kind='document-confirmed' AND (CASE WHEN json_valid(metadata_json) THEN json_extract(metadata_json, '$.confirmedBy') END) IS NOT 'ai-reviewer'
                  AND TRIM(d.document_type) <> ''
                GROUP BY lower(TRIM(d.document_type)));
            """;
        command.Parameters.AddWithValue("$job", jobId);
        using var any = command.ExecuteReader();
        // An outer aggregate over an empty subquery still yields one row, (0, NULL), so a job with
        // no confirmed typed documents fails the first test rather than reading a NULL minimum.
        var earned = any.Read() && any.GetInt64(0) > 0 && !any.IsDBNull(1) && any.GetInt64(1) >= 4;
        if (earned)
        {
            _calibrationTypesShort.TryRemove(jobId, out _);
        }
        else
        {
            // Each new miss overwrites the earlier timestamp, so the quiet period restarts from
            // the latest failed check.
            _calibrationTypesShort[jobId] = now;
        }

        return earned;
    }

    /// <summary>
    /// Reads through the caller's transaction so it sees that transaction's uncommitted writes;
    /// returns null when the job row is missing or its definition_json is not text.
    /// </summary>
    private JobDefinition ReadStoredJob(SqliteTransaction transaction, string jobId)
    {
        using var command = _connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = "SELECT definition_json FROM jobs WHERE job_id=$job;";
        command.Parameters.AddWithValue("$job", jobId);
        return command.ExecuteScalar() is string json
            ? JsonSerializer.Deserialize<JobDefinition>(json, _json)
            : null;
    }

    /// <summary>
    /// Applies change to the stored stance inside the caller's transaction and writes a revised
    /// copy only when the stance differs; an unchanged stance returns the stored job with no
    /// UPDATE. A missing job throws InvalidDataException.
    /// </summary>
    private JobDefinition ChangeStoredStance(SqliteTransaction transaction, string jobId, Func<LearningStance, LearningStance> change)
    {
        var job = ReadStoredJob(transaction, jobId) ?? throw new InvalidDataException("That job is no longer on this computer.");
        var stance = change(job.LearningStance);
        if (stance == job.LearningStance)
        {
            return job;
        }

        var revised = job with { LearningStance = stance };
        using var store = _connection.CreateCommand();
        store.Transaction = transaction;
        store.CommandText = "UPDATE jobs SET definition_json=$definition WHERE job_id=$job;";
        store.Parameters.AddWithValue("$definition", JsonSerializer.Serialize(revised, _json));
        store.Parameters.AddWithValue("$job", jobId);
        store.ExecuteNonQuery();
        return revised;
    }

    /// <summary>
    /// All parts are walked once for taught types before the second walk, because a taught field or
    /// table row counts only when the same document already taught its entry's type. Documents
    /// absent from byDocument are skipped, but scopeTypes must hold every entry id reached through
    /// byDocument, since its indexer throws otherwise. Field names are upper-cased with
    /// ToUpperInvariant, so "Total" and "TOTAL" share one key.
    /// </summary>
    private void FoldCapabilityAnswers(string jobId, Dictionary<string, LayoutSnapshotEntry> byDocument, Dictionary<string, string> scopeTypes,
        Dictionary<string, HashSet<string>> typeSupport, Dictionary<(string, string), HashSet<string>> fieldSupport,
        Dictionary<(string, string), (int Correct, int Total)> checkedFields, Dictionary<string, (int Correct, int Total)> checkedTypes,
        Dictionary<string, HashSet<string>> tableSupport, HashSet<string> checkedTables)
    {
        var parts = CapabilityAnswerParts(jobId).Parts;
        foreach (var (document, part) in parts)  // 1. Which type every taught answer named.
        {
            foreach (var type in part.TaughtTypes)
            {
                // Type names match case-insensitively, so "Invoice" taught against a scope type
                // "INVOICE" still counts.
                if (byDocument.TryGetValue(document, out var entry) && scopeTypes[entry.Id].Equals(type, StringComparison.OrdinalIgnoreCase))
                {
                    Associate(typeSupport, entry.Id, document);
                }
            }
        }

        foreach (var (document, part) in parts)  // 2. Which field every taught answer named, under a type.
        {
            foreach (var name in part.TaughtFields)
            {
                // Gate on type support: a field taught by a document that did not teach its
                // entry's type adds nothing.
                if (byDocument.TryGetValue(document, out var entry) && typeSupport.TryGetValue(entry.Id, out var sources) && sources.Contains(document))
                {
                    Associate(fieldSupport, (entry.Id, name.ToUpperInvariant()), document);
                }
            }

            foreach (var (name, correct) in part.CheckedFields)
            {
                if (byDocument.TryGetValue(document, out var entry))
                {
                    var key = (entry.Id, name.ToUpperInvariant());
                    // A missing key starts at (0, 0); checks true, false and null on one field end
                    // as (1, 3).
                    var totals = checkedFields.GetValueOrDefault(key);
                    // A NULL outcome (no predicted value) is counted as a check that was not
                    // correct.
                    checkedFields[key] = (totals.Correct + (correct == true ? 1 : 0), totals.Total + 1);
                }
            }

            foreach (var correct in part.CheckedTypes)
            {
                if (byDocument.TryGetValue(document, out var entry))
                {
                    var totals = checkedTypes.GetValueOrDefault(entry.Id);
                    // Each type check adds one to Total, and one to Correct only when the
                    // predicted type matched.
                    checkedTypes[entry.Id] = (totals.Correct + (correct!.Value ? 1 : 0), totals.Total + 1);
                }
            }

            foreach (var answer in part.TableAnswers)
            {
                // Table answers are matched to scope entries by their own target rather than by
                // the part's document key.
                if (!byDocument.TryGetValue(answer.Target, out var entry))
                {
                    continue;
                }

                // An answer whose after_json failed to parse on load carries that JSON, and
                // folding stops by throwing the failure FreshFailure builds.
                if (answer.FailedJson is { } failedJson)
                {
                    throw answer.FreshFailure();
                }

                // Taught rows count only under the same type-support gate used for taught fields.
                if (answer.TaughtRows && typeSupport.TryGetValue(entry.Id, out var sources) && sources.Contains(answer.Target))
                {
                    Associate(tableSupport, entry.Id, answer.Target);
                }

                // A table check is recorded for the entry whether or not the document taught its
                // type.
                if (answer.ChecksTable)
                {
                    checkedTables.Add(entry.Id);
                }
            }
        }
    }

    /// <summary>
    /// Runs LoadCapabilityParts as the loader under the "read:capability-answers" key, with the
    /// AI-review teaching context and correlatedTableChanges left false.
    /// </summary>
    private DocumentParts<CapabilityPart> CapabilityAnswerParts(string jobId) =>
        DeriveOnReadSide(jobId, "read:capability-answers", AiReviewTeachingContext(jobId), (connection, transaction, documents) =>
            LoadCapabilityParts(connection, transaction, jobId, documents, false),
            ["document_type_observations", "field_value_observations", "correction_events", "batch_documents"], false);

    /// <summary>
    /// A null documents collection reads the whole job; otherwise each query is narrowed to the
    /// listed documents through the DrivenBy, Named and DrivenMatch fragments. One command with $j,
    /// $documents and $rule serves five queries in turn: taught types, taught fields, checked
    /// fields, checked types, then table answers. Part creates an empty CapabilityPart on first
    /// use, and Name returns the first string seen for a given text so repeated names share one
    /// instance.
    /// </summary>
    private Dictionary<string, CapabilityPart> LoadCapabilityParts(SqliteConnection connection, SqliteTransaction transaction, string jobId, IReadOnlyCollection<string> documents, bool correlatedTableChanges = false)
    {
        CountPanelPartsLoaded("read:capability-answers", documents);
        var parts = new Dictionary<string, CapabilityPart>(StringComparer.Ordinal);
        var names = new Dictionary<string, string>(StringComparer.Ordinal);
        CapabilityPart Part(string key) => parts.TryGetValue(key, out var part) ? part : parts[key] = new CapabilityPart(
            new List<string>(), new List<string>(), new List<(string, bool?)>(), new List<bool?>(), new List<CapabilityTableAnswer>());
        string Name(string text) => names.TryGetValue(text, out var canonical) ? canonical : names[text] = text;
        // Yields the always-true "1" when reading the whole job, otherwise an equality against the
        // driving filter's wanted.value.
        string Named(string column) => documents == null ? "1" : $"{column} = wanted.value";

        var overrideIndex = IndexedBy(documents, "ix_document_type_observations_job_document");
        var fieldIndex = IndexedBy(documents, "ix_field_value_observations_document_key");
        using (var verified = connection.CreateCommand())
        {
            verified.Transaction = transaction;
            verified.Parameters.AddWithValue("$j", jobId);
            verified.Parameters.AddWithValue("$documents", (object?)DocumentFilter(documents) ?? DBNull.Value);
            // Used as a GLOB pattern, so any features source beginning with this text counts as a
            // learned-rule prediction.
            verified.Parameters.AddWithValue("$rule", "learned rule · searched*");
            verified.CommandText = $"""
                SELECT document_type_observations.document_id,verified_type FROM {DrivenBy(documents)} document_type_observations {overrideIndex}
                WHERE job_id=$j AND verified_type IS NOT NULL AND {TeachesType("document_type_observations", "$j")}
                  AND verification_source IN ('document-type-verified','document-type-correction')
                  AND {Named("document_type_observations.document_id")};
                """;
            using (var types = verified.ExecuteReader())
            {
                while (types.Read())
                {
                    Part(types.GetString(0)).TaughtTypes.Add(Name(types.GetString(1)));
                }
            }

            verified.CommandText = $"""
                SELECT field_value_observations.document_id,field_name FROM {DrivenBy(documents)} field_value_observations {fieldIndex}
                WHERE job_id=$j AND verified_value IS NOT NULL AND {TeachesField("field_value_observations", "$j")}
                  AND verification_source IN ('field-value-verified','field-value-correction')
                  AND {DrivenMatch(documents, "field_value_observations.document_id")};
                """;
            using (var fields = verified.ExecuteReader())
            {
                while (fields.Read())
                {
                    Part(fields.GetString(0)).TaughtFields.Add(Name(fields.GetString(1)));
                }
            }

            // predicted_value=verified_value is NULL when no value was predicted; that NULL is
            // kept and later counted as an incorrect check.
            verified.CommandText = $"""
                SELECT o.document_id,o.field_name,o.predicted_value=o.verified_value
                FROM {DrivenBy(documents)} field_value_observations o {fieldIndex} WHERE o.job_id=$j AND o.verified_value IS NOT NULL
                AND (json_extract(o.features_json,'$.source') GLOB 'layout map*'
                    OR json_extract(o.features_json,'$.source') GLOB $rule)
                AND {PersonAnsweredField("o", "$j")}
                AND {DrivenMatch(documents, "o.document_id")};
                """;
            using (var fields = verified.ExecuteReader())
            {
                while (fields.Read())
                {
                    Part(fields.GetString(0)).CheckedFields.Add((Name(fields.GetString(1)), fields.IsDBNull(2) ? null : fields.GetBoolean(2)));
                }
            }

            // Type checks come only from documents whose type source matches 'layout *', so types
            // set another way are never scored here.
            verified.CommandText = $"""
                SELECT o.document_id,o.predicted_type=o.verified_type FROM {DrivenBy(documents)} document_type_observations o {overrideIndex}
                {DrivenJoin(documents)}JOIN batch_documents d ON d.job_id=o.job_id AND d.batch_id=o.batch_id AND d.document_id=o.document_id
                WHERE o.job_id=$j AND o.verified_type IS NOT NULL AND d.document_type_source GLOB 'layout *'
                AND {PersonAnsweredType("o", "$j")}
                AND {Named("o.document_id")};
                """;
            using (var types = verified.ExecuteReader())
            {
                while (types.Read())
                {
                    Part(types.GetString(0)).CheckedTypes.Add(types.IsDBNull(1) ? null : types.GetBoolean(1));
                }
            }

            var changeIndex = IndexedBy(documents, "ix_corrections_document_key");
            // The document-key equality is added only on the filtered path, where the change index
            // is keyed by document.
            var sameDocument = documents != null ? $"AND {CorrectionDocument("change")} = {CorrectionDocument("answer")}" : "";
            // An answer is disqualified by a matching change in the same job and batch on its own
            // target or on any target beneath it; answer "doc7" is hit by changes to "doc7" and
            // "doc7:3", but not "doc70".
            var removalAhead = $"""
                EXISTS (
                    SELECT 1 FROM correction_events AS change {changeIndex}
                    WHERE change.job_id=answer.job_id AND change.batch_id=answer.batch_id {sameDocument}
                    AND (change.target_id=answer.target_id OR change.target_id GLOB answer.target_id||':*')
                    AND {LineItemChangeDisqualifies})
                """;
            // by_person is 1 for any answer not confirmed by 'ai-reviewer'; for those it depends
            // on a later person confirmation of the same target. The last column keys the part,
            // with '' when no document key is found.
            var rows = $"""
                SELECT target_id,after_json,
                    CASE WHEN json_valid(answer.metadata_json) AND json_extract(answer.metadata_json,'$.confirmedBy') IS 'ai-reviewer'
                    THEN {PersonConfirmedDocumentAfter("answer.target_id", "answer.occurred_at", "$j")} ELSE 1 END AS by_person,
                    COALESCE({CorrectionDocumentKey},'')
                """;
            // On the whole-job path the disqualified targets are gathered once into a set, and the
            // correlated EXISTS runs only for targets containing *, ? or [. Those characters act
            // as wildcards in GLOB, so exact set lookups would not match the same rows.
            if (documents == null && !correlatedTableChanges)
            {
                var disqualified = DisqualifiedTableTargets(connection, transaction, jobId);
                verified.CommandText = $$"""
                    {{rows}}, answer.batch_id,
                    CASE WHEN instr(answer.target_id,'*')>0 OR instr(answer.target_id,'?')>0 OR instr(answer.target_id,'[')>0
                    THEN {{removalAhead}} END
                    FROM learning_correction_events AS answer
                    WHERE answer.job_id=$j AND kind='line-items-verified' AND after_json IS NOT NULL;
                    """;
                using (var readReplay = verified.ExecuteReader())
                {
                    while (readReplay.Read())
                    {
                        // A NULL sixth column means no EXISTS was evaluated, so the (batch_id,
                        // target_id) lookup in the precomputed set decides.
                        var disqualifiedAnswer = readReplay.IsDBNull(5)
                            ? disqualified.Contains((readReplay.GetString(4), readReplay.GetString(0)))
                            : readReplay.GetBoolean(5);
                        if (!disqualifiedAnswer)
                        {
                            // The part is keyed by the correction's document key while the answer
                            // keeps its raw target_id, which the fold matches separately.
                            Part(readReplay.GetString(3)).TableAnswers.Add(ReadCapabilityTableAnswer(readReplay.GetString(0), readReplay.GetString(1), readReplay.GetBoolean(2)));
                        }
                    }
                }

                return parts;
            }

            // The document filter applies to the target's prefix before its first colon, so
            // "doc7:2" is kept when "doc7" is wanted; a blank target maps to NULL and never
            // matches.
            verified.CommandText = $"""
                {rows}
                FROM {DrivenBy(documents)} learning_correction_events AS answer
                WHERE answer.job_id=$j AND kind='line-items-verified' AND after_json IS NOT NULL
                AND {Named("(CASE WHEN TRIM(target_id)='' THEN NULL WHEN instr(target_id,':')>0 THEN substr(target_id,1,instr(target_id,':')-1) ELSE target_id END)")}
                AND NOT {removalAhead};
                """;
            using (var readBatch = verified.ExecuteReader())
            {
                while (readBatch.Read())
                {
                    Part(readBatch.GetString(3)).TableAnswers.Add(ReadCapabilityTableAnswer(readBatch.GetString(0), readBatch.GetString(1), readBatch.GetBoolean(2)));
                }
            }

            return parts;
        }
    }

    /// <summary>
    /// Each disqualifying change adds its target and every colon-delimited prefix, so "d1:t2:r3"
    /// adds "d1:t2:r3", "d1" and "d1:t2". This gives the same answer as the GLOB prefix test in
    /// removalAhead for targets without wildcard characters.
    /// </summary>
    private static HashSet<(string BatchId, string TargetId)> DisqualifiedTableTargets(SqliteConnection connection, SqliteTransaction transaction, string jobId)
    {
        var disqualified = new HashSet<(string BatchId, string TargetId)>();
        using var command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = $"""
            SELECT change.batch_id, change.target_id FROM correction_events AS change
            WHERE change.job_id=$j AND change.kind IN ('line-item-added','line-item-deleted','line-item-correction')
              AND {LineItemChangeDisqualifies};
            """;
        command.Parameters.AddWithValue("$j", jobId);
        using var disqualifyingReader = command.ExecuteReader();
        while (disqualifyingReader.Read())
        {
            var batchId = disqualifyingReader.GetString(0);
            var targetId = disqualifyingReader.GetString(1);
            disqualified.Add((batchId, targetId));
            var separator = targetId.IndexOf(':');
            while (separator >= 0)
            {
                disqualified.Add((batchId, targetId[..separator]));
                separator = targetId.IndexOf(':', separator + 1);
            }
        }

        return disqualified;
    }

    /// <summary>
    /// Parse errors are captured rather than thrown: the answer keeps afterJson as its failed JSON,
    /// and the fold raises the failure only when the answer's target is in scope. Out-of-memory and
    /// cancellation still propagate.
    /// </summary>
    private static CapabilityTableAnswer ReadCapabilityTableAnswer(string target, string afterJson, bool byPerson)
    {
        try
        {
            var (taughtRows, checksTable) = ParseCapabilityTable(afterJson, byPerson);
            return new CapabilityTableAnswer(target, taughtRows, checksTable, null, false);
        }
        catch (Exception failure) when (failure is not OutOfMemoryException and not OperationCanceledException)
        {
            return new CapabilityTableAnswer(target, false, false, afterJson, byPerson);
        }
    }

    /// <summary>
    /// TaughtRows needs a non-empty "rows" array. ChecksTable also needs a person's answer and
    /// every row's "source" to start with "layout-table:", so sources "layout-table:a" and "manual"
    /// give false. A "rows" value that is not an array throws, and the caller catches it.
    /// </summary>
    private static (bool TaughtRows, bool ChecksTable) ParseCapabilityTable(string afterJson, bool byPerson)
    {
        using var parsed = JsonDocument.Parse(afterJson);
        return (parsed.RootElement.TryGetProperty("rows", out var rows) && rows.GetArrayLength() > 0,
            byPerson && parsed.RootElement.TryGetProperty("rows", out var taughtRows) && taughtRows.GetArrayLength() > 0
            && taughtRows.EnumerateArray().All(row => row.TryGetProperty("source", out var source) && (source.GetString()?.StartsWith("layout-table:", StringComparison.Ordinal) ?? false)));
    }

    /// <summary>
    /// Measures the kept run first and the run without kept derivations second, returning each
    /// evaluation state with its elapsed milliseconds.
    /// </summary>
    internal ((string, double) Warm, (string, double) Cold) DescribeCapabilityFullLoadsForTests(string jobId)
    {
        // One full capability measurement, with the kept derivations (warm) or without (cold):
        // its evaluation state and the milliseconds it took.
        (string, double) Measure(bool cold)
        {
            var watch = System.Diagnostics.Stopwatch.StartNew();
            var report = MeasureLearningCapabilityForTests(jobId, kept: !cold);
            return (report.EvaluationState, watch.Elapsed.TotalMilliseconds);
        }
        return (Measure(false), Measure(true));
    }

    /// <summary>
    /// Route proof uses the earned status only when the route is trained. The LEFT JOIN yields a
    /// type with no fields as one row with empty field name and kind. Names are read inside the
    /// read scope, and the measurement runs after it is left.
    /// </summary>
    internal LearningCapabilityReport MeasureLearningCapabilityForTests(string jobId, bool kept)
    {
        var status = CaseRouteStatusOf(jobId, null);
        var proof = RouteProof(status != null && status.Trained ? status.Earned : null);
        var types = new List<(string Type, string Field, string Kind)>();
        using (var read = EnterRead())
        {
            using var command = _readConnection.CreateCommand();
            command.Parameters.AddWithValue("$j", jobId);
            command.CommandText = """
                SELECT t.name, COALESCE(f.name,''), COALESCE(f.kind,'')
                FROM job_document_types t LEFT JOIN job_fields f
                  ON f.job_id=t.job_id AND f.type_id=t.type_id
                WHERE t.job_id=$j;
                """;
            using var reader = command.ExecuteReader();
            while (reader.Read())
            {
                types.Add((reader.GetString(0), reader.GetString(1), reader.GetString(2)));
            }
        }

        return MeasureLearningCapabilityOf(jobId, types, proof, false, kept);
    }

    /// <summary>
    /// Scores barrage evidence on the given connection with no transaction and no lookups, then
    /// adds the case lists read the same way.
    /// </summary>
    internal static (IReadOnlyList<CaseFieldEvidence> Fields, IReadOnlyList<string> Lists) CaseFieldEvidenceReadOnly(SqliteConnection connection, string jobId, JsonSerializerOptions json)
    {
        var fields = new List<CaseFieldEvidence>();
        ScoreAcceptance(connection, transaction: null, ReadBarrageEvidenceReadOnly(connection, jobId, json, null), null, null, null, fields, forRoute: false);
        return (fields, ReadCaseLists(connection, null, jobId));
    }

    /// <summary>
    /// Opens the lookup plan first, then scores evidence and reads lists in two separate
    /// ReadSnapshot calls.
    /// </summary>
    internal (IReadOnlyList<CaseFieldEvidence> Fields, IReadOnlyList<string> Lists) CaseFieldEvidenceWithLookups(string jobId)
    {
        var lookups = OpenLookupSnapshotPlanQuietly(jobId);
        var fields = new List<CaseFieldEvidence>();
        ReadSnapshot((connection, transaction) => ScoreAcceptance(connection, transaction,
            LoadBarrageEvidence(connection, transaction, jobId), lookups, null, null, fields, forRoute: false));
        var lists = ReadSnapshot((connection, transaction) => ReadCaseLists(connection, transaction, jobId));
        return (fields, lists);
    }

    /// <summary>
    /// Passes a callback so documents are read in a snapshot only when needed, with the needed and
    /// asked sets chosen by the inner overload.
    /// </summary>
    private AcceptanceLearnedToday CaseLearnedToday(string jobId, IReadOnlyDictionary<string, (string DocumentName, bool Confirmed)> documents, IReadOnlyList<CaseConfirmedGap> gaps, IReadOnlyList<CaseFieldEvidence> fields) =>
        CaseLearnedToday(documents, gaps, fields, (needed, asked) => ReadSnapshot((connection, transaction) =>
            ReadCaseDocuments(connection, transaction, jobId, needed, asked, null, true)));

}
