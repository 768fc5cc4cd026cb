/*
 * Turns export failures into route holds, reattaches stored holds to job settings, and undoes one
 * reviewed field correction inside a single SQLite transaction. The undo checks that the job,
 * document and field still match what the reviewer saw, finds the newest correction event for the
 * document, and refuses when learning, reader tuning or a rule search may have used it. It then
 * deletes that event, clears the field's verification, replays the field's remaining verifications
 * oldest first and writes the rebuilt document back into its batch. After commit it drops the
 * field's cached barrage scope, notifies listeners and rereads the stored document.
 * OtherChangeHoldsDocument and TryReadFieldBeforeEdit serve that undo, and LearnFieldPageEvidence
 * keeps rule search failures from reaching its caller.
 */
using System.Collections.Concurrent;
using System.Text;
using System.Text.Json;
using ZaldaRen.SemanticReader;
using Microsoft.Data.Sqlite;

namespace ZaldaRen.DocumentEngine;

internal sealed partial class DocumentStore : IDisposable
{
    // The plain-English line that explains why one route needs attention.
    internal static ExportRouteHold DescribeRouteHold(
        ExportResolvedRoute route, Exception error, string storePath)
    {
        // A disk-full failure on the store's drive gets its own fixed code and message, ahead of
        // any other description of the error.
        if (DiskSpace.Hides(error, storePath))
        {
            return new ExportRouteHold(
                route.Kind,
                route.Key,
                "disk-full",
                FullDiskHoldMessage,
                DateTimeOffset.UtcNow);
        }

        // When the error maps to a known automatic hold, both its code and message are used.
        // Otherwise the error's own trimmed message goes out under destination-unavailable, or a
        // generic retry line when that message is blank.
        var automatic = DescribeAutomaticExportHold(error);
        var message = automatic?.Message
            ?? (string.IsNullOrWhiteSpace(error.Message)
                ? $"This destination could not be reached. {EngineText.ProductName} tries again with the next export."
                : error.Message.Trim());
        // Longer messages keep only their first MaximumAutomaticHoldMessageLength characters;
        // shorter ones pass unchanged.
        if (message.Length > MaximumAutomaticHoldMessageLength)
        {
            message = message[..MaximumAutomaticHoldMessageLength];
        }
        return new ExportRouteHold(route.Kind, route.Key, automatic?.Code ?? "destination-unavailable",
            message, DateTimeOffset.UtcNow);
    }

    /// <summary>
    /// Holds are attached only when the stored entry's revision equals the settings' revision, so
    /// holds recorded for an older revision never show on newer settings. Null settings, and jobs
    /// without an entry, come back as given.
    /// </summary>
    private ExportJobSettings? WithRouteHolds(ExportJobSettings? settings)
    {
        if (settings is null || !_routeHolds.TryGetValue(settings.JobId, out var held)
            || held.Revision != settings.Revision)
        {
            return settings;
        }
        return settings with { RouteHolds = held.Holds };
    }

