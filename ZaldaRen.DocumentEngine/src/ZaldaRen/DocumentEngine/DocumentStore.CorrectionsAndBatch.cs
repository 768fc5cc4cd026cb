/*
 * Records operator corrections to stored batch documents in SQLite and checks that a submitted
 * review agrees with what is stored. SaveDocumentCorrection validates the correction kind and
 * sends whole-document confirmations through the batch correction path. Other kinds warm readings,
 * enter the store gate and pass to SaveDocumentCorrectionCore, which reads the batch, keeps stored
 * page content and type authority, saves, and rereads the one stored document.
 * ReviewedValuesMatchStored replays a request's field and row corrections against the stored
 * document, using JSON helpers that pull the "field" and "row" members out of correction payloads.
 */
using System.Data.Common;
using System.Diagnostics;
using System.Collections.Concurrent;
using System.Collections.Immutable;
using System.Security.Cryptography;
using System.Text.Json;
using Microsoft.Data.Sqlite;

namespace ZaldaRen.DocumentEngine;

internal sealed partial class DocumentStore
{
    /// <summary>
    /// Appends one audit row inside the caller's transaction, so the event commits or rolls back
    /// with the rest of that write.
    /// </summary>
    private void InsertCorrectionEvent(SqliteTransaction transaction, string jobId, string batchId, DateTimeOffset occurredAt, CorrectionInput correction)
    {
        using var insert = _connection.CreateCommand();
        insert.Transaction = transaction;
        insert.CommandText = """
            INSERT INTO correction_events(event_id, job_id, batch_id, occurred_at, kind, target_id, before_json, after_json, metadata_json)
            VALUES ($eventId, $jobId, $batchId, $occurredAt, $kind, $targetId, $before, $after, $metadata);
            """;
        // The "N" format gives 32 hex digits with no hyphens, and each call gets a fresh id, so
        // repeating the same correction adds a second event.
        insert.Parameters.AddWithValue("$eventId", Guid.NewGuid().ToString("N"));
        insert.Parameters.AddWithValue("$jobId", jobId);
        insert.Parameters.AddWithValue("$batchId", batchId);
        // The round-trip "O" format keeps the offset and fractional seconds in the stored text.
        insert.Parameters.AddWithValue("$occurredAt", occurredAt.ToString("O"));
        insert.Parameters.AddWithValue("$kind", correction.Kind);
        insert.Parameters.AddWithValue("$targetId", correction.TargetId);
        // A missing JSON part is stored as SQL NULL rather than as an empty string.
        insert.Parameters.AddWithValue("$before", (object?)correction.BeforeJson ?? DBNull.Value);
        insert.Parameters.AddWithValue("$after", (object?)correction.AfterJson ?? DBNull.Value);
        insert.Parameters.AddWithValue("$metadata", (object?)correction.MetadataJson ?? DBNull.Value);
        insert.ExecuteNonQuery();
    }
    /// <summary>The wrapper return validates submitted values, while SaveBatchCorrections remains the hostile-input authority.</summary>
    internal static bool ReviewedValuesMatchStored(DocumentResult stored, DocumentResult submitted, IReadOnlyList<DocumentCorrectionBatchEntry> requestEntries)
    {
        // Only corrections from request entries whose document id matches the stored one count;
        // entries for other documents are ignored.
        var applied = requestEntries.Where(entry => entry.Document.Id == stored.Id).SelectMany(entry => entry.Corrections).ToList();
        // A field target counts as confirmed when its "before" value equals the stored value
        // ordinally, or when the "before" field is an explicit JSON null and no stored field has
        // that target id. Targets take the form "docId:fieldName".
        var confirmedField = applied.Where(correction => correction.Kind == "field-value-correction")
            .Select(correction => {
                var before = BeforeFieldValue(correction.BeforeJson);
                return before == null
                    ? BeforeFieldAbsent(correction.BeforeJson) && !stored.Fields.Any(field => stored.Id + ":" + field.Name == correction.TargetId) ? correction.TargetId : null
                    : stored.Fields.Any(field => stored.Id + ":" + field.Name == correction.TargetId && string.Equals(field.Value, before, StringComparison.Ordinal)) ? correction.TargetId : null;
            }).Where(targetId => targetId != null).ToHashSet(StringComparer.Ordinal);
        // A row target, "docId:rowNumber", counts as confirmed only when its "before" row equals
        // the stored row with that number on every reviewed column.
        var confirmedRow = applied.Where(correction => correction.Kind == "line-item-correction")
            .Select(correction => { var before = BeforeRow(correction.BeforeJson); return before != null && stored.LineItems.Any(row => $"{stored.Id}:{row.RowNumber}" == correction.TargetId && SameReviewedRow(row, before)) ? correction.TargetId : null; })
            .Where(targetId => targetId != null).ToHashSet(StringComparer.Ordinal);
        var editedRows = applied.Any(correction => correction.Kind is "line-item-added" or "line-item-deleted");
        // Stored fields other than "Document type" are keyed case-insensitively; when two names
        // differ only by case, the later field wins.
        var reading = stored.Fields.Where(field => !field.Name.Equals("Document type", StringComparison.OrdinalIgnoreCase)).GroupBy(field => field.Name, StringComparer.OrdinalIgnoreCase).ToDictionary(group => group.Key, group => group.Last(), StringComparer.OrdinalIgnoreCase);
        foreach (var field in submitted.Fields.Where(field => !field.Name.Equals("Document type", StringComparison.OrdinalIgnoreCase)))
        {
            // This lookup uses the ordinal set, so a confirmed target exempts a submitted field
            // only when the name's case matches too.
            if (confirmedField.Contains(stored.Id + ":" + field.Name)) continue;
            // An unconfirmed submitted field must exist in storage with both Value and
            // CanonicalValue equal ordinally.
            if (!reading.TryGetValue(field.Name, out var saved) || !string.Equals(saved.Value, field.Value, StringComparison.Ordinal) || !string.Equals(saved.CanonicalValue, field.CanonicalValue, StringComparison.Ordinal)) return false;
        }
        var submittedNames = submitted.Fields.Where(field => !field.Name.Equals("Document type", StringComparison.OrdinalIgnoreCase)).Select(field => field.Name).ToHashSet(StringComparer.OrdinalIgnoreCase);
        foreach (var field in reading.Values)
        {
            // A stored field left out of the submission fails the check only when it has a
            // non-blank value (canonical first, else the plain value) and was not confirmed.
            if (!submittedNames.Contains(field.Name) && !string.IsNullOrWhiteSpace(field.CanonicalValue ?? field.Value) && !confirmedField.Contains(stored.Id + ":" + field.Name)) return false;
        }
        // Once any row was added or deleted, row numbers shift, so the stored table is replayed
        // correction by correction in request order instead of being compared by position.
        if (editedRows)
        {
            var expected = stored.LineItems.ToList();
            foreach (var correction in applied)
            {
                if (correction.Kind == "line-item-added")
                {
                    // The added row is taken from the "row" member of AfterJson and appended
                    // without renumbering.
                    var added = BeforeRow(correction.AfterJson);
                    if (added == null) return false;
                    expected.Add(added);
                }
                else if (correction.Kind is "line-item-correction" or "line-item-deleted")
                {
                    var before = BeforeRow(correction.BeforeJson);
                    if (before == null) return false;
                    // Each replayed "before" row must still match the row that now holds its
                    // number; any mismatch, or a missing row, rejects the whole review.
                    var index = expected.FindIndex(row => row.RowNumber == before.RowNumber);
                    if (index < 0 || !SameReviewedRow(expected[index], before)) return false;
                    // A delete renumbers every remaining row from 1. For example, deleting row 2
                    // of rows 1, 2, 3 leaves rows numbered 1 and 2, so later corrections in the
                    // same request must use the new numbers.
                    if (correction.Kind == "line-item-deleted") { expected.RemoveAt(index); for (var i = 0; i < expected.Count; i++) expected[i] = expected[i] with { RowNumber = i + 1 }; }
                    else
                    {
                        var after = BeforeRow(correction.AfterJson);
                        if (after == null) return false;
                        expected[index] = after;
                    }
                }
            }
            // The replayed table must match the submission exactly in count, order, row numbers
            // and reviewed columns.
            return expected.Count == submitted.LineItems.Count && expected.Zip(submitted.LineItems).All(pair => pair.First.RowNumber == pair.Second.RowNumber && SameReviewedRow(pair.First, pair.Second));
        }
        // With no add or delete, rows are compared by position. A row may differ from storage only
        // when its target was confirmed.
        if (stored.LineItems.Count != submitted.LineItems.Count) return false;
        for (var index = 0; index < stored.LineItems.Count; index++)
        {
            var saved = stored.LineItems[index]; var current = submitted.LineItems[index];
            if (saved.RowNumber != current.RowNumber) return false;
            if (!confirmedRow.Contains($"{stored.Id}:{current.RowNumber}") && !SameReviewedRow(saved, current)) return false;
        }
        return true;
    }
    /// <summary>
    /// The row number is left out, so callers compare it separately where position matters.
    /// </summary>
    private static bool SameReviewedRow(LineItemRow left, LineItemRow right) => string.Equals(left.Description, right.Description, StringComparison.Ordinal) && left.Quantity == right.Quantity && left.UnitPrice == right.UnitPrice && left.Amount == right.Amount && left.PageNumber == right.PageNumber;
    /// <summary>
    /// Reads root.field.value from a correction payload. It returns null for blank or malformed
    /// JSON, a missing or non-object "field", or a non-string "value".
    /// </summary>
    internal static string? BeforeFieldValue(string? beforeJson)
    {
        if (string.IsNullOrWhiteSpace(beforeJson)) return null;
        try { using var document = JsonDocument.Parse(beforeJson); return document.RootElement.ValueKind == JsonValueKind.Object
            && document.RootElement.TryGetProperty("field", out var field) && field.ValueKind == JsonValueKind.Object
            && field.TryGetProperty("value", out var value) && value.ValueKind == JsonValueKind.String
            ? value.GetString() : null; } catch (JsonException) { return null; }
    }
    /// <summary>
    /// True only when the payload is an object whose "field" member is literally JSON null; a
    /// missing member or malformed JSON gives false.
    /// </summary>
    internal static bool BeforeFieldAbsent(string? beforeJson)
    {
        if (string.IsNullOrWhiteSpace(beforeJson)) return false;
        try { using var document = JsonDocument.Parse(beforeJson); return document.RootElement.ValueKind == JsonValueKind.Object
            && document.RootElement.TryGetProperty("field", out var field) && field.ValueKind == JsonValueKind.Null; } catch (JsonException) { return false; }
    }
    /// <summary>
    /// Deserializes the "row" object of a payload with ReviewedValueJson. It is applied to both
    /// BeforeJson and AfterJson, and any parse or unsupported-type failure yields null.
    /// </summary>
    internal static LineItemRow? BeforeRow(string? beforeJson)
    {
        if (string.IsNullOrWhiteSpace(beforeJson)) return null;
        try { using var document = JsonDocument.Parse(beforeJson); return document.RootElement.ValueKind == JsonValueKind.Object
            ? document.RootElement.TryGetProperty("row", out var row) && row.ValueKind == JsonValueKind.Object
                ? JsonSerializer.Deserialize<LineItemRow>(row, ReviewedValueJson) : null : null; }
        catch (Exception error) when (error is JsonException or NotSupportedException) { return null; }
    }
    /// <summary>
    /// SHA-256 over the serialized document with ConfirmedAsWhole forced to false and null
    /// BoundaryReasons replaced by empty arrays. The confirmation flag and the null-or-empty
    /// difference therefore do not change the token.
    /// </summary>
    private byte[] ConfirmationDocumentToken(DocumentResult document) => SHA256.HashData(JsonSerializer.SerializeToUtf8Bytes(WithoutReadModel(document) with { ConfirmedAsWhole = false, Pages = [.. document.Pages.Select(page => page with { BoundaryReasons = page.BoundaryReasons ?? Array.Empty<string>() })] }, _json));
    /// <summary>
    /// Documents are emptied before hashing, so this token covers only the batch-level envelope and
    /// is unaffected by document edits.
    /// </summary>
    private byte[] ConfirmationBatchEnvelopeToken(ProcessResult result) => SHA256.HashData(JsonSerializer.SerializeToUtf8Bytes(result with { Documents = Array.Empty<DocumentResult>() }, _json));
    private static void RejectEngineOwnedCorrection(CorrectionInput correction, bool allowPageMutationCorrection = false)
    {
        // Native handlers choose these values from real document state and
        // write their confirmation correction under the same store mutex.
        // Callers cannot forge the review confirmation or the exact replaced
        // confirmation used to reopen and reconfirm different proof.
        if (correction.Kind.Equals("confirmation-withdrawn", StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException("Confirmation withdrawal requires the scoped engine operation.");
        // These two kinds are refused case-insensitively in every call; the page kinds below are
        // refused only when page mutation is not allowed.
        if (correction.Kind.Equals("line-items-verified", StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException("Line-item verification is recorded only by the native confirmation operation.");
        // Removal and restoration are engine-owned and must cross the
        // page-count transaction; neither can be recorded as an ordinary
        // correction.
        if (!allowPageMutationCorrection &&
            (correction.Kind.Equals("page-removed", StringComparison.OrdinalIgnoreCase) ||
             correction.Kind.Equals("page-restored", StringComparison.OrdinalIgnoreCase)))
            throw new InvalidDataException("Page removal and restoration are recorded only by the engine operation that changes the stored page set.");
        // A page turn changes what was read; it is recorded only by the
        // engine operation that turns and reads the page again.
        if (!allowPageMutationCorrection && correction.Kind.Equals("page-turned", StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException("A page turn is recorded only by the engine operation that turns and reads the page again.");
    }
    /// <summary>
    /// Runs one prepared DELETE per distinct document id, rebinding a single parameter each time;
    /// an empty id list deletes nothing.
    /// </summary>
    private void ClearReturnedExportHolds(Microsoft.Data.Sqlite.SqliteTransaction transaction, string batchId, IEnumerable<string> documentIds)
    {
        using var delete = _connection.CreateCommand();
        delete.Transaction = transaction;
        delete.CommandText = "DELETE FROM export_return_holds WHERE batch_id=$batchId AND document_id=$documentId;";
        delete.Parameters.AddWithValue("$batchId", batchId);
        // The empty-string value is a placeholder that is overwritten before every execution.
        var parameter = delete.Parameters.AddWithValue("$documentId", "");
        foreach (var documentId in documentIds.Distinct(StringComparer.Ordinal)) { parameter.Value = documentId; delete.ExecuteNonQuery(); }
    }
    public DocumentResult SaveDocumentCorrection(string jobId, string batchId, DocumentResult document, CorrectionInput correction, DocumentResult? expectedDocument = null, int? expectedJobSchemaVersion = null, bool forOperator = false)
    {
        // Only the document-type refresh's own correction may carry an
        // expected document; the only thing it may change is the answer to
        // it, and only where the reading truly failed
        if (correction.Kind == "document-type-fields-refreshed" && (expectedDocument == null || expectedJobSchemaVersion == null || expectedDocument.Id != document.Id || expectedDocument.DocumentTypeId != document.DocumentTypeId || expectedDocument.DocumentType != document.DocumentType || string.IsNullOrWhiteSpace(expectedDocument.NotReadReason)))
            throw new InvalidDataException("A field refresh must match its saved document-type change.");
        // An expected document with any other kind is refused. An expected schema version without
        // an expected document is not checked here.
        if (expectedDocument != null && correction.Kind != "document-type-fields-refreshed") throw new InvalidDataException("A conditional reading may not confirm operator answers.");
        // Whole-document and table confirmations go through the batch correction path, which
        // handles its own gating.
        var confirmingAsWhole = correction.Kind is "document-confirmed" or "table-confirmed";
        if (confirmingAsWhole)
        {
            var saved = SaveDocumentCorrections(jobId, batchId, [new(document, [correction])], forOperator: forOperator);
            // The batch path must report exactly one applied document and none missing; otherwise
            // the document is treated as gone.
            if (saved.Applied != 1 || saved.MissingDocumentIds.Count != 0) throw new InvalidDataException("That document no longer exists in the batch.");
            using var confirmedGuard = Enter("SaveDocumentCorrection");
            AfterConfirmationWrapperPostSaveGateEnteredForTests?.Invoke(jobId);
            // The confirmed result is reread from storage rather than taken from the submitted
            // document.
            return ReadSingleStoredDocument(jobId, batchId, document.Id) ?? throw new InvalidDataException("The confirmed document no longer exists in the batch.");
        }
        var tracing = Environment.GetEnvironmentVariable("ZALDAREN_TRACE_CALLS") == "1";
        // Everything that does not mutate runs ahead of the guarded section,
        // so a correction's measured seconds are its database write.
        WarmSaveReadings(jobId, [batchId], forOperator, false);
        // Only the wait to enter the warmed gate is measured here; the warm-up above is excluded.
        var waitClock = Stopwatch.GetTimestamp();
        using var guard = EnterWarmed(jobId, [batchId], () => Enter("SaveDocumentCorrection"), forOperator, true);
        if (tracing)
            EngineLog.Write($"@@CORRECTION-GATE@@ wait_ms={(long)Stopwatch.GetElapsedTime(waitClock).TotalMilliseconds}");
        return SaveDocumentCorrectionCore(jobId, batchId, document, correction, expectedDocument, expectedJobSchemaVersion);
    }
    private DocumentResult SaveDocumentCorrectionCore(string jobId, string batchId, DocumentResult document, CorrectionInput correction, DocumentResult? expectedDocument = null, int? expectedJobSchemaVersion = null)
    {
        var correctionClock = Stopwatch.StartNew();
        void MarkPhase(string phase)
        {
            // Tracing is on only when the variable is exactly "1".
            if (Environment.GetEnvironmentVariable("ZALDAREN_TRACE_CALLS") == "1")
                Console.Error.WriteLine($"@@CORRECTION-PHASE@@ phase={phase} elapsed_ms={correctionClock.ElapsedMilliseconds}");
        }
        MarkPhase("core-enter");
        // Row add and delete renumber rows after the target, so one stored
        // row cannot replace its whole reviewed table. Rows and table changes
        // stay document-wide because more than one row or the grouping itself
        // can move.
        var mustReadBatch = !correction.Kind.Equals("document-confirmed", StringComparison.Ordinal) && !IsStructuralBoundaryCorrection(correction);
        var targetDocumentExists = false;
        var batch = mustReadBatch ? ReadBatchForSingleCorrection(jobId, batchId, document.Id, out targetDocumentExists) : GetBatch(jobId, batchId);
        batch = batch ?? throw new InvalidDataException("That batch no longer exists.");
        // The submitted document is located by id in the batch that was just read, so a document
        // removed in the meantime is rejected before anything is written.
        var index = batch.Documents.ToList().FindIndex(d => d.Id == document.Id);
        if (index < 0) throw new InvalidDataException("That document no longer exists in the batch.");
        var documents = batch.Documents.ToList();
        MarkPhase("batch-read");
        // The wrapper may send operator display labels. Preserve the stored
        // classification and physical proof it saw, while allowing the
        // document type's declared projection to change.
        var preserved = PreserveAuthoritativePageContent(documents[index], document, IsBoundaryReviewCorrection(correction));
        preserved = ReconcileSubmittedDocumentTypeAuthority(documents[index], preserved, [correction], false, TypeIdentitiesOf(jobId));
        documents[index] = preserved;
        // The narrowed save applies when the target document is known to be stored or a
        // conditional expected document was supplied. It passes the other documents' ids, the
        // document as read and the expectation to SaveCorrectionCore.
        var narrowed = targetDocumentExists || expectedDocument != null;
        if (narrowed)
        {
            SaveCorrectionCore(jobId, batch with { Documents = documents }, correction, [document.Id], false, [.. batch.Documents.Where(d => d.Id != document.Id).Select(d => d.Id)], batch.Documents[index], expectedDocument, expectedJobSchemaVersion, null);
            MarkPhase("durable-save");
            var debt = LayoutEvidenceDebtFor(correction.Kind);
            // Either evidence flag queues layout catch-up for the job; only the second one also
            // raises FieldEvidenceChanged.
            if (debt.Item1 || debt.Item2) QueueLayoutCatchUpForConfirmation(jobId);
            if (debt.Item2) FieldEvidenceChanged?.Invoke(jobId);
        }
        else SaveCorrection(jobId, batch with { Documents = documents }, correction, [document.Id]);
        MarkPhase("learning-queued");
        using var readGuard = Enter("SaveDocumentCorrectionCore");
        if (correction.Kind.Equals("document-confirmed", StringComparison.Ordinal)) AfterConfirmationWrapperPostSaveGateEnteredForTests?.Invoke(jobId);
        // If the reread finds no active stored document, the preserved in-memory version is
        // returned instead.
        var target = ReadSingleStoredDocument(jobId, batchId, document.Id) ?? preserved;
        MarkPhase("store-complete");
        return target;
    }
    /// <summary>One active document of a batch as stored; null when it is not there.</summary>
    internal DocumentResult? GetBatchDocument(string jobId, string batchId, string documentId)
    {
        using var guard = Enter(nameof(GetBatchDocument));
        return ReadSingleStoredDocument(jobId, batchId, documentId);
    }

    private DocumentResult? ReadSingleStoredDocument(string jobId, string batchId, string documentId, SqliteTransaction? transaction = null)
    {
        using var command = _connection.CreateCommand();
        command.Transaction = transaction;
        // Only documents in the 'active' workflow state are returned; any other state reads as
        // null.
        command.CommandText = "SELECT document_json FROM batch_documents WHERE job_id = $jobId AND batch_id = $batchId AND document_id = $documentId AND workflow_state = 'active';";
        command.Parameters.AddWithValue("$jobId", jobId);
        command.Parameters.AddWithValue("$batchId", batchId);
        command.Parameters.AddWithValue("$documentId", documentId);
        // A document read earlier on this thread is reused only while its
        // journal stamp is still the latest one.
        var staged = t_preread;
        // A staged copy is used only when its saved stamp equals, ordinally, the latest journal
        // stamp for the document. Two null stamps also count as equal, so a staged copy with no
        // stamp is reused while the journal has no row.
        if (staged != null && staged.TryGetValue((batchId, documentId), out var pair) &&
            string.Equals(DocumentJournalStamp(_connection, transaction, jobId, documentId), pair.Item1, StringComparison.Ordinal))
        {
            GatePhases.NoteCurrent("preread_hit", 1);
            return pair.Item2;
        }
        // On a miss the stored JSON is deserialized with the store's shared options; a missing row
        // gives null.
        var json = command.ExecuteScalar() as string;
        return json == null ? null : JsonSerializer.Deserialize<DocumentResult>(json, _json);
    }
    private static string? DocumentJournalStamp(Microsoft.Data.Sqlite.SqliteConnection connection, Microsoft.Data.Sqlite.SqliteTransaction? transaction, string jobId, string documentId)
    {
        using var command = connection.CreateCommand();
        command.Transaction = transaction;
        // Returns "sequence:token" from the highest-sequence journal row, for example "42:abc". It
        // is null when the document has no journal row, or when the token is NULL, because SQLite
        // concatenation with NULL yields NULL.
        command.CommandText = """
            SELECT sequence || ':' || token FROM ledger_journal
            WHERE job_id = $jobId AND document_id = $documentId
            ORDER BY sequence DESC LIMIT 1;
            """;
        command.Parameters.AddWithValue("$jobId", jobId);
        command.Parameters.AddWithValue("$documentId", documentId);
        return command.ExecuteScalar() as string;
    }
}
