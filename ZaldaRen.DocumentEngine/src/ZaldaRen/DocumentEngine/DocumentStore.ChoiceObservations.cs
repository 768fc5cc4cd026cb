/*
 * Keeps the store's choice-learning data and review-confirmation checks in SQLite. Choice
 * observations are stored per document field. Verified field values are read in batches after a
 * per-job watermark, and MarkChoiceConfirmationsThrough moves that watermark only when the rewind
 * counter and the stored watermark still match what the read saw, so a ChoiceRewound call between
 * a read and its mark drops that mark. Inherited choice groups come in with a saved template, are
 * filtered and stored as JSON, and ChoiceRecognition.Decide merges them with observations when a
 * template is built. The remaining helpers decide whether a confirmed document keeps its
 * confirmation when only table-related findings changed.
 */
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Microsoft.Data.Sqlite;

namespace ZaldaRen.DocumentEngine;

internal sealed partial class DocumentStore : IDisposable
{
    /// <summary>
    /// Flags documents as changed in review when a hold-until-confirmed correction touches a
    /// document whose stored row still waits for a person or was already changed; any other
    /// correction returns the result untouched.
    /// </summary>
    private ProcessResult MarkChangedInReview(SqliteTransaction transaction, string jobId, ProcessResult result, CorrectionInput correction, IReadOnlyCollection<string>? changedDocumentIds)
    {
        if (!HoldsUntilConfirmed(correction.Kind, correction.MetadataJson)) return result;
        // With no changed ids supplied, the target and its prefix before the first colon are
        // checked, so a target of "d1:total" checks both "d1:total" and "d1".
        var changed = changedDocumentIds is { Count: > 0 } ? changedDocumentIds.ToHashSet(StringComparer.Ordinal) : [correction.TargetId, correction.TargetId.Split(':')[0]];
        // A reopened document's person confirmation was withdrawn without a
        // change of some other document.  Preserve that reason in results so
        // the normal hold and app state describe the confirmed record.
        var previouslyConfirmed = changed.Where(id => StoredWaitsForPerson(transaction, jobId, result.BatchId, id)).ToHashSet(StringComparer.Ordinal);
        if (previouslyConfirmed.Count == 0) return result;
        // Only matching documents not already flagged are copied with ChangedInReview set; every
        // other document object is kept as it was.
        return result with { Documents = [.. result.Documents.Select(document => previouslyConfirmed.Contains(document.Id) && document.ChangedInReview is not true ? document with { ChangedInReview = true } : document)] };
    }
    /// <summary>
    /// Reads the active row inside the caller's transaction, so the answer reflects writes that
    /// transaction has not yet committed.
    /// </summary>
    private bool StoredWaitsForPerson(SqliteTransaction transaction, string jobId, string batchId, string documentId)
    {
        using var command = _connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = """
SELECT COALESCE(json_extract(document_json, '$.needsReview'), 0),
       COALESCE(json_extract(document_json, '$.confirmedAsWhole'), 0),
       COALESCE(json_extract(document_json, '$.changedInReview'), 0)
FROM batch_documents
WHERE job_id=$job AND batch_id=$batch AND document_id=$document AND workflow_state='active'
LIMIT 1;
""";
        command.Parameters.AddWithValue("$job", jobId); command.Parameters.AddWithValue("$batch", batchId); command.Parameters.AddWithValue("$document", documentId);
        using var reader = command.ExecuteReader();
        // A document with no active row in this batch never counts as waiting.
        if (!reader.Read()) return false;
        var changed = reader.GetInt64(2) != 0;
        // && binds tighter than ||, so this is (needsReview and not confirmedAsWhole) or
        // changedInReview; missing JSON keys read as 0 through COALESCE.
        return reader.GetInt64(0) != 0 && reader.GetInt64(1) == 0 || changed;
    }
    /// <summary>
    /// The ready flag is checked before taking the lock, so two callers may both run the script; IF
    /// NOT EXISTS turns the second run into a no-op.
    /// </summary>
    private void EnsureChoiceSchema()
    {
        if (_choiceSchemaReady) return;
        using var active = Enter();
        using var create = _connection.CreateCommand();
        // The observation key includes confirmed, so each job, document and field keeps at most
        // one confirmed and one unconfirmed observation.
        create.CommandText = """
CREATE TABLE IF NOT EXISTS choice_observations (
    job_id TEXT NOT NULL REFERENCES jobs(job_id) ON DELETE CASCADE,
    document_id TEXT NOT NULL,
    field_name TEXT NOT NULL,
    confirmed INTEGER NOT NULL,
    type_name TEXT NOT NULL,
    observation_json TEXT NOT NULL,
    observed_at TEXT NOT NULL,
    PRIMARY KEY(job_id, document_id, field_name, confirmed)
);
CREATE TABLE IF NOT EXISTS choice_learning_state (
    job_id TEXT PRIMARY KEY REFERENCES jobs(job_id) ON DELETE CASCADE,
    confirmed_through TEXT NOT NULL
);
CREATE TABLE IF NOT EXISTS inherited_choice_fields (
    job_id TEXT NOT NULL REFERENCES jobs(job_id) ON DELETE CASCADE,
    type_name TEXT NOT NULL,
    field_name TEXT NOT NULL,
    group_json TEXT NOT NULL,
    PRIMARY KEY(job_id, type_name, field_name)
);
""";
        create.ExecuteNonQuery();
        _choiceSchemaReady = true;
    }
    /// <summary>
    /// Upserts all observations in one transaction with a shared timestamp, so a batch is stored
    /// together or not at all.
    /// </summary>
    internal void RecordChoiceObservations(string jobId, IReadOnlyList<ChoiceObservation> observations, DateTimeOffset at)
    {
        ArgumentNullException.ThrowIfNull(observations);
        // An empty list returns before the schema is created or a transaction opened; a null list
        // throws.
        if (observations.Count == 0) return;
        EnsureChoiceSchema();
        using var active = Enter();
        using var transaction = _connection.BeginTransaction();
        foreach (var observation in observations)
        {
            using var command = _connection.CreateCommand();
            command.Transaction = transaction;
            // A row is written only while the job exists, and a confirmed row also needs a
            // verified field value equal to the answer, with the field name compared
            // case-insensitively; a rejected row is skipped silently while the rest of the batch
            // is still written.
            command.CommandText = """
INSERT INTO choice_observations(job_id, document_id, field_name, confirmed, type_name, observation_json, observed_at)
SELECT $job, $document, $field, $confirmed, $type, $json, $at WHERE EXISTS (SELECT 1 FROM jobs WHERE job_id = $job)
  AND ($confirmed = 0 OR EXISTS (SELECT 1 FROM field_value_observations
      WHERE job_id = $job AND document_id = $document AND field_name = $field COLLATE NOCASE
        AND verified_value = $answer))
ON CONFLICT(job_id, document_id, field_name, confirmed) DO UPDATE SET
    type_name = excluded.type_name, observation_json = excluded.observation_json, observed_at = excluded.observed_at;
""";
            command.Parameters.AddWithValue("$job", jobId);
            command.Parameters.AddWithValue("$document", observation.DocumentId);
            command.Parameters.AddWithValue("$field", observation.Field);
            // A null Confirmed counts as confirmed here, since only an explicit false stores 0.
            command.Parameters.AddWithValue("$confirmed", observation.Confirmed != false ? 1 : 0);
            command.Parameters.AddWithValue("$type", observation.DocumentType);
            command.Parameters.AddWithValue("$answer", observation.Answer);
            command.Parameters.AddWithValue("$json", JsonSerializer.Serialize(observation, _json));
            command.Parameters.AddWithValue("$at", at.ToString("O"));
            command.ExecuteNonQuery();
        }
        transaction.Commit();
    }
    internal IReadOnlyList<ChoiceObservation> ReadChoiceObservations(string jobId)
    {
        EnsureChoiceSchema();
        using var active = EnterRead();
        using var command = _readConnection.CreateCommand();
        // Rows sharing a timestamp keep their insertion order through rowid.
        command.CommandText = "SELECT observation_json FROM choice_observations WHERE job_id = $job ORDER BY observed_at, rowid;";
        command.Parameters.AddWithValue("$job", jobId);
        using var reader = command.ExecuteReader();
        var result = new List<ChoiceObservation>();
        while (reader.Read()) if (JsonSerializer.Deserialize<ChoiceObservation>(reader.GetString(0), _json) is { } observation) result.Add(observation);
        return result;
    }
    /// <summary>
    /// Counts rewinds per job in memory; the first rewind stores 1, and each later one adds 1.
    /// </summary>
    private void ChoiceRewound(string jobId) => _choiceRewinds.AddOrUpdate(jobId, 1, (_, count) => count + 1);
    /// <summary>
    /// Returns verified field values newer than the job's watermark, the last verified_at returned,
    /// and the start state that MarkChoiceConfirmationsThrough must be given to advance the
    /// watermark.
    /// </summary>
    internal (IReadOnlyList<(DocumentResult Document, string Field, string Answer)> Confirmations, string? Through, ChoiceReadStart Start) ReadChoiceConfirmations(string jobId, int limit)
    {
        EnsureChoiceSchema();
        // The rewind count is taken before reading, so a rewind during the read makes the later
        // mark a no-op.
        var rewinds = _choiceRewinds.GetValueOrDefault(jobId);
        using var active = EnterRead();
        // Both queries run in one read transaction, so the watermark and the pending rows come
        // from the same snapshot.
        using var transaction = _readConnection.BeginTransaction(deferred: true);
        string? watermark;
        using (var state = _readConnection.CreateCommand())
        {
            state.Transaction = transaction;
            state.CommandText = "SELECT confirmed_through FROM choice_learning_state WHERE job_id = $job;";
            state.Parameters.AddWithValue("$job", jobId);
            watermark = state.ExecuteScalar() as string;
        }
        using var command = _readConnection.CreateCommand();
        command.Transaction = transaction;
        // The cutoff is the limit-th timestamp, and every row at or before it is returned, so ties
        // are never split: with limit 2 and times a, b, b, c, rows a, b, b are returned. When
        // fewer rows than the limit exist, the subquery is null and all rows pass.
        command.CommandText = $"""
WITH pending AS (
    SELECT f.field_name, f.verified_value, f.verified_at, d.document_json
    FROM field_value_observations AS f
    JOIN batch_documents AS d ON d.job_id = f.job_id AND d.batch_id = f.batch_id AND d.document_id = f.document_id
    WHERE f.job_id = $job AND f.verified_value IS NOT NULL AND f.verified_at IS NOT NULL AND d.workflow_state IN ('active', 'training')
      AND f.verified_at > COALESCE($start, '') AND {TeachesField("f", "$job")}
)
SELECT field_name, verified_value, verified_at, document_json
FROM pending
WHERE verified_at <= COALESCE(
    (SELECT verified_at FROM pending ORDER BY verified_at LIMIT 1 OFFSET $limit - 1),
    verified_at)
ORDER BY verified_at;
""";
        command.Parameters.AddWithValue("$job", jobId);
        // With no stored watermark the start compares against an empty string, so every verified
        // row qualifies.
        command.Parameters.AddWithValue("$start", (object?)watermark ?? DBNull.Value);
        command.Parameters.AddWithValue("$limit", limit);
        using var reader = command.ExecuteReader();
        var confirmations = new List<(DocumentResult, string, string)>();
        string? through = null;
        while (reader.Read())
        {
            // through moves to each row's time even when its document JSON fails to deserialize,
            // so such a row is still passed over once marked.
            through = reader.GetString(2);
            if (JsonSerializer.Deserialize<DocumentResult>(reader.GetString(3), _json) is { } document)
                confirmations.Add((document, reader.GetString(0), reader.GetString(1)));
        }
        return (confirmations, through, new ChoiceReadStart(watermark, rewinds));
    }
    internal void MarkChoiceConfirmationsThrough(string jobId, ChoiceReadStart start, string through)
    {
        EnsureChoiceSchema();
        using var active = Enter();
        // A rewind since the read makes the read stale, so nothing is stored.
        if (_choiceRewinds.GetValueOrDefault(jobId) != start.Rewinds) return;
        using var command = _connection.CreateCommand();
        // Compare-and-set: an existing watermark is replaced only if it still equals the start
        // value the read saw (IS also matches null), and MAX keeps it from moving backwards by
        // string order.
        command.CommandText = """
INSERT INTO choice_learning_state(job_id, confirmed_through)
SELECT $job, $through WHERE EXISTS (SELECT 1 FROM jobs WHERE job_id = $job)
ON CONFLICT(job_id) DO UPDATE SET confirmed_through = MAX(confirmed_through, excluded.confirmed_through)
    WHERE confirmed_through IS $start;
""";
        command.Parameters.AddWithValue("$job", jobId);
        command.Parameters.AddWithValue("$start", (object?)start.Watermark ?? DBNull.Value);
        command.Parameters.AddWithValue("$through", through);
        command.ExecuteNonQuery();
    }
    /// <summary>
    /// Groups come back ordered by type and field name; rows whose JSON deserializes to null are
    /// skipped.
    /// </summary>
    internal IReadOnlyList<ChoiceGroup> ReadInheritedChoiceFields(string jobId)
    {
        EnsureChoiceSchema();
        using var active = EnterRead();
        using var command = _readConnection.CreateCommand();
        command.CommandText = "SELECT group_json FROM inherited_choice_fields WHERE job_id = $job ORDER BY type_name, field_name;";
        command.Parameters.AddWithValue("$job", jobId);
        using var reader = command.ExecuteReader();
        var groups = new List<ChoiceGroup>();
        while (reader.Read()) if (JsonSerializer.Deserialize<ChoiceGroup>(reader.GetString(0), _json) is { } group) groups.Add(group);
        return groups;
    }
    /// <summary>
    /// Builds template choice fields from the decided groups, keeping only groups whose type and
    /// field still exist in the job and using the job's own names for them.
    /// </summary>
    private List<JobTemplateChoiceField>? ReadChoiceFieldsForTemplate(string jobId, JobDefinition job, IReadOnlySet<string> layouts)
    {
        var decided = ChoiceRecognition.Decide(ReadChoiceObservations(jobId), ReadInheritedChoiceFields(jobId));
        var choices = new List<JobTemplateChoiceField>();
        foreach (var group in decided)
        {
            // Names are compared through CaptionMatch.Key on both sides, not by raw string
            // equality.
            var type = job.DocumentTypes.FirstOrDefault(item => CaptionMatch.Key(item.Name) == CaptionMatch.Key(group.DocumentType));
            var field = type?.Fields.FirstOrDefault(item => CaptionMatch.Key(item.Name) == CaptionMatch.Key(group.Field));
            if (type is null || field is null) continue;
            // Only layouts in the given set are kept; when none remain the field's layouts are
            // null, not an empty list.
            var caught = group.Layouts.Where(layout => layouts.Contains(layout.LayoutId))
                .Select(layout => new JobTemplateChoiceLayout(layout.LayoutId, layout.Confirmations,
                    [.. layout.Boxes.Select(box => new JobTemplateChoiceBox(box.Option, box.X, box.Y, box.Size, box.Round, box.Typed))])).ToList();
            choices.Add(new JobTemplateChoiceField(type.Name, field.Name, [.. group.Options], group.Evidence, caught.Count == 0 ? null : caught));
        }
        return choices;
    }
    /// <summary>
    /// Stores a learned template's choice fields as inherited groups for this job and returns how
    /// many were written.
    /// </summary>
    private int WriteInheritedChoiceFields(string jobId, JobDefinition saved, JobTemplateLearned? learned, IReadOnlyDictionary<string, string> layoutIds)
    {
        // No choice fields returns 0 before the schema is touched.
        if (learned?.ChoiceFields is not { Count: > 0 } choices) return 0;
        EnsureChoiceSchema();
        var written = 0;
        // deferred: false starts an immediate transaction, taking the write lock before the first
        // upsert.
        using var transaction = _connection.BeginTransaction(deferred: false);
        foreach (var choice in choices)
        {
            var type = saved.DocumentTypes.FirstOrDefault(item => item.Name.Equals(choice.DocumentType, StringComparison.OrdinalIgnoreCase));
            var field = type?.Fields.FirstOrDefault(item => item.Name.Equals(choice.Field, StringComparison.OrdinalIgnoreCase));
            // Blank options are dropped and duplicates removed by exact match; a field needs at
            // least two options left to be stored.
            var options = (choice.Options ?? []).Where(option => !string.IsNullOrWhiteSpace(option)).Distinct(StringComparer.Ordinal).ToList();
            if (type is null || field is null || options.Count < 2) continue;
            // Layouts are kept only when their id maps to a saved layout, and are stored under the
            // mapped id. Boxes must name a kept option and have measures within the page, and a
            // layout with fewer than two such boxes is dropped.
            var layouts = (choice.Layouts ?? [])
                .Where(layout => layoutIds.ContainsKey(layout.LayoutId))
                .Select(layout => new LayoutBoxes(layoutIds[layout.LayoutId],
                    [.. (layout.Boxes ?? []).Where(box => options.Contains(box.Option) && IsValidMeasure(box.X) && IsValidMeasure(box.Y) && IsValidMeasure(box.Size)).Select(box => new OptionBox(box.Option, box.X, box.Y, box.Size, box.Round, box.Typed))],
                    Math.Max(0, layout.Confirmations))).Where(layout => layout.Boxes.Count >= 2).ToList();
            // The group is still written when no layout survives; negative evidence and
            // confirmation counts are raised to 0.
            var group = new ChoiceGroup(type.Name, field.Name, options, layouts, Math.Max(0, choice.Evidence));
            using var command = _connection.CreateCommand();
            command.Transaction = transaction;
            // A later write for the same type and field replaces the earlier group.
            command.CommandText = """
INSERT INTO inherited_choice_fields(job_id, type_name, field_name, group_json) VALUES ($job, $type, $field, $json)
ON CONFLICT(job_id, type_name, field_name) DO UPDATE SET group_json = excluded.group_json;
""";
            command.Parameters.AddWithValue("$job", jobId); command.Parameters.AddWithValue("$type", type.Name);
            command.Parameters.AddWithValue("$field", field.Name); command.Parameters.AddWithValue("$json", JsonSerializer.Serialize(group, _json));
            command.ExecuteNonQuery(); written++;
        }
        transaction.Commit();
        return written;
    }