    // Puts one corrected field value back the way it was read, provided nothing
    // has learned from that change since. The correction is removed from the
    // record and the field's remaining verifications are applied again.
    internal DocumentResult UndoFieldEdit(
        string jobId, string batchId, string documentId, string fieldName, FieldResult expectedField)
    {
        // The choice tables must exist before the transaction below reads and deletes
        // choice_observations.
        EnsureChoiceSchema();
        // The learning check runs once here, so a busy job fails before the warm save. It runs
        // again inside the gate, where a learning start that takes the same gate cannot slip in
        // between.
        if (_learning.HasActiveWork(jobId))
        {
            throw new InvalidOperationException(
                "Learning is updating this job, so the change stays.");
        }
        // Warm readings for the batch are saved before the undo reads the
        // document.
        WarmSaveReadings(jobId, [batchId]);
        string documentTypeName;
        // The gate is held through the transaction, the commit and ChoiceRewound, so a learning
        // start that locks _learningStartGate waits until the undo is fully written.
        lock (_learningStartGate)
        {
            if (_learning.HasActiveWork(jobId))
            {
                throw new InvalidOperationException(
                    "Learning is updating this job, so the change stays.");
            }
            // This runs before the transaction opens, ahead of the learning_sessions count taken
            // inside it.
            RecoverInterruptedLearningSessions();
            // The guard spans the whole transaction. skipWarm is set because the batch's readings
            // were saved just above.
            using var guard = EnterWarmed(
                jobId,
                [batchId],
                () => Enter("UndoFieldEdit"),
                skipWarm: true);

        using var transaction = _connection.BeginTransaction();
        var job = ReadJob(transaction, jobId)
            ?? throw new InvalidDataException("That job no longer exists.");
        // A job row that still exists but is marked deleted is refused the same way as a missing
        // job.
        if (IsDeletedJob(transaction, jobId))
        {
            throw new InvalidDataException("That job no longer exists.");
        }
        var existing = ReadSingleStoredDocument(jobId, batchId, documentId, transaction)
            ?? throw new InvalidDataException("That document is no longer available for review.");
        // A document whose export has started keeps its values.
        if (ExportedOrFrozenDocumentIds(transaction, batchId).Contains(documentId))
        {
            throw new InvalidOperationException(
                "Export has already started for this document.");
        }
        // Confirming the whole document after the edit freezes its values against this undo.
        if (existing.ConfirmedAsWhole)
        {
            throw new InvalidOperationException(
                "This document was confirmed since, so the change stays.");
        }
        var type = TypeOf(job, existing)
            ?? throw new InvalidDataException("That document type no longer exists.");
        // The field must still be declared on the type under a case-insensitive name, and
        // line-item fields are excluded, so only scalar fields can be undone here.
        if (!type.Fields.Any(value => value.Name.Equals(fieldName, StringComparison.OrdinalIgnoreCase)
            && !value.Kind.Equals("line-items", StringComparison.OrdinalIgnoreCase)))
        {
            throw new InvalidDataException("That field no longer exists.");
        }
        documentTypeName = type.Name;
        // Each field's index is kept so that the restored value can replace the field at its
        // original position.
        var located = existing.Fields
            .Select((value, index) => (Value: value, Index: index))
            .Where(item => item.Value.Name.Equals(fieldName, StringComparison.OrdinalIgnoreCase))
            .ToArray();
        // The expected field rides along with the undo, read from the open
        // review. When it no longer names the current field value, the field
        // was corrected after that read and only that newer change may remove
        // it.
        if (located.Length != 1
            || JsonSerializer.Serialize(located[0].Value, _json)
                != JsonSerializer.Serialize(expectedField, _json))
        {
            // Because serialized JSON is compared, a difference in any property, not just the
            // value, counts as a newer change. Two fields sharing the name are also refused.
            throw new InvalidOperationException(
                "That field changed since. Its newer value was kept.");
        }

        long eventId;
        string kind;
        string? occurredAtText;
        string? beforeJson;
        string? afterJson;
        FieldCorrectionValue correction;
        using (var command = _connection.CreateCommand())
        {
            command.Transaction = transaction;
            // The newest event on the document wins. Its target is either the document id itself
            // or any target that starts with the id and a colon, so for document d7 both d7 and
            // d7:Total match, but d70 does not.
            command.CommandText =
"""
SELECT event_id, kind, occurred_at, before_json, after_json FROM correction_events
WHERE job_id=$job AND batch_id=$batch
  AND (target_id=$document OR substr(target_id,1,length($document)+1)=$document || ':')
ORDER BY occurred_at DESC, rowid DESC LIMIT 1;
""";
            command.Parameters.AddWithValue("$job", jobId);
            command.Parameters.AddWithValue("$batch", batchId);
            command.Parameters.AddWithValue("$document", documentId);
            using var reader = command.ExecuteReader();
            if (!reader.Read())
            {
                throw new InvalidOperationException("There is no saved change of that field to undo.");
            }
            eventId = reader.GetInt64(0);
            kind = reader.GetString(1);
            occurredAtText = reader.GetString(2);
            beforeJson = reader.IsDBNull(3) ? null : reader.GetString(3);
            afterJson = reader.IsDBNull(4) ? null : reader.GetString(4);
            // The parsed correction names the document and field that the event touched. Its null
            // case is tested just below.
            correction = ReadFieldCorrection(afterJson)!;
        }
        // Only the newest change on the document can be undone. If that change is of another kind
        // or touched a different field, the earlier edit of this field stays.
        if ((kind is not ("field-value-correction" or "field-value-verified"))
            || correction is null
            || correction.DocumentId != documentId
            || !correction.FieldName.Equals(fieldName, StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidOperationException(
                "Something else changed on this document since, so the change stays.");
        }
        // The field exactly as it was read, from the record of what the edit
        // changed. A marker that cannot name its value clears nothing.
        if (!TryReadFieldBeforeEdit(beforeJson, documentId, fieldName, out var restored))
        {
            throw new InvalidOperationException(
                "That change did not record the field as it was, so it stays.");
        }

        // Nothing may have learned from the change since: no learning session,
        // no reader model adopted for the type, and no rule searched for the
        // field.
        using (var check = _connection.CreateCommand())
        {
            check.Transaction = transaction;
            // $at is the edit's stored occurred_at text, and every time test here compares text.
            // These comparisons order correctly only while all these timestamps share one format.
            check.CommandText =
"""
SELECT
  (SELECT COUNT(*) FROM learning_sessions WHERE job_id=$job
     AND (state IN ('running','resting','stopping') OR started_at >= $at OR COALESCE(ended_at,'') >= $at)),
  (SELECT COUNT(*) FROM job_layout_reader_models WHERE job_id=$job
     AND document_type=$type COLLATE NOCASE AND adopted_at >= $at),
  (SELECT COUNT(*) FROM searched_rules WHERE job_id=$job AND document_type=$type COLLATE NOCASE
     AND field_name=$field COLLATE NOCASE AND searched_at >= $at AND rules_json <> 'null'),
  (SELECT COUNT(*) FROM document_type_observations WHERE job_id=$job AND batch_id=$batch
     AND document_id=$document AND verified_type IS NOT NULL),
  (SELECT COUNT(*) FROM field_value_observations WHERE job_id=$job
     AND field_name=$field COLLATE NOCASE AND verified_value IS NOT NULL
     AND NOT (batch_id=$batch AND document_id=$document));
""";
            check.Parameters.AddWithValue("$job", jobId);
            check.Parameters.AddWithValue("$batch", batchId);
            check.Parameters.AddWithValue("$document", documentId);
            check.Parameters.AddWithValue("$type", type.Name);
            check.Parameters.AddWithValue("$field", fieldName);
            check.Parameters.AddWithValue("$at", occurredAtText);
            using var reader = check.ExecuteReader();
            reader.Read();
            // Any session still running, resting or stopping blocks the undo, as does a session
            // that started or ended at or after the edit.
            if (reader.GetInt64(0) != 0)
            {
                throw new InvalidOperationException(
                    "Learning has run since this change, so it stays.");
            }
            if (reader.GetInt64(1) != 0)
            {
                throw new InvalidOperationException(
                    "This document type's reader was tuned since this change, so it stays.");
            }
            // Rule learning blocks only when all three conditions hold. For example, a search
            // since the edit (1), a verified type (1) and no other verifying document (0) holds
            // the change, while one other document verifying the field lets it go.
            if (reader.GetInt64(2) != 0  // a rule search for this field ran since the change
                && reader.GetInt64(3) != 0  // this document's type is verified
                && reader.GetInt64(4) == 0)  // and no other document verifies this field
            {
                // Held unless the value put back was itself verified.
                if (restored is null || !restored.Verified)
                {
                    throw new InvalidOperationException(
                        "A rule was learned from this change, so it stays.");
                }
            }
        }

        // The correction leaves the record.
        using (var command = _connection.CreateCommand())
        {
            command.Transaction = transaction;
            // Because the event is deleted inside the transaction, it no longer appears to the
            // OtherChangeHoldsDocument query run later.
            command.CommandText = "DELETE FROM correction_events WHERE event_id=$event;";
            command.Parameters.AddWithValue("$event", eventId);
            command.ExecuteNonQuery();
        }

        // The value reverts to its reading; everything the verification
        // enabled goes with it.
        using (var command = _connection.CreateCommand())
        {
            command.Transaction = transaction;
            // All five verification columns are cleared for this one cell; the row itself stays,
            // so the replay below can apply to it again.
            command.CommandText =
"""
UPDATE field_value_observations SET verified_value=NULL,canonical_value=NULL,
    validation_status=NULL,verification_source=NULL,verified_at=NULL
WHERE job_id=$job AND batch_id=$batch AND document_id=$document AND field_name=$field COLLATE NOCASE;
""";
            command.Parameters.AddWithValue("$job", jobId);
            command.Parameters.AddWithValue("$batch", batchId);
            command.Parameters.AddWithValue("$document", documentId);
            command.Parameters.AddWithValue("$field", fieldName);
            command.ExecuteNonQuery();
        }
        // A confirmation given since the edit agreed with a value that is no
        // longer there, so it goes.
        using (var command = _connection.CreateCommand())
        {
            command.Transaction = transaction;
            command.CommandText =
"""
DELETE FROM choice_observations
WHERE job_id=$job AND document_id=$document AND field_name=$field COLLATE NOCASE AND confirmed=1
  AND observed_at >= $editedAt;
""";
            command.Parameters.AddWithValue("$job", jobId);
            command.Parameters.AddWithValue("$document", documentId);
            command.Parameters.AddWithValue("$field", fieldName);
            // The edit time is reparsed and written as UTC round-trip text, so the bound has one
            // form whatever offset the stored time carried. For example, 12:00+02:00 becomes 10:00
            // UTC.
            command.Parameters.AddWithValue("$editedAt",
                DateTimeOffset.Parse(occurredAtText!, System.Globalization.CultureInfo.InvariantCulture)
                    .ToUniversalTime().ToString("O", System.Globalization.CultureInfo.InvariantCulture));
            command.ExecuteNonQuery();
        }
        // The remaining verifications of this field are applied again, in
        // their original order.
        var survivors = new List<(CorrectionInput Input, DateTimeOffset OccurredAt)>();
        using (var command = _connection.CreateCommand())
        {
            command.Transaction = transaction;
            command.CommandText =
"""
SELECT kind, target_id, before_json, after_json, metadata_json, occurred_at FROM learning_correction_events
WHERE job_id=$job AND batch_id=$batch AND kind IN ($corrected, $verified)
  AND substr(target_id,1,length($document)+1)=$document || ':'
ORDER BY occurred_at, rowid;
""";
            command.Parameters.AddWithValue("$job", jobId);
            command.Parameters.AddWithValue("$batch", batchId);
            command.Parameters.AddWithValue("$document", documentId);
            command.Parameters.AddWithValue("$corrected", "field-value-correction");
            command.Parameters.AddWithValue("$verified", "field-value-verified");
            using var reader = command.ExecuteReader();
            while (reader.Read())
            {
                var afterJsonValue = reader.IsDBNull(3) ? null : reader.GetString(3);
                var parsed = ReadFieldCorrection(afterJsonValue);
                if (parsed is null || parsed.DocumentId != documentId
                    || !parsed.FieldName.Equals(fieldName, StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }
                survivors.Add((
                    new CorrectionInput(
                        reader.GetString(0),
                        reader.GetString(1),
                        reader.IsDBNull(2) ? null : reader.GetString(2),
                        afterJsonValue,
                        reader.IsDBNull(4) ? null : reader.GetString(4)),
                    DateTimeOffset.Parse(reader.GetString(5), System.Globalization.CultureInfo.InvariantCulture)));
            }
        }
        foreach (var (input, occurredAt) in survivors)
        {
            // Each replay runs inside the same transaction, in the order read, with its original
            // time.
            ApplyFieldValueVerification(transaction, jobId, batchId, input, occurredAt);
        }
        // No verification survived the undo, so the cell has nothing left to
        // vouch for and must not keep the value that was taken back.
        if (restored is null && survivors.Count == 0)
        {
            using var command = _connection.CreateCommand();
            command.Transaction = transaction;
            command.CommandText =
"""
DELETE FROM field_value_observations WHERE job_id=$job AND batch_id=$batch AND document_id=$document AND field_name=$field COLLATE NOCASE;
""";
            command.Parameters.AddWithValue("$job", jobId);
            command.Parameters.AddWithValue("$batch", batchId);
            command.Parameters.AddWithValue("$document", documentId);
            command.Parameters.AddWithValue("$field", fieldName);
            command.ExecuteNonQuery();
        }
        var finalizedOverlap = false;
        using (var command = _connection.CreateCommand())
        {
            command.Transaction = transaction;
            // A verified row still standing after the replay sets finalizedOverlap. The second
            // column is 1 when choice learning's confirmed_through already covers that
            // verification and no confirmed choice has been observed for the field since then.
            command.CommandText =
"""
SELECT f.verified_at,
       s.confirmed_through IS NOT NULL AND f.verified_at <= s.confirmed_through
       AND NOT EXISTS (SELECT 1 FROM choice_observations c
           WHERE c.job_id = f.job_id AND c.document_id = f.document_id
             AND c.field_name = f.field_name COLLATE NOCASE AND c.confirmed = 1
             AND c.observed_at >= f.verified_at)
FROM field_value_observations f LEFT JOIN choice_learning_state s ON s.job_id = f.job_id
WHERE f.job_id=$job AND f.batch_id=$batch AND f.document_id=$document AND f.field_name=$field COLLATE NOCASE
  AND f.verified_value IS NOT NULL AND f.verified_at IS NOT NULL;
""";
            command.Parameters.AddWithValue("$job", jobId);
            command.Parameters.AddWithValue("$batch", batchId);
            command.Parameters.AddWithValue("$document", documentId);
            command.Parameters.AddWithValue("$field", fieldName);
            string? rewindAt = null;
            using (var reader = command.ExecuteReader())
            {
                if (reader.Read())
                {
                    finalizedOverlap = true;
                    if (reader.GetInt64(1) == 1
                        && DateTimeOffset.TryParse(reader.GetString(0),
                            System.Globalization.CultureInfo.InvariantCulture,
                            System.Globalization.DateTimeStyles.None, out var verifiedAt))
                    {
                        // The new mark is one tick before the verification, and MIN keeps an
                        // earlier existing mark. For example, with the verification at T and
                        // confirmed_through at T plus a minute, the mark becomes T minus one tick.
                        rewindAt = verifiedAt.AddTicks(-1).ToString("O",
                            System.Globalization.CultureInfo.InvariantCulture);
                    }
                }
            }
            if (rewindAt is not null)
            {
                using var rewind = _connection.CreateCommand();
                rewind.Transaction = transaction;
                rewind.CommandText =
                    "UPDATE choice_learning_state SET confirmed_through = MIN(confirmed_through, $rewind) WHERE job_id = $job;";
                rewind.Parameters.AddWithValue("$job", jobId);
                rewind.Parameters.AddWithValue("$rewind", rewindAt);
                rewind.ExecuteNonQuery();
            }
        }

        var updatedFields = existing.Fields.ToList();
        if (restored is null)
        {
            // With no prior value the field is dropped from the document; otherwise the prior
            // value takes the field's old slot.
            updatedFields.RemoveAt(located[0].Index);
        }
        else
        {
            updatedFields[located[0].Index] = restored;
        }
        var updated = existing with { Fields = updatedFields };
        // The review-change mark lifts unless another change still holds the
        // document.
        if (updated.ChangedInReview == true
            && !OtherChangeHoldsDocument(transaction, jobId, batchId, documentId))
        {
            updated = updated with { ChangedInReview = null };
        }
        var batch = ReadBatch(transaction, jobId, batchId)
            ?? throw new InvalidDataException("That batch no longer exists.");
        // The whole batch is written back with the rebuilt document in its place, and only this
        // document is passed as the changed one.
        SaveBatch(
            transaction,
            jobId,
            batch with
            {
                Documents = batch.Documents.Select(value => value.Id == documentId ? updated : value).ToArray(),
            },
            [documentId]);
        MarkLayoutEvidenceDirty(transaction, jobId, batchId, false, true);
        transaction.Commit();
        // ChoiceRewound fires after the commit whenever a verified value remained, even when
        // confirmed_through did not move.
        if (finalizedOverlap)
        {
            ChoiceRewound(jobId);
        }
        }
        // The field's recorded barrage scope goes, since its evidence changed.
        lock (_barrageSeen)
        {
            // The key uses uppercased type and field names, which matches the case-insensitive
            // field lookup above.
            _barrageSeen.Remove((jobId, documentTypeName.ToUpperInvariant(),
                fieldName.ToUpperInvariant()));
        }
        // These follow-ups run after the gate is released, so they only ever see the committed
        // state.
        PruneLedgerJournalIfGrown();
        RefreshScalarRecipeReadingsAfterCommit(jobId);
        QueueLayoutCatchUpForConfirmation(jobId);
        FieldEvidenceChanged?.Invoke(jobId);
        EngineLog.Write($"A field edit was undone for {EngineLogTerm.Word(jobId)}: its correction left the ledger.");
        // The document is reread outside the finished transaction, under a fresh Enter guard, so
        // the caller gets the stored result.
        using var warmedExactReview = Enter("UndoFieldEdit");
        return ReadSingleStoredDocument(jobId, batchId, documentId)
            ?? throw new InvalidDataException("That document is no longer available for review.");
    }

    // Whether any change since the document's last confirmation still holds
    // it unconfirmed: a change counts when it targets the document or names
    // it in its recorded data.
    internal bool OtherChangeHoldsDocument(
        SqliteTransaction transaction, string jobId, string batchId, string documentId)
    {
        using var cmd = _connection.CreateCommand();
        cmd.Transaction = transaction;
        // The newest document-confirmed event that targets this document sets the lower bound;
        // only events at or after it are considered.
        cmd.CommandText =
"""
SELECT kind, metadata_json FROM correction_events
WHERE job_id=$job AND batch_id=$batch
  AND occurred_at >= COALESCE((SELECT MAX(occurred_at) FROM correction_events
        WHERE job_id=$job AND batch_id=$batch AND kind=$confirmed AND target_id=$document), '')
  AND (target_id=$document OR substr(target_id,1,length($document)+1)=$document || ':'
       OR instr(COALESCE(before_json,''), $quoted) > 0 OR instr(COALESCE(after_json,''), $quoted) > 0
       OR instr(COALESCE(metadata_json,''), $quoted) > 0);
""";
        cmd.Parameters.AddWithValue("$job", jobId);
        cmd.Parameters.AddWithValue("$batch", batchId);
        cmd.Parameters.AddWithValue("$document", documentId);
        // The id is JSON-serialized with its quotes, so id d7 searches for "d7". A recorded "d70"
        // inside the JSON columns does not match.
        cmd.Parameters.AddWithValue("$quoted", JsonSerializer.Serialize(documentId));
        cmd.Parameters.AddWithValue("$confirmed", "document-confirmed");
        using var reader = cmd.ExecuteReader();
        while (reader.Read())
        {
            // HoldsUntilConfirmed decides for each event from its kind and metadata. The first
            // event that holds ends the scan with true; if none holds, the result is false.
            if (HoldsUntilConfirmed(reader.GetString(0),
                reader.IsDBNull(1) ? null : reader.GetString(1)))
            {
                return true;
            }
        }
        return false;
    }

    private bool TryReadFieldBeforeEdit(string? beforeJson, string documentId, string fieldName, out FieldResult? before)
    {
        before = null;
        // Blank text gives false, so the undo refuses rather than guess the prior value.
        if (string.IsNullOrWhiteSpace(beforeJson))
        {
            return false;
        }
        try
        {
            using var document = JsonDocument.Parse(beforeJson);
            var root = document.RootElement;
            // The record must be an object that names this document exactly and this field in any
            // case, and it must carry a field property, even if that property is null.
            if (root.ValueKind != JsonValueKind.Object
                || !root.TryGetProperty("documentId", out var name)
                || name.ValueKind != JsonValueKind.String
                || name.GetString() != documentId
                || !root.TryGetProperty("fieldName", out var field)
                || field.ValueKind != JsonValueKind.String
                || !fieldName.Equals(field.GetString(), StringComparison.OrdinalIgnoreCase)
                || !root.TryGetProperty("field", out var prior))
            {
                return false;
            }
            // A null field had no value before the edit, so undoing the edit
            // removes it.
            if (prior.ValueKind == JsonValueKind.Null)
            {
                return true;
            }
            if (prior.ValueKind != JsonValueKind.Object)
            {
                return false;
            }
            // The prior value counts only if it deserializes and carries the same name. Malformed
            // JSON anywhere in the record also gives false.
            before = JsonSerializer.Deserialize<FieldResult>(
                prior.GetRawText(), _json);
            return before is not null
                && before.Name.Equals(fieldName, StringComparison.OrdinalIgnoreCase);
        }
        catch (JsonException)
        {
            return false;
        }
    }

    private void LearnFieldPageEvidence(
        string jobId, BarrageEvidence evidence, Func<SearchExample, LearningSlice> sliceOf)
    {
        // Failures of the search are logged as handled and swallowed, so they do not fail the
        // caller. Out-of-memory and cancellation still propagate.
        try
        {
            LearnFieldPageEvidenceCore(jobId, evidence, sliceOf);
        }
        catch (Exception error) when (error is not OutOfMemoryException
            and not OperationCanceledException)
        {
            EngineFailureLog.Handled(EngineFailureSite.FieldRuleSearch, error);
        }
    }
}
