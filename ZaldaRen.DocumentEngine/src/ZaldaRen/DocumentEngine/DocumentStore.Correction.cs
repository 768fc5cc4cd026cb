/*
 * Turns a training-set entry into a corrected document and the correction records behind each
 * change, stores and reads back the setup files applied to a job, and learns junk document shapes.
 * Junk learning reads its evidence from deletions, type confirmations and AI check attempts on one
 * snapshot. It passes that evidence, the shapes in force and the restores since adoption to
 * JunkShapeLearning.Measure, then reports the outcome. LearnJunkShapes measures on a snapshot,
 * then opens a write transaction. It compares a digest of the document answers and writes adopted
 * and retired tuning rows only when that digest has not changed.
 */
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Nodes;

using Microsoft.Data.Sqlite;

using ZaldaRen.SemanticReader;

namespace ZaldaRen.DocumentEngine;

/// <summary>
/// Corrections imported from a job's training set, the records of the setup files applied to a job,
/// and the learning of junk document shapes from a job's deletes, restores, confirmations and AI check answers.
/// </summary>
internal sealed partial class DocumentStore
{

    /// <summary>
    /// Builds the corrected document and its correction records, each with a before JSON, an after
    /// JSON and a metadata JSON. The steps run in a fixed order: field answers, boundary, line
    /// items, document type, whole-document confirmation. Each step reads the current value left by
    /// the earlier steps, so the type record's before image already holds the corrected fields.
    /// </summary>
    private DocumentCorrectionBatchEntry ImportedTruthEntry(DocumentResult stored, JobTrainingSetDocument entry, JsonNode origin, string? source = null, IReadOnlyDictionary<string, int>? citedPages = null)
    {
        // The local functions below capture corrections and current. ApplyCorrection appends to
        // the list and reassigns current.
        var corrections = new List<CorrectionInput>();
        var current = stored;
        var id = stored.Id;
        // When several answers share a field name, compared without case, the last one wins. For
        // example, an answer for "Total" followed by one for "total" leaves only the second.
        var answers = (entry.Answers ?? [])
            .GroupBy(answer => answer.Field, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(group => group.Key, group => group.Last(), StringComparer.OrdinalIgnoreCase);
        // The loop walks a copy because ApplyCorrection replaces current. Only the matched field
        // is swapped in current.Fields, so every later field in the copy is still the same
        // instance that ReferenceEquals looks for.
        foreach (var field in current.Fields.ToList())
        {
            // The Document type field is left alone here; the type step below rewrites it from the
            // document's type.
            if (field.Name.Equals("Document type", StringComparison.OrdinalIgnoreCase)) continue;
            // An explicit answer for the field takes precedence over the whole-document
            // confirmation.
            if (answers.TryGetValue(field.Name, out var answer))
            {
                ApplyCorrection(field, answer.Answer, answer.Canonical, answer.ValidationStatus, answer.Kind, answer.Predicted, answer.AnsweredBy);
            }
            else if (entry.ConfirmedAsWhole && !field.Verified && !string.IsNullOrWhiteSpace(field.CanonicalValue ?? field.Value))
            {
                // A whole-document confirmation verifies each unverified field with a non-blank
                // value or canonical value as it stands, credited to the confirmer. Blank fields
                // are not verified here.
                ApplyCorrection(field, field.Value, field.CanonicalValue, field.ValidationStatus, "field-value-verified", null, entry.ConfirmedBy);
            }
        }

        // Either a whole-document confirmation or a boundary-only confirmation records the page
        // span.
        if (entry.ConfirmedAsWhole || entry.BoundaryConfirmed)
        {
            var firstPage = current.Pages[0];
            // A document that is just batch page 1 on its own gets no boundary record. For
            // example, a document starting on page 3, or one covering pages 1 and 2, gets one.
            if (firstPage.Number > 1 || current.Pages.Count > 1)
            {
                var pages = current.Pages.Select(page => page.Number).ToArray();
                corrections.Add(new CorrectionInput("boundary-verified", $"{id}:boundaries",
                    Json(new { id, pages, confidence = firstPage.BoundaryConfidence, reasons = (IReadOnlyList<string>)(firstPage.BoundaryReasons ?? []) }),
                    Json(new { id, pages }),
                    Json(new JsonObject { ["verifiedStartBatchPage"] = firstPage.Number, ["verifiedDocumentBatchPages"] = new JsonArray(pages.Select(page => (JsonNode?)page).ToArray()) }, entry.ConfirmedBy)));
            }
        }

        if (entry.ConfirmedAsWhole)
        {
            // Each unverified line item becomes verified and arithmetic-validated and gets its own
            // line-item-correction record keyed by row number. Rows that are already verified
            // produce no record.
            foreach (var row in current.LineItems.Where(item => !item.Verified).ToList())
            {
                var after = row with { Verified = true, ArithmeticValidated = true };
                // The row is swapped by RowNumber, so the next iteration sees the list with this
                // row already replaced.
                current = current with { LineItems = [.. current.LineItems.Select(item => item.RowNumber == row.RowNumber ? after : item)] };
                corrections.Add(new CorrectionInput("line-item-correction", $"{id}:{row.RowNumber}",
                    Json(new { id, row }), Json(new { id, row = after }), Json(new JsonObject { }, entry.ConfirmedBy)));
            }
        }

        var before = current;
        // Whatever the entry says, the type ends verified at full confidence. Every field is
        // marked verified, and the Document type field is rewritten to the document's type.
        current = current with { DocumentTypeConfidence = 1.0, DocumentTypeVerified = true, Fields = [.. current.Fields.Select(field => ApplyDocumentTypeOverride(field with { Verified = true }))] };
        // The entry's type kind only chooses the record kind. The before image prefers the type
        // the entry reports as predicted over the stored type.
        var typeCorrection = entry.Type.Kind == "document-type-correction" ? "document-type-correction" : "document-type-verified";
        corrections.Add(new CorrectionInput(typeCorrection, id,
            Json(new { type = entry.Type.Predicted ?? before.DocumentType, confidence = before.DocumentTypeConfidence, verified = false, fields = before.Fields }),
            Json(new { type = current.DocumentType, confidence = 1, verified = true, fields = current.Fields }),
            Json(new JsonObject { }, entry.Type.AnsweredBy)));
        if (entry.ConfirmedAsWhole)
        {
            // The confirmation record carries the same id before and after; its meaning is in the
            // metadata flag.
            corrections.Add(new CorrectionInput("document-confirmed", id,
                Json(new { id }), Json(new { id }), Json(new JsonObject { ["confirmedWithDocument"] = true }, entry.ConfirmedBy)));
        }
        return new DocumentCorrectionBatchEntry(current, corrections);

        // Values are written with the store's serializer options; metadata carries the imported
        // truth's origin.
        string Json(object value, string? answeredBy = null) => value is JsonObject metadata
            ? Metadata(metadata, answeredBy ?? "")
            : JsonSerializer.Serialize(value, _json);

        // Mutates the object it is given and adds an importedTruth block. The origin is
        // deep-cloned so each record gets its own node, because a System.Text.Json node can have
        // only one parent. A source is added when one is given.
        string Metadata(JsonObject metadata, string answeredBy)
        {
            metadata["importedTruth"] = new JsonObject
            {
                ["origin"] = origin?.DeepClone(),
                ["identity"] = entry.Identity
            };

            if (source is not null)
            {
                metadata["importedTruth"]!["source"] = source;
            }

            // Only the AI reviewer is written as confirmedBy. Any other answerer, including an
            // empty one, adds no key.
            if (answeredBy == "ai-reviewer")
            {
                metadata["confirmedBy"] = "ai-reviewer";
            }

            return metadata.ToJsonString();
        }

        // Records one field as verified. Only the kind field-value-correction counts as a change:
        // it sets the operator source, a confidence of 1 and clears the evidence lines. Any other
        // kind keeps those values and is recorded as field-value-verified.
        void ApplyCorrection(FieldResult field, string? value, string? canonical, string? status,
            string kind, string? predicted, string answeredBy)
        {
            var correction = kind.Equals("field-value-correction", StringComparison.Ordinal);
            var verified = field with
            {
                Value = value,
                CanonicalValue = canonical,
                ValidationStatus = status ?? field.ValidationStatus,
                Verified = true,
                NeedsReview = false,
                Source = correction ? CalibrationEndedByOperator : field.Source,
                Confidence = correction ? 1d : field.Confidence,
                EvidenceLineIndexes = correction ? [] : field.EvidenceLineIndexes
            };

            // A cited page for the field overrides the evidence page and marks it as cited. Fields
            // without a citation keep their evidence page.
            if (citedPages is not null && citedPages.TryGetValue(field.Name, out var page))
            {
                verified = verified with { EvidencePageNumber = page, EvidencePageCited = true };
            }

            // The before image shows the predicted value when one was given, otherwise the field's
            // own value, always as unverified.
            var before = field with { Value = predicted ?? field.Value, Verified = false };

            // The field is matched by reference, so a field with the same name but a different
            // instance is left unchanged.
            current = current with
            {
                Fields = [.. current.Fields.Select(item => ReferenceEquals(item, field) ? verified : item)]
            };

            corrections.Add(new CorrectionInput(
                correction ? "field-value-correction" : "field-value-verified",
                $"{id}:{field.Name}",
                Json(new { documentId = id, fieldName = field.Name, field = before }),
                Json(new { documentId = id, fieldName = field.Name, field = verified }),
                Json(new JsonObject
                {
                    ["fieldKind"] = field.FieldKind,
                    ["evidencePageNumber"] = verified.EvidencePageNumber,
                    ["evidenceLineIndexes"] = new JsonArray((verified.EvidenceLineIndexes ?? []).Select(index => (JsonNode)index).ToArray())
                }, answeredBy)));
        }

        // Changes only the Document type field, setting it to the current type as
        // operator-selected. Every other field passes through unchanged.
        FieldResult ApplyDocumentTypeOverride(FieldResult field)
        {
            if (!field.Name.Equals("Document type", StringComparison.OrdinalIgnoreCase))
            {
                return field;
            }

            return field with
            {
                Value = current.DocumentType,
                Confidence = 1d,
                Source = "operator selected type",
                NeedsReview = false,
                Verified = true
            };
        }
    }

    /// <summary>
    /// Writes the applied time in round-trip UTC form, which ReadTemplateOrigins parses back. Only
    /// the file name of the path is kept. A training set is stored with just its origin and its
    /// restored, already-here and skipped members.
    /// </summary>
    internal void RecordTemplateOrigin(string jobId, JobTemplateOrigin origin, string? templatePath, JobTrainingSetApplyResult? trainingSet)
    {
        using var guard = Enter();
        using var command = _connection.CreateCommand();
        command.CommandText = """
            INSERT OR REPLACE INTO job_template_origins(job_id, applied_at, origin_json, file_name, training_set_json)
            VALUES ($j, $at, $origin, $file, $set);
            """;
        command.Parameters.AddWithValue("$j", jobId);
        command.Parameters.AddWithValue("$at", DateTimeOffset.UtcNow.ToString("O"));
        command.Parameters.AddWithValue("$origin", JsonSerializer.Serialize(origin, _json));
        // A missing path or training set is stored as SQL NULL, because a null parameter value
        // would not bind.
        command.Parameters.AddWithValue("$file", (object?)(templatePath is null ? null : Path.GetFileName(templatePath)) ?? DBNull.Value);
        command.Parameters.AddWithValue("$set", (object?)(trainingSet is null ? null : JsonSerializer.Serialize(new { trainingSet.Origin, trainingSet.Restored, trainingSet.AlreadyHere, trainingSet.Skipped }, _json)) ?? DBNull.Value);
        command.ExecuteNonQuery();
    }

    /// <summary>
    /// The setup files applied to a job, newest first: when each was applied, its origin record,
    /// and the file's name.
    /// </summary>
    internal IReadOnlyList<(DateTimeOffset AppliedAt, JobTemplateOrigin Origin, string? File)> ReadTemplateOrigins(string jobId) =>
        ReadSnapshot<IReadOnlyList<(DateTimeOffset AppliedAt, JobTemplateOrigin Origin, string? File)>>((connection, transaction) =>
        {
            using var command = connection.CreateCommand();
            command.Transaction = transaction;
            // Sorting the applied_at text sorts by time because RecordTemplateOrigin writes every
            // value in the same round-trip format with a UTC offset.
            command.CommandText = "SELECT applied_at, origin_json, file_name FROM job_template_origins WHERE job_id = $j ORDER BY applied_at DESC;";
            command.Parameters.AddWithValue("$j", jobId);
            using var reader = command.ExecuteReader();
            var rows = new List<(DateTimeOffset, JobTemplateOrigin, string?)>();
            while (reader.Read())
            {
                // A NULL file name reads back as null. The origin JSON is assumed to deserialize
                // to a value.
                rows.Add((DateTimeOffset.Parse(reader.GetString(0), CultureInfo.InvariantCulture), JsonSerializer.Deserialize<JobTemplateOrigin>(reader.GetString(1), _json)!, reader.IsDBNull(2) ? null : reader.GetString(2)));
            }
            return rows;
        });

    /// <summary>Test seam; never set in production.</summary>
    internal Action<string>? BeforeJunkShapeAdoptionForTests { get; set; }

    /// <summary>
    /// Returns the shapes whose newest row for the job is adopted, keyed by shape id. A shape whose
    /// newest row is retired is absent, even if it was adopted earlier.
    /// </summary>
    private Dictionary<string, JunkShapeLearning.Shape> ReadJunkShapesInForce(SqliteConnection connection, SqliteTransaction transaction, string jobId)
    {
        using var command = connection.CreateCommand();
        command.Transaction = transaction;
        // For each shape, the correlated subquery keeps only the row with the latest adopted_at
        // for that job and shape.
        command.CommandText = """
            SELECT t.shape_id, t.state, t.marks_json FROM job_junk_shape_tuning AS t
            WHERE t.job_id = $job AND t.adopted_at = (SELECT MAX(n.adopted_at) FROM job_junk_shape_tuning AS n
                WHERE n.job_id = t.job_id AND n.shape_id = t.shape_id);
            """;
        command.Parameters.AddWithValue("$job", jobId);
        using var reader = command.ExecuteReader();
        var shapes = new Dictionary<string, JunkShapeLearning.Shape>(StringComparer.Ordinal);
        while (reader.Read())
        {
            // Only a shape whose newest state is adopted is in force.
            if (reader.GetString(1) != "adopted") continue;
            // Each mark is a list of strings that becomes an ordinal set. A NULL-valued JSON gives
            // a shape with no marks.
            var marks = JsonSerializer.Deserialize<List<List<string>>>(reader.GetString(2), _json) ?? [];
            shapes[reader.GetString(0)] = new JunkShapeLearning.Shape(reader.GetString(0),
                [.. marks.Select(mark => new HashSet<string>(mark, StringComparer.Ordinal))]);
        }
        return shapes;
    }

    /// <summary>
    /// By shape, the documents a learned shape deleted that were restored after the shape's newest adoption.
    /// </summary>

    private static Dictionary<string, HashSet<string>> ShapesRestoredSinceAdoption(SqliteConnection connection, SqliteTransaction transaction, string jobId)
    {
        // Each row names a shape and a restored document, and the parameters limit rows to
        // learned-junk deletes and adopted states.
        using var command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = RestoredAutomaticDeletesQuery;
        command.Parameters.AddWithValue("$job", jobId);
        command.Parameters.AddWithValue("$byLearned", "learned-junk");
        command.Parameters.AddWithValue("$adopted", "adopted");
        using var reader = command.ExecuteReader();
        // Groups each batch/document key under its shape id and creates the set the first time the
        // shape appears. For example, rows (s1, b1, d2) and (s1, b1, d3) give s1 → {b1/d2, b1/d3}.
        var shapes = new Dictionary<string, HashSet<string>>(StringComparer.Ordinal);
        while (reader.Read()) (shapes.TryGetValue(reader.GetString(0), out var marks) ? marks : (shapes[reader.GetString(0)] = new HashSet<string>(StringComparer.Ordinal))).Add(reader.GetString(1) + "/" + reader.GetString(2));
        return shapes;
    }



    /// <summary>
    /// The answers the learner works with: a person's newest junk deletes and the restores of learned
    /// deletes, the newest confirmed documents' first pages (capped, with a count of those the cap left
    /// out), and the AI check's "not a document" answers that no person's delete or restore overrides;
    /// with a count of the junk answers too sparse to fingerprint.
    /// </summary>

    private (List<JunkAnswer> answers, int documentsOutsideCap, int sparse) ReadJunkEvidence(SqliteConnection connection, SqliteTransaction transaction, string jobId)
    {
        // RoundtripKind keeps the stored offset, so times read back the same way they were
        // written.
        DateTimeOffset When(string text) => DateTimeOffset.Parse(text, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind);
        var answers = new List<JunkAnswer>();
        var seen = new HashSet<string>(StringComparer.Ordinal);
        var sparse = 0;
        // The first answer taken for a document wins, so the reading order decides which kind of
        // answer counts: deletes and restores, then confirmations, then AI check answers.
        void Take(string batch, string document, bool junk, string kind, DateTimeOffset at, string? pages, bool fromAi) =>
            AddJunkAnswer(batch, document, junk, kind, at, pages ?? "", seen, answers, ref sparse, fromAi);
        // Deletes and restores are read first, so they claim their documents before confirmations
        // or AI answers can.
        using (var command = connection.CreateCommand())
        {
            command.Transaction = transaction;
            // The newest delete of each of the job's documents, with the document's pages.
            command.CommandText = """
                SELECT x.batch_id, x.document_id, x.deleted_by, x.teaches, x.deleted_at, x.restored_at,
                       json_extract(d.document_json, '$.pages')
                FROM document_deletions AS x
                JOIN batch_documents AS d ON d.batch_id = x.batch_id AND d.document_id = x.document_id AND json_valid(d.document_json)
                WHERE x.job_id = $job AND x.deleted_at = (SELECT MAX(n.deleted_at) FROM document_deletions AS n
                    WHERE n.batch_id = x.batch_id AND n.document_id = x.document_id)
                ORDER BY x.deleted_at;
                """;
            command.Parameters.AddWithValue("$job", jobId);
            using var reader = command.ExecuteReader();
            while (reader.Read())
            {
                var deletedBy = reader.GetString(2);
                // A delete counts as restored when restored_at is not NULL.
                var restored = !reader.IsDBNull(5);
                // A person's unrestored junk delete teaches junk; a restored learned delete teaches a document.
                var pages = reader.IsDBNull(6) ? null : reader.GetString(6);
                // Any other combination adds nothing: a person's non-junk delete, a person's
                // delete that was restored, or an unrestored learned delete.
                if (deletedBy == "person" && reader.GetString(3) == "junk" && !restored)
                {
                    Take(reader.GetString(0), reader.GetString(1), true, "junk", When(reader.GetString(4)), pages, false);
                }
                else if (deletedBy == "learned-junk" && restored)
                {
                    // A restore is dated by its restore time, and a junk delete by its delete
                    // time.
                    Take(reader.GetString(0), reader.GetString(1), false, "restored", When(reader.GetString(5)), pages, false);
                }
            }
        }
        // Confirmed documents teach their first page as a document, newest first; those past the cap are only counted.
        int confirmationsOver = 0;
        using (var command = connection.CreateCommand())
        {
            command.Transaction = transaction;
            // Numbers every qualifying confirmed document of the job, newest first, with ties
            // broken by batch and document. The first page is fetched only for positions within
            // the cap, so rows past the cap carry no page.
            command.CommandText = $"""
                WITH confirmed AS (
                    SELECT o.batch_id, o.document_id, o.verified_type, o.verified_at,
                           ROW_NUMBER() OVER (ORDER BY o.verified_at DESC, o.batch_id, o.document_id) AS position
                    FROM document_type_observations AS o
                    JOIN batch_documents AS d ON d.batch_id = o.batch_id AND d.document_id = o.document_id AND json_valid(d.document_json)
                    WHERE o.job_id = $job AND o.verified_type IS NOT NULL AND TRIM(o.verified_type) <> '' AND o.verified_at IS NOT NULL
                      AND {TeachesType("o", "$job")}
                      AND json_extract(d.document_json, '$.pages[0]') IS NOT NULL)
                SELECT c.batch_id, c.document_id, c.verified_type, c.verified_at, c.position,
                       CASE WHEN c.position <= $cap THEN (SELECT json_extract(p.document_json, '$.pages[0]') FROM batch_documents AS p
                           WHERE p.batch_id = c.batch_id AND p.document_id = c.document_id) END
                FROM confirmed AS c
                ORDER BY c.position;
                """;
            command.Parameters.AddWithValue("$job", jobId);
            // The cap is bound here and also tested again in code below, so the two values of 400
            // must stay equal.
            command.Parameters.AddWithValue("$cap", 400);
            using var reader = command.ExecuteReader();
            while (reader.Read())
            {
                // Past position 400, a document is counted only if no delete or restore already
                // took it. For example, a document at position 401 that has a person's junk delete
                // is not counted.
                if (reader.GetInt64(4) > 400) { if (!seen.Contains(reader.GetString(0) + "/" + reader.GetString(1))) confirmationsOver++; continue; }
                // The first page is wrapped in brackets so it reads as a one-element pages array
                // like the other answers. The trimmed verified type becomes the answer's kind.
                Take(reader.GetString(0), reader.GetString(1), false, reader.GetString(2).Trim(), When(reader.GetString(3)), "[" + reader.GetString(5) + "]", false);
            }
        }
        // The AI check's "not a document" answers about documents no person confirmed a type for, whose
        // type came from no removed source, and whose newest delete was neither a person's nor restored.
        using (var command = connection.CreateCommand())
        {
            command.Transaction = transaction;
            // Excludes documents whose type a person verified, those whose type source is a
            // removed source (a missing source counts as empty), and those whose newest delete was
            // a person's or was restored.
            command.CommandText = $"""
                SELECT a.batch_id, a.document_id, a.attempted_at, json_extract(d.document_json, '$.pages')
                FROM ai_review_attempts AS a
                JOIN batch_documents AS d ON d.batch_id = a.batch_id AND d.document_id = a.document_id AND json_valid(d.document_json)
                WHERE a.job_id = $job AND a.outcome = $outcome AND d.document_type_verified = 0
                  AND {AiReviewAnswersTeach("$job")}
                  AND COALESCE(json_extract(d.document_json, '$.documentTypeSource'), '') NOT IN (SELECT value FROM json_each($removedSources))
                  AND NOT EXISTS (SELECT 1 FROM document_deletions AS x
                      WHERE x.batch_id = a.batch_id AND x.document_id = a.document_id
                        AND x.deleted_at = (SELECT MAX(n.deleted_at) FROM document_deletions AS n
                            WHERE n.batch_id = x.batch_id AND n.document_id = x.document_id)
                        AND (x.deleted_by = $person OR x.restored_at IS NOT NULL))
                ORDER BY a.attempted_at;
                """;
            command.Parameters.AddWithValue("$job", jobId);
            command.Parameters.AddWithValue("$outcome", "not-a-document");
            // The removed sources go in as a JSON array so json_each can expand them inside the
            // NOT IN test.
            command.Parameters.AddWithValue("$removedSources", JsonSerializer.Serialize(RemovedTypeSources));
            command.Parameters.AddWithValue("$person", "person");
            // AI answers are read last and flagged as from AI. A document already taken by a
            // delete, restore or confirmation keeps that earlier answer.
            using var reader = command.ExecuteReader();
            while (reader.Read()) Take(reader.GetString(0), reader.GetString(1), true, "junk", When(reader.GetString(2)), reader.IsDBNull(3) ? null : reader.GetString(3), true);
        }
        // Along with the answers, the counts of confirmations past the cap and of junk answers too
        // sparse to fingerprint are returned.
        return (answers, confirmationsOver, sparse);
    }

    /// <summary>
    /// Null once the job is established (Calibration ended by its ready measure, or that measure passes
    /// now); otherwise the reason its junk learning still waits.
    /// </summary>

    internal string? JunkLearningNotEstablished(string jobId)
    {
        // Holds the store's guard across the stored-job read and the readiness checks.
        using var guard = Enter();
        // A job whose Calibration was ended by the ready measure counts as established without
        // measuring again.
        if (ReadStoredJob(null, jobId)?.LearningStance?.CalibrationEndedBy is CalibrationEndedByReady) return null;
        if (CalibrationReady(jobId)) return null;
        // These counts only fill the message. For example, 20 recent confirmations with 15
        // unchanged reads "20 of the 20 newest confirmations by a person, 15 of them unchanged".
        var recent = RecentPersonConfirmations(jobId, 20);
        var unchanged = recent.Count(confirmed => !ChangedSinceArrival(jobId, confirmed));
        return $"the job is not established yet, so its deletes are kept and teach once it is (Calibration's ready measure: " +
            $"{recent.Count} of the 20 newest confirmations by a person, {unchanged} of them unchanged " +
            $"of {CalibrationUnchangedNeeded} needed, and every confirmed type confirmed 4 times)";
    }

    /// <summary>
    /// The measurement of the job's junk shapes on one snapshot, with the winners to adopt and the shapes to retire.
    /// </summary>
    private JunkShapeReport MeasureJunkShapes(SqliteConnection connection, SqliteTransaction transaction, string jobId, string? notEstablished, out IReadOnlyList<JunkShapeLearning.Shape> winners, out IReadOnlyList<string> retire)
    {
        // The evidence, the shapes in force and the restores are all read through the same
        // connection and transaction, so they describe one state of the job.
        var (answers, over, sparse) = ReadJunkEvidence(connection, transaction, jobId);
        var inForce = ReadJunkShapesInForce(connection, transaction, jobId);
        (IReadOnlyList<JunkShapeCandidate> shapes, IReadOnlyList<JunkShapeInForce> checks, winners, retire) = JunkShapeLearning.Measure(answers, inForce, ShapesRestoredSinceAdoption(connection, transaction, jobId), notEstablished);
        // The report counts junk answers, document answers and distinct answer kinds, ignoring
        // case.
        return new JunkShapeReport(
            jobId,
            answers.Count(answer => answer.Junk),
            answers.Count(answer => !answer.Junk),
            answers.Select(answer => answer.Kind).Distinct(StringComparer.OrdinalIgnoreCase).Count(),
            over,
            sparse,
            shapes,
            checks,
            "Measured on the job's answers: a person's junk deletes and the AI check's \"not a document\" answers (junk), and the newest confirmed documents' first pages and every Restore of an automatic delete (documents). The AI check's answers count for a shape only when its junk answers also hold a person's Delete. The search is the oldest two thirds of all the answers, junk and documents: its junk answers make the shapes, and a shape is scored on the search in sample, only on the answers no shape in force already deletes; the newest third is held back and never seen by the search. A document is deleted only when one shape recognises every page; a page with too little stable text is never recognised. A shape in force is measured again on its own and retired when it deletes a document answer or fewer junk answers than the support bar (one a setup file brought, measured on its origin's answers: only when it deletes a document answer). A person's delete of a typed document, of one the reader named, or of a removed type's document teaches no junk, and neither does the AI check's \"not a document\" about a removed type's document, one whose type a person confirmed, or one whose newest delete or Restore was a person's (the person's answer decides); the learner's own deletes are no answer. Nothing is adopted until the job is established (Calibration ended by itself, or its ready measure passes): a new job's deletes are kept and count from then on.");
    }

    /// <summary>
    /// Measures the job's junk shapes and records the outcome: the winners adopted and the shapes
    /// in force that failed retired, in one transaction. A measurement whose document answers moved
    /// before the write is dropped; the next notice measures again.
    /// </summary>
    internal void LearnJunkShapes(string jobId)
    {
        // Read before the snapshot is opened, because it takes its own guard.
        var writer = new JunkShapeTuningWriter { store = this, jobId = jobId, notEstablished = JunkLearningNotEstablished(jobId)! };
        // The measurement runs on a read snapshot and returns the report, the shapes to adopt, the
        // shape ids to retire and a digest of the document answers it saw.
        var (measurement, marked, nonJunk, digest) = ReadSnapshot(writer.MeasureJunkShapeReport);
        // When there is nothing to adopt or retire, no write transaction is opened.
        if (marked.Count == 0 && nonJunk.Count == 0) return;
        // The hook runs between the snapshot and the write, which is exactly the gap the digest
        // check below guards.
        BeforeJunkShapeAdoptionForTests?.Invoke(jobId);
        using var guard = Enter(nameof(LearnJunkShapes));
        using var transaction = _connection.BeginTransaction();
        // Returning before Commit disposes the transaction uncommitted, so nothing from this
        // measurement is written.
        if (NonJunkDigest(_connection, transaction, jobId, true) != digest) return;
        // The writer receives the transaction, one timestamp for the whole pass and the report
        // before any row is inserted.
        writer.transaction = transaction;
        writer.at = DateTimeOffset.UtcNow.ToString("O", CultureInfo.InvariantCulture);
        writer.report = measurement;
        // Shapes in force are read again inside the write transaction. A shape to retire that is
        // no longer in force is skipped.
        var inForce = ReadJunkShapesInForce(_connection, transaction, jobId);
        foreach (var shape in marked)
        {
            // Each winner is written with its candidate's search and held-back measures, matched
            // by shape id.
            var candidate = measurement.Candidates.First(new JunkShapeIdMatcher { shape = shape }.MatchesShape);
            writer.InsertJunkShapeTuning(shape.Id, JunkShapeLearning.Adopted, shape.Members, candidate.Search,
                candidate.HeldBack, JunkShapeLearning.Adopted, candidate);
        }
        foreach (var shapeId in nonJunk)
        {
            if (!inForce.TryGetValue(shapeId, out var shape)) continue;
            var check = measurement.InForce.First(new JunkShapeInForceMatcher { shapeId = shapeId }.MatchesShapeId);
            // A retired shape keeps its stored members, and its single measurement fills both
            // measure slots, with the reason taken from its check.
            writer.InsertJunkShapeTuning(shapeId, JunkShapeLearning.Retired, shape.Members, check.Measured,
                check.Measured, JunkShapeLearning.RetiredBecause(check), check);
        }
        transaction.Commit();
    }

    /// <summary>
    /// Measures without writing anything. The establishment reason is read before the snapshot, as
    /// in LearnJunkShapes, and the winners and retirements are discarded.
    /// </summary>
    internal JunkShapeReport MeasureJunkShapes(string jobId)
    {
        var notEstablished = JunkLearningNotEstablished(jobId);
        return ReadSnapshot((connection, transaction) => MeasureJunkShapes(connection, transaction, jobId, notEstablished, out _, out _));
    }
}