    /// <summary>
    /// Without a derivation version the metadata's fingerprint is used as claimed. With version 1,
    /// the settled value is returned only when a claim and an original exist, the settled value is
    /// 64 characters, and the claim matches the original; any other case, including any other
    /// version, returns null.
    /// </summary>
    private static string? EffectiveConfirmationFingerprint(string? metadata, int? derivationVersion, string? original, string? settled)
    {
        var claimed = ReadJsonString(metadata, "confirmedDocumentFingerprint");
        if (derivationVersion is null) return claimed;
        // Version 1 was a deterministic identity remap of one exact fingerprint,
        // not a document rendering.  Allow only that one store attempt; newer
        // formulas leave the event unclaimed instead of approving changed review.
        return derivationVersion is 1 && claimed is not null && original is not null && settled?.Length is 64 &&
            SameConfirmationFingerprint(claimed, original)
            ? settled
            : null;
    }

    /// <summary>
    /// || binds looser than &amp;&amp;, so any line_items_possibly_incomplete finding counts, while
    /// partial_semantic_processing counts only with the exact no-rows message or a message starting
    /// with the retry text minus its final period.
    /// </summary>
    private static bool IsHistoricalTableFinding(ValidationFinding finding) =>
        string.Equals(finding.Code, "line_items_possibly_incomplete", StringComparison.OrdinalIgnoreCase) ||
        string.Equals(finding.Code, "partial_semantic_processing", StringComparison.OrdinalIgnoreCase) &&
        (string.Equals(finding.Message, "No line-item rows were mapped from explicit table headings. Review the document.", StringComparison.Ordinal) ||
         finding.Message.StartsWith("Template extraction was unavailable; product-shape retry used.".TrimEnd('.'), StringComparison.Ordinal));

