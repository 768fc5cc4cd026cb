/*
 * Retires the recorded truth (verifications, confirmations and corrections) of one document so
 * that learning stops using it, and keeps per-job bookkeeping for doubted-layout builds.
 * RetireOneDocumentTruth loads the document's batch row and uses its workflow state and the field
 * selection to choose one path: refuse, hand off to RevertMachineCorrections, or retire. When it
 * retires, it files evidence under resets from RecordRetirementReset, with
 * WholeDocumentRetirementReset sharing one reset between type evidence and events. It then clears
 * boundary verification, marks pages retired and rewrites the stored document JSON. Every
 * statement runs on the caller's transaction. The doubted-layout helpers keep per-job in-flight
 * counts and forget counts, and each Begin call must be paired with an End call.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading;
using Microsoft.Data.Sqlite;

namespace ZaldaRen.DocumentEngine;

internal sealed partial class DocumentStore : IDisposable
{
    /// <summary>
    /// Retires one document's truth inside the caller's transaction and reports either what changed
    /// or why it refused. A null onlyFields means a whole-document retirement, and a list limits
    /// the work to those fields, matched without case. force lets retirement go ahead over events
    /// made by a person. reverted is shared with the caller, so withdrawn routes are retired once
    /// per type and field across several documents.
    /// </summary>
    private DocumentTruthRetirement RetireOneDocumentTruth(
        SqliteTransaction transaction,
        JobDefinition job,
        string documentId,
        bool force,
        IReadOnlyList<string>? onlyFields,
        HashSet<(string TypeName, string FieldName)> reverted)
    {
        string? batchId = null;
        string? workflowState = null;
        string? documentJson = null;
        var position = 0;
        // Reads the document's row. If there is none, batchId stays null and the method refuses
        // below.
        using (var command = _connection.CreateCommand())
        {
            command.Transaction = transaction;
            command.CommandText = "SELECT batch_id, workflow_state, document_json, position FROM batch_documents WHERE job_id=$job AND document_id=$document;";
            command.Parameters.AddWithValue("$job", job.Id);
            command.Parameters.AddWithValue("$document", documentId);
            using var reader = command.ExecuteReader();
            if (reader.Read())
            {
                batchId = reader.GetString(0);
                workflowState = reader.GetString(1);
                documentJson = reader.GetString(2);
                position = reader.GetInt32(3);
            }
        }

        // A row whose JSON deserializes to null is treated the same as a missing row.
        if (batchId is null
            || documentJson is null
            || JsonSerializer.Deserialize<DocumentResult>(documentJson, _json) is not { } document)
        {
            return RetirementRefused(documentId, batchId, "not-found");
        }

        // A document still in progress only has machine corrections reverted, field by field.
        if (onlyFields is not null && (workflowState is "active" or "frozen"))
        {
            // Frozen documents, and active ones that the batch already lists as exported or
            // frozen, are refused as "exporting". Only an active document outside that list has
            // its machine corrections reverted.
            if (workflowState != "frozen"
                && !ExportedOrFrozenDocumentIds(transaction, batchId).Contains(documentId))
            {
                return RevertMachineCorrections(transaction, job, batchId, position, document, onlyFields, reverted);
            }

            return RetirementRefused(documentId, batchId, "exporting");
        }

        // Only deleted documents go past this point, plus exported ones for a field-only request.
        // Example: with onlyFields null and state "exported", both sides are true, so the call is
        // refused as "active". A field list with state "exported" passes.
        if (workflowState != DeletedState && (onlyFields is null || workflowState != "exported"))
        {
            return RetirementRefused(documentId, batchId, "active");
        }

        // Collects the document's correction events in this batch, including those whose target id
        // starts with the document id and a colon. ByAiReviewer is true only when the metadata is
        // valid JSON whose confirmedBy equals ai-reviewer. IS makes a missing key compare as false
        // instead of NULL.
        var events = new List<(string EventId, string Kind, bool ByAiReviewer)>();
        using (var command = _connection.CreateCommand())
        {
            command.Transaction = transaction;
            command.CommandText = """
                SELECT event_id, kind, CASE WHEN json_valid(metadata_json)
                    AND json_extract(metadata_json,'$.confirmedBy') IS 'ai-reviewer' THEN 1 ELSE 0 END
                FROM learning_correction_events
                WHERE job_id=$job AND batch_id=$batch AND kind IN ('field-value-correction','field-value-verified','document-type-correction','document-type-verified',
                'line-items-verified','line-item-correction','line-item-added','line-item-deleted',
                'boundary-verified','boundary-split','boundary-merge','boundary-undo','document-confirmed')
                  AND (target_id=$document OR target_id GLOB $prefix);
                """;
            command.Parameters.AddWithValue("$job", job.Id);
            command.Parameters.AddWithValue("$batch", batchId);
            command.Parameters.AddWithValue("$document", documentId);
            command.Parameters.AddWithValue("$prefix", documentId + ":*");
            using var reader = command.ExecuteReader();
            while (reader.Read())
            {
                events.Add((reader.GetString(0), reader.GetString(1), reader.GetInt64(2) == 1L));
            }
        }

        // Without force, one event not made by the machine reviewer is enough to refuse. This
        // check covers all of the document's events, even for a field-only request.
        if (!force && events.Any(item => !item.ByAiReviewer))
        {
            return RetirementRefused(documentId, batchId, "person");
        }

        // Only fields with a verified value have their learning evidence retired.
        var fields = new List<string>();
        using (var command = _connection.CreateCommand())
        {
            command.Transaction = transaction;
            command.CommandText = "SELECT DISTINCT field_name FROM field_value_observations WHERE job_id=$job AND document_id=$document AND verified_value IS NOT NULL;";
            command.Parameters.AddWithValue("$job", job.Id);
            command.Parameters.AddWithValue("$document", documentId);
            using var reader = command.ExecuteReader();
            while (reader.Read())
            {
                fields.Add(reader.GetString(0));
            }
        }

        if (onlyFields is not null)
        {
            fields.RemoveAll(field => NotSelected(onlyFields, field));
        }

        bool typeVerified;
        using (var command = _connection.CreateCommand())
        {
            command.Transaction = transaction;
            command.CommandText = "SELECT EXISTS(SELECT 1 FROM document_type_observations WHERE job_id=$job AND document_id=$document AND verified_type IS NOT NULL);";
            command.Parameters.AddWithValue("$job", job.Id);
            command.Parameters.AddWithValue("$document", documentId);
            // Type verification is retired only in a whole-document retirement. A field-only one
            // leaves typeVerified false whatever the stored observations say.
            typeVerified = onlyFields is null && Convert.ToInt64(command.ExecuteScalar()) == 1L;
        }

        // The same type and timestamp are used for every reset this call records.
        var typeId = TypeOf(job, document)?.Id ?? "";
        var now = DateTimeOffset.UtcNow.ToString("O");
        // Evidence retirement is narrowed to this one document.
        var documents = new HashSet<string>(StringComparer.Ordinal) { documentId };
        var retired = 0;
        // Each field gets its own reset row, named after the field. The field id is looked up in
        // the document's type without case and is null when no configured field matches. Confirmed
        // choice observations for that field are deleted afterwards.
        foreach (var field in fields)
        {
            var fieldId = TypeOf(job, document)?.Fields
                .FirstOrDefault(item => item.Name.Equals(field, StringComparison.OrdinalIgnoreCase))?.Id;
            retired += RetireSelectedLearningEvidence(
                transaction,
                RecordRetirementReset(transaction, job, typeId, now, "field", fieldId, "retired: " + field),
                job.Id, "field", field, documents, null);

            using var command = _connection.CreateCommand();
            command.Transaction = transaction;
            command.CommandText = "DELETE FROM choice_observations WHERE job_id=$job AND document_id=$document AND field_name=$field COLLATE NOCASE AND confirmed=1;";
            command.Parameters.AddWithValue("$job", job.Id);
            command.Parameters.AddWithValue("$document", documentId);
            command.Parameters.AddWithValue("$field", field);
            command.ExecuteNonQuery();
        }

        // rest holds the whole-document reset, created on first use. The type evidence and the
        // retired events below therefore share one reset id, and no reset is recorded if neither
        // applies.
        string? rest = null;
        if (typeVerified)
        {
            retired += RetireSelectedLearningEvidence(
                transaction,
                WholeDocumentRetirementReset(transaction, job, typeId, now, ref rest),
                job.Id, "document-type", null, documents, null);
        }

        var documentConfirmed = false;
        // A field-only retirement retires no event ids, so retiring is empty and the block is
        // skipped.
        var retiring = onlyFields is null ? events : new List<(string EventId, string Kind, bool ByAiReviewer)>();
        if (retiring.Count > 0)
        {
            using var command = _connection.CreateCommand();
            command.Transaction = transaction;
            // INSERT OR IGNORE makes an already retired event count 0, so retired only grows by
            // new rows. The command is built once, and only the event parameter is rebound for
            // each event.
            command.CommandText = "INSERT OR IGNORE INTO learning_retired_events(event_id,reset_id) VALUES($event,$reset);";
            var eventParameter = command.Parameters.Add("$event", SqliteType.Text);
            command.Parameters.AddWithValue("$reset", WholeDocumentRetirementReset(transaction, job, typeId, now, ref rest));
            foreach (var item in retiring)
            {
                eventParameter.Value = item.EventId;
                retired += command.ExecuteNonQuery();
                documentConfirmed |= item.Kind == "document-confirmed";
            }
        }

        // The document's page numbers are passed to SQL as a JSON array and expanded there with
        // json_each.
        var pages = (document.Pages ?? Array.Empty<PageResult>()).Select(page => page.Number).ToList();
        int unverifiedBoundaries;
        using (var command = _connection.CreateCommand())
        {
            command.Transaction = transaction;
            // Clears boundary verifications whose right page is one of this document's pages.
            // Example: pages [3,4] clears boundaries with right page 3 or 4. $all=0 makes the
            // WHERE false, so a field-only retirement updates nothing and reports 0.
            command.CommandText = """
                UPDATE boundary_observations SET verified_start=NULL, verification_source=NULL, verified_at=NULL
                WHERE job_id=$job AND batch_id=$batch AND verified_start IS NOT NULL
                  AND right_page_number IN (SELECT value FROM json_each($pages)) AND $all=1;
                """;
            command.Parameters.AddWithValue("$all", onlyFields is null ? 1 : 0);
            command.Parameters.AddWithValue("$job", job.Id);
            command.Parameters.AddWithValue("$batch", batchId);
            command.Parameters.AddWithValue("$pages", JsonSerializer.Serialize(pages));
            unverifiedBoundaries = command.ExecuteNonQuery();
        }

        if (onlyFields is null)
        {
            using var command = _connection.CreateCommand();
            command.Transaction = transaction;
            // Marks each page retired through the later of now and the batch's latest correction
            // event. IFNULL turns "no events" into an empty string, because SQLite's
            // multi-argument max returns NULL if any argument is NULL. WHERE true resolves
            // SQLite's parsing ambiguity between INSERT ... SELECT and ON CONFLICT. On conflict
            // the later retired_through wins, so the value never moves back.
            command.CommandText = """
                INSERT INTO learning_retired_pages(job_id,batch_id,page_number,retired_through)
                SELECT $job, $batch, value,
                    max($at, IFNULL((SELECT MAX(occurred_at) FROM correction_events WHERE batch_id=$batch), ''))
                FROM json_each($pages) WHERE true
                ON CONFLICT(batch_id,page_number) DO UPDATE SET retired_through=max(retired_through,excluded.retired_through);
                """;
            command.Parameters.AddWithValue("$job", job.Id);
            command.Parameters.AddWithValue("$batch", batchId);
            command.Parameters.AddWithValue("$at", now);
            command.Parameters.AddWithValue("$pages", JsonSerializer.Serialize(pages));
            command.ExecuteNonQuery();
        }

        DocumentResult updated;
        if (onlyFields is null)
        {
            // A whole-document retirement drops every verification flag on fields and line items,
            // but the values stay.
            updated = document with
            {
                ConfirmedAsWhole = false,
                DocumentTypeVerified = false,
                Fields = [.. (document.Fields ?? Array.Empty<FieldResult>()).Select(field => field with { Verified = false })],
                LineItems = [.. (document.LineItems ?? Array.Empty<LineItemRow>()).Select(row => row with { Verified = false })],
            };
        }
        else
        {
            // A field-only retirement unverifies only the fields in the retired list, that is,
            // selected fields that had a verified observation. Other selected fields keep their
            // flag, and type verification is left as it is.
            updated = document with
            {
                ConfirmedAsWhole = false,
                Fields = [.. (document.Fields ?? Array.Empty<FieldResult>()).Select(field => WithoutRetiredConfirmation(field, fields))],
            };
        }

        using (var command = _connection.CreateCommand())
        {
            command.Transaction = transaction;
            command.CommandText = "UPDATE batch_documents SET document_json=$json, document_type_verified=$typeVerified WHERE job_id=$job AND batch_id=$batch AND document_id=$document;";
            // The column is stored as 1 unless the flag is false, so a whole-document retirement
            // always writes 0.
            command.Parameters.AddWithValue("$typeVerified", updated.DocumentTypeVerified != false ? 1 : 0);
            command.Parameters.AddWithValue("$json", JsonSerializer.Serialize(updated, _json));
            command.Parameters.AddWithValue("$job", job.Id);
            command.Parameters.AddWithValue("$batch", batchId);
            command.Parameters.AddWithValue("$document", documentId);
            command.ExecuteNonQuery();
        }

        // The last three arguments (reason, reverted answers and skip reasons) are filled in only
        // by machine-correction reverts. Whole confirmation is reported only for a whole-document
        // retirement, and only when a document-confirmed event was among those retired or the
        // stored document was confirmed as a whole.
        return new DocumentTruthRetirement(
            documentId,
            batchId,
            fields,
            typeVerified,
            unverifiedBoundaries,
            onlyFields is null && (documentConfirmed || document.ConfirmedAsWhole),
            retired,
            null,
            null,
            null);
    }

    // Whether a field is left out of a field-only retirement: names match without case.
    private static bool NotSelected(IReadOnlyList<string> onlyFields, string field) =>
        !onlyFields.Contains(field, StringComparer.OrdinalIgnoreCase);

    // Records one learning reset that a retirement's evidence is filed under, and returns its id.
    private string RecordRetirementReset(SqliteTransaction transaction, JobDefinition job, string typeId,
        string now, string scope, string? fieldId, string scopeName)
    {
        // Reset ids are new GUIDs written as 32 hex digits without hyphens.
        var resetId = Guid.NewGuid().ToString("N");
        using var command = _connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = """
            INSERT INTO learning_resets(reset_id,job_id,type_id,scope,field_id,created_at,scope_name)
            VALUES($reset,$job,$type,$scope,$field,$at,$name);
            """;
        command.Parameters.AddWithValue("$reset", resetId);
        command.Parameters.AddWithValue("$job", job.Id);
        command.Parameters.AddWithValue("$type", typeId);
        command.Parameters.AddWithValue("$scope", scope);
        // A null field id is written as DBNull, so the column holds SQL NULL.
        command.Parameters.AddWithValue("$field", (object?)fieldId ?? DBNull.Value);
        command.Parameters.AddWithValue("$at", now);
        command.Parameters.AddWithValue("$name", scopeName);
        command.ExecuteNonQuery();
        return resetId;
    }

    // The one document-type reset a whole-document retirement files its type and events under,
    // recorded on first use.
    private string WholeDocumentRetirementReset(SqliteTransaction transaction, JobDefinition job, string typeId,
        string now, ref string? reset) =>
        reset ??= RecordRetirementReset(transaction, job, typeId, now, "document-type", null, "retired: document");

    // A retired field keeps its value but no longer stands confirmed.
    private static FieldResult WithoutRetiredConfirmation(FieldResult field, IReadOnlyList<string> retired) =>
        retired.Contains(field.Name, StringComparer.OrdinalIgnoreCase) ? field with { Verified = false } : field;

    // The fields retired from learning, per document: what learning_retired_observations holds
    // under the field scope for the job.
    private static Dictionary<string, HashSet<string>> ReadRetiredLearningFields(
        string jobId, SqliteTransaction? transaction, SqliteConnection connection)
    {
        // Document keys compare ordinally, while field names within each set compare without case,
        // so names that differ only in case collapse into one. A null transaction runs the query
        // outside any transaction.
        var retired = new Dictionary<string, HashSet<string>>(StringComparer.Ordinal);
        using var command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = "SELECT document_id, field_name FROM learning_retired_observations WHERE job_id=$job AND scope='field';";
        command.Parameters.AddWithValue("$job", jobId);
        using var reader = command.ExecuteReader();
        while (reader.Read())
        {
            // Each document's set is created on its first row.
            if (!retired.TryGetValue(reader.GetString(0), out var fields))
                retired[reader.GetString(0)] = fields = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            fields.Add(reader.GetString(1));
        }
        return retired;
    }

    // Reverts, field by field, corrections that only the machine reviewer made;
    // any field a person touched is skipped with the reason.
    private DocumentTruthRetirement RevertMachineCorrections(
        SqliteTransaction transaction,
        JobDefinition job,
        string batchId,
        int position,
        DocumentResult document,
        IReadOnlyList<string> onlyFields,
        HashSet<(string TypeName, string FieldName)> reverted)
    {
        var documentId = document.Id;
        var type = TypeOf(job, document);
        // Builds the document's field corrections, verifications and confirmations in occurrence
        // order, with rowid breaking ties between equal timestamps. Unlike the retirement query,
        // this one is not filtered by batch.
        var history = new List<(string EventId, string Kind, string? BeforeJson, string? AfterJson, bool ByAiReviewer, string FieldName)>();
        using (var command = _connection.CreateCommand())
        {
            command.Transaction = transaction;
            command.CommandText = """
                SELECT event_id, kind, before_json, after_json, metadata_json FROM learning_correction_events
                WHERE job_id=$job AND kind IN ($corrected,$verified,$confirmed) AND (target_id=$document OR target_id GLOB $prefix)
                ORDER BY occurred_at, rowid;
                """;
            command.Parameters.AddWithValue("$job", job.Id);
            command.Parameters.AddWithValue("$document", documentId);
            command.Parameters.AddWithValue("$prefix", documentId + ":*");
            command.Parameters.AddWithValue("$corrected", "field-value-correction");
            command.Parameters.AddWithValue("$verified", "field-value-verified");
            command.Parameters.AddWithValue("$confirmed", "document-confirmed");
            using var reader = command.ExecuteReader();
            while (reader.Read())
            {
                var kind = reader.GetString(1);
                var afterJson = reader.IsDBNull(3) ? null : reader.GetString(3);
                var fieldName = "";
                // Field events whose after_json cannot be read, or which name another document,
                // are dropped. Document-confirmed events keep an empty field name and are used
                // only in the later-confirmation check.
                if (kind != "document-confirmed")
                {
                    var correction = ReadFieldCorrection(afterJson);
                    if (correction is null || correction.DocumentId != documentId)
                    {
                        continue;
                    }

                    fieldName = correction.FieldName;
                }

                history.Add((
                    reader.GetString(0),
                    kind,
                    reader.IsDBNull(2) ? null : reader.GetString(2),
                    afterJson,
                    ReadJsonString(reader.IsDBNull(4) ? null : reader.GetString(4), "confirmedBy") == "ai-reviewer",
                    fieldName));
            }
        }

        // A working copy that is updated as each field is reverted, then settled once at the end.
        var fields = (document.Fields ?? Array.Empty<FieldResult>()).ToList();
        var answers = new List<RevertedFieldAnswer>();
        var skipped = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        var retired = 0;
        var now = DateTimeOffset.UtcNow.ToString("O");
        // Each distinct requested name is tried once. A failure records that name's reason in
        // skipped and moves on, so one call can revert some fields and skip others.
        foreach (var name in onlyFields.Distinct(StringComparer.OrdinalIgnoreCase))
        {
            // A name that matches no configured field of the document's type, or matches a
            // line-items field, is skipped. Every name is skipped when the type is unknown.
            if (type?.Fields.FirstOrDefault(item =>
                    item.Name.Equals(name, StringComparison.OrdinalIgnoreCase)
                    && !item.Kind.Equals("line-items", StringComparison.OrdinalIgnoreCase)) is not { } configured)
            {
                skipped[name] = "not-a-field";
                continue;
            }

            // The history index is kept so that events after the last correction can be found by
            // position.
            var own = history
                .Select((item, index) => (Item: item, Index: index))
                .Where(pair => pair.Item.FieldName.Equals(configured.Name, StringComparison.OrdinalIgnoreCase))
                .ToList();
            // Any event on this field by a person, whether a correction or a verification, blocks
            // the revert.
            if (own.Any(pair => !pair.Item.ByAiReviewer))
            {
                skipped[name] = "person";
                continue;
            }

            // When there is no correction, LastOrDefault gives the default tuple, whose EventId is
            // null.
            var last = own.LastOrDefault(pair => pair.Item.Kind == "field-value-correction");
            if (last.Item.EventId is null)
            {
                skipped[name] = "not-corrected";
                continue;
            }

            // Only a person's whole-document confirmation after the last correction blocks the
            // revert; one before it does not. Example: a reviewer correction at index 0 followed
            // by a person's confirmation at index 1 is skipped, while the reverse order proceeds.
            if (history.Skip(last.Index + 1).Any(item => item.Kind == "document-confirmed" && !item.ByAiReviewer))
            {
                skipped[name] = "person";
                continue;
            }

            // The revert goes ahead only if the field still holds the value that correction wrote.
            // A missing field or a different value counts as edited since.
            var index = fields.FindIndex(item => item.Name.Equals(configured.Name, StringComparison.OrdinalIgnoreCase));
            var correction = ReadFieldCorrection(last.Item.AfterJson);
            if (index < 0 || fields[index].Value != correction!.Value)
            {
                skipped[name] = "changed";
                continue;
            }

            // before may come back null, which means the field did not exist before the edit. In
            // that case the field is removed rather than restored.
            if (!TryReadFieldBeforeEdit(last.Item.BeforeJson, documentId, configured.Name, out var before))
            {
                skipped[name] = "unrecorded";
                continue;
            }

            FieldResult? restored = before is null ? null : before with { Verified = false };
            var resetId = Guid.NewGuid().ToString("N");
            using (var command = _connection.CreateCommand())
            {
                command.Transaction = transaction;
                // Both statements run in one command. The first adds a withdrawal-origin reset for
                // the field. The second adds a confirmation-withdrawn event whose before is the
                // current field and whose after is the restored field, or the JSON literal null
                // when the field is removed. The metadata links the reset to the correction being
                // undone. type is non-null here because configured was found in it.
                command.CommandText = """
                    INSERT INTO learning_resets(reset_id,job_id,type_id,scope,field_id,created_at,scope_name,origin)
                    VALUES($reset,$job,$type,'field',$field,$at,$name,'withdrawal');
                    INSERT INTO correction_events(event_id,job_id,batch_id,occurred_at,kind,target_id,before_json,after_json,metadata_json)
                    VALUES($event,$job,$batch,$at,$withdrawn,$document,$before,$after,$metadata);
                    """;
                command.Parameters.AddWithValue("$reset", resetId);
                command.Parameters.AddWithValue("$event", Guid.NewGuid().ToString("N"));
                command.Parameters.AddWithValue("$job", job.Id);
                command.Parameters.AddWithValue("$type", type!.Id);
                command.Parameters.AddWithValue("$field", configured.Id);
                command.Parameters.AddWithValue("$at", now);
                command.Parameters.AddWithValue("$name", type.Name + ": " + configured.Name);
                command.Parameters.AddWithValue("$batch", batchId);
                command.Parameters.AddWithValue("$withdrawn", "confirmation-withdrawn");
                command.Parameters.AddWithValue("$document", documentId);
                command.Parameters.AddWithValue("$before", JsonSerializer.Serialize(fields[index], _json));
                command.Parameters.AddWithValue("$after", restored is null ? "null" : JsonSerializer.Serialize(restored, _json));
                command.Parameters.AddWithValue("$metadata", JsonSerializer.Serialize(
                    new { scope = "field", fieldId = configured.Id, resetId, eventId = last.Item.EventId }, _json));
                command.ExecuteNonQuery();
            }

            // Retires this field's learning evidence for this document only, under the new reset.
            retired += RetireSelectedLearningEvidence(
                transaction, resetId, job.Id, "field", configured.Name,
                new HashSet<string>(StringComparer.Ordinal) { documentId }, null);

            using (var command = _connection.CreateCommand())
            {
                command.Transaction = transaction;
                command.CommandText = "DELETE FROM choice_observations WHERE job_id=$job AND document_id=$document AND field_name=$field COLLATE NOCASE AND confirmed=1;";
                command.Parameters.AddWithValue("$job", job.Id);
                command.Parameters.AddWithValue("$document", documentId);
                command.Parameters.AddWithValue("$field", configured.Name);
                command.ExecuteNonQuery();
            }

            // Routes are retired once per type and field pair across every document that shares
            // the reverted set.
            if (reverted.Add((type.Name, configured.Name)))
            {
                RetireWithdrawnRoutes(transaction, job.Id, type, "field", configured);
            }

            // Each answer records the value before the revert and the restored value, which is
            // null when the field is removed.
            answers.Add(new RevertedFieldAnswer(configured.Name, fields[index].Value, restored?.Value));
            if (restored is null)
            {
                fields.RemoveAt(index);
            }
            else
            {
                fields[index] = restored;
            }
        }

        // When nothing was reverted, the reason is the single shared skip reason, or "fields" when
        // the reasons differ or there are none, for example with an empty field list.
        if (answers.Count == 0)
        {
            var reasons = skipped.Values.Distinct(StringComparer.Ordinal).ToList();
            return new DocumentTruthRetirement(
                documentId,
                batchId,
                Array.Empty<string>(),
                false,
                0,
                false,
                0,
                reasons.Count == 1 ? reasons[0] : "fields",
                Array.Empty<RevertedFieldAnswer>(),
                skipped);
        }

        // The document is settled again with the reverted fields and with whole confirmation
        // cleared, then written back.
        var settled = SettleStored(job, document with { Fields = fields, ConfirmedAsWhole = false }, position);
        WriteSettledDocument(transaction, job, job.Id, batchId, documentId, settled);
        using (var command = _connection.CreateCommand())
        {
            command.Transaction = transaction;
            // Deletes this document's stored AI review attempts in this batch.
            command.CommandText = "DELETE FROM ai_review_attempts WHERE job_id=$job AND batch_id=$batch AND document_id=$document;";
            command.Parameters.AddWithValue("$job", job.Id);
            command.Parameters.AddWithValue("$batch", batchId);
            command.Parameters.AddWithValue("$document", documentId);
            command.ExecuteNonQuery();
        }

        return new DocumentTruthRetirement(
            documentId,
            batchId,
            [.. answers.Select(item => item.Field)],
            false,
            0,
            false,
            retired,
            null,
            answers,
            skipped);
    }

    /// <summary>
    /// Drops the job's memo. If builds are in flight, the forget count in their entry rises by one;
    /// with no build in flight, nothing is counted.
    /// </summary>
    private void ForgetDoubtedLayoutsOf(string jobId)
    {
        _doubtedLayouts.Remove(jobId);
        if (_doubtedLayoutInFlight.TryGetValue(jobId, out var inFlight))
        {
            _doubtedLayoutInFlight[jobId] = (inFlight.Item1, inFlight.Item2 + 1L);
        }
    }

    /// <summary>
    /// Registers one more in-flight build and returns the current memo (which may be null), the
    /// shared forget counter and the job's forget count. A missing entry starts at (0, 0). Each
    /// call must be paired with EndDoubtedLayoutBuild.
    /// </summary>
    private (DoubtedLayoutMemo? Memo, long Forgets, long JobForgets) BeginDoubtedLayoutBuild(string jobId)
    {
        _doubtedLayouts.TryGetValue(jobId, out var memo);
        var inFlight = _doubtedLayoutInFlight.GetValueOrDefault(jobId);
        _doubtedLayoutInFlight[jobId] = (inFlight.Item1 + 1, inFlight.Item2);
        return (memo, _doubtedLayoutForgets, inFlight.Item2);
    }

    /// <summary>
    /// Undoes one Begin under a lock on _doubtedLayouts. When the last build ends, the entry is
    /// removed and its forget count is lost. The entry is read with the indexer, so a call with no
    /// registered build throws.
    /// </summary>
    private void EndDoubtedLayoutBuild(string jobId)
    {
        lock (_doubtedLayouts)
        {
            var inFlight = _doubtedLayoutInFlight[jobId];
            if (inFlight.Item1 <= 1)
            {
                _doubtedLayoutInFlight.Remove(jobId);
                return;
            }

            _doubtedLayoutInFlight[jobId] = (inFlight.Item1 - 1, inFlight.Item2);
        }
    }

    /// <summary>
    /// Reads the build counter with Volatile.Read so that the latest written value is seen.
    /// </summary>
    internal int DoubtedLayoutBuildsForTests => Volatile.Read(ref _doubtedLayoutBuilds);

    /// <summary>
    /// Returns the SHA-256 of the page as serialized with the store's JSON options, as 64 uppercase
    /// hex characters. Changing those options changes every digest.
    /// </summary>
    private string PageDigest(PageResult page)
        => Convert.ToHexString(SHA256.HashData(JsonSerializer.SerializeToUtf8Bytes(page, _json)));
}