    /// <summary>
    /// Only these two codes may be cleared by a confirmation.
    /// </summary>
    private static bool ConfirmationAnswers(ValidationFinding finding) =>
        finding.Code is "pages_not_read_for_line_items" or "line_item_processing_failed";

    /// <summary>
    /// True when after differs from before only in findings and NeedsReview, with the table-related
    /// findings gone and nothing else cleared but confirmation-answerable findings. Before must be
    /// confirmed as whole, have a verified type, pages, verified line items and no not-read
    /// reasons; without line items it also needs verified fields and the template-unavailable
    /// finding.
    /// </summary>
    private bool IsOnlyHistoricalTableReviewRemoval(DocumentResult before, DocumentResult after)
    {
        if (!before.ConfirmedAsWhole || !before.DocumentTypeVerified || before.Pages.Count == 0 ||
            (before.LineItems.Count == 0 &&
             (before.Fields.Count <= 0 || !before.Fields.All(field => field.Verified) ||
              !before.ValidationFindings.Any(finding => finding.Code == "partial_semantic_processing" && finding.Message.StartsWith("Template extraction was unavailable; product-shape retry used.".TrimEnd('.'), StringComparison.Ordinal)))) ||
            before.LineItems.Any(row => !row.Verified) ||
            !string.IsNullOrWhiteSpace(before.NotReadReason) ||
            before.Pages.Any(page => !string.IsNullOrWhiteSpace(page.NotReadReason)))
            return false;

        // historical holds the findings that are not table-related ones.
        var historical = before.ValidationFindings.Where(finding => !IsHistoricalTableFinding(finding)).ToArray();
        // When before has no table-related finding there is nothing to remove, so the answer is
        // false.
        if (historical.Length == before.ValidationFindings.Count)
            return false;
        // answered is what after dropped from the non-table findings; each must be a
        // confirmation-answerable code, and what is left must equal after's findings in the same
        // order.
        var answered = historical.Where(finding => !after.ValidationFindings.Contains(finding)).ToArray();
        if (answered.Any(finding => !ConfirmationAnswers(finding)) ||
            !historical.Except(answered).SequenceEqual(after.ValidationFindings))
            return false;
        // Every other property must match: before with after's findings and review flag is
        // serialized and compared with after as text.
        var remainingReview = before with
        {
            ValidationFindings = after.ValidationFindings,
            NeedsReview = after.NeedsReview
        };
        return JsonSerializer.Serialize(remainingReview, _json).Equals(
            JsonSerializer.Serialize(after, _json), StringComparison.Ordinal);
    }

    /// <summary>
    /// Finds the latest document-confirmed event for this document in the batch that has no later
    /// withdrawal, and returns it only when it was never rebased and its metadata holds a
    /// 64-character fingerprint.
    /// </summary>
    private LegacyTableConfirmation? ReadLegacyTableConfirmation(
        SqliteTransaction transaction, string jobId, string batchId, DocumentResult document)
    {
        using var command = _connection.CreateCommand();
        command.Transaction = transaction;
        // A withdrawal cancels every confirmation with a lower rowid, so only confirmations made
        // after the last withdrawal can be picked.
        command.CommandText = """
SELECT events.event_id,events.metadata_json,
       EXISTS(SELECT 1 FROM confirmation_review_rebases rebases WHERE rebases.event_id=events.event_id)
FROM correction_events events
WHERE events.job_id=$jobId AND events.batch_id=$batchId
  AND events.target_id=$documentId AND events.kind=$kind
  AND NOT EXISTS (SELECT 1 FROM correction_events withdrawal
    WHERE withdrawal.job_id=events.job_id AND withdrawal.batch_id=events.batch_id
      AND withdrawal.target_id=events.target_id AND withdrawal.kind='confirmation-withdrawn'
      AND withdrawal.rowid>events.rowid)
ORDER BY events.occurred_at DESC,events.event_id DESC LIMIT 1;
""";
        command.Parameters.AddWithValue("$jobId", jobId);
        command.Parameters.AddWithValue("$batchId", batchId);
        command.Parameters.AddWithValue("$documentId", document.Id);
        command.Parameters.AddWithValue("$kind", "document-confirmed");
        using var reader = command.ExecuteReader();
        // No event or a rebased event yields null.
        if (!reader.Read() || reader.GetInt32(2) != 0) return null;
        var metadata = reader.IsDBNull(1) ? null : reader.GetString(1);
        var fingerprint = ReadJsonString(metadata, "confirmedDocumentFingerprint");
        // The caller proves ordinary document identity first.  This exception
        // deliberately ignores only table-rendering findings; every other
        // section and the remainder of each fingerprint preimage must still
        // match the identity captured before recognition.
        return fingerprint is { Length: 64 } ? new LegacyTableConfirmation(document, reader.GetString(0), fingerprint) : null;
    }

    // A box measure is a fraction of the page: finite and between 0 and 1.
    private static bool IsValidMeasure(double value) => double.IsFinite(value) && value is >= 0 and <= 1;
}
