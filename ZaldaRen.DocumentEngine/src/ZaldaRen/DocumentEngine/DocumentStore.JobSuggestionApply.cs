/*
 * Applies one learning suggestion to a job inside a single SQLite transaction, and lets its row
 * rewrites be undone later. ApplyJobSuggestion first refuses suggestions that are gone, settled,
 * retired, blocked by an operator decision, out of date, or owned by the destination schema. It
 * then saves the rewritten job, marks the candidate applied, rewrites stored batches for line-item
 * shifts or document-type clusters, records the decision, and commits. Only after the commit does
 * it ask for a fresh read and push boundary lessons to open work. Each row value a shift replaces
 * is stored keyed to the candidate, so RestoreRuleRows can write it back and then clear that
 * record.
 */
using System.Data.Common;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using ZaldaRen.CloudSemanticProtocol;
using Microsoft.Data.Sqlite;

namespace ZaldaRen.DocumentEngine;

/// <summary>
/// One reusable SQLite document store. Modules do not create their own SQL files.
/// Files stay on disk so results remain inspectable and exportable directly.
/// </summary>
internal sealed partial class DocumentStore : IDisposable
{
    /// <summary>
    /// Applies an adopted boundary lesson to open work, after its decision committed. A failure
    /// there is logged and leaves the work for a later pass: it cannot undo the decision.
    /// </summary>
    internal BoundaryLessonOpenWork? ApplyBoundaryLessonSafely(string jobId, string decisionId, bool confirmed = false)
    {
        // Runs after the decision's transaction has committed, so nothing here may throw back into
        // the caller.
        try
        {
            // The caller's confirmed flag becomes forOperator, so a lesson the operator applied is
            // treated differently from one the engine applied on its own.
            return ApplyBoundaryLessonToOpenWork(jobId, decisionId, forOperator: confirmed);
        }
        catch (Exception failure) when (failure is not OutOfMemoryException)
        {
            // Every exception except OutOfMemoryException is logged here. A null result tells the
            // caller that no open work was updated on this pass.
            EngineFailureLog.Handled(EngineFailureSite.BoundaryLessonOpenWork, failure);
            return null;
        }
    }

    public JobSuggestionApplyResult ApplyJobSuggestion(
        string jobId, string suggestionId,
        bool selfApplied = false, string? proposedNameOverride = null,
        IReadOnlyList<string>? excludedMemberIds = null,
        // Reading improvements are checked against confirmed examples
        // automatically. Candidate mode renders those on the spot, so the
        // document-type rows are the ones a person must approve. The apply
        // endpoint keeps its calls as they are.
        bool requireOperatorDecision = false,
        // New fields the operator kept, looked up in the just re-proposed
        // set. Null keeps all of them, the way Apply always has.
        IReadOnlyList<string>? keptFieldNames = null)
    {
        // This status is read before the guard and transaction are entered, so a missing or
        // settled suggestion is refused without warming the job. When statusKnown is false, the
        // checks inside the transaction decide instead.
        var (statusKnown, outsideStatus) = SuggestionStatusOutsideGate(jobId, suggestionId);
        if (statusKnown)
        {
            if (outsideStatus is null)
            {
                throw new InvalidDataException("Suggestion was not found.");
            }
            if (outsideStatus is "applied" or "never")
            {
                throw new InvalidDataException("Suggestion is no longer available.");
            }
        }
        // A self-applied suggestion skips the warm step. The guard and the transaction are
        // disposed in reverse order, so any throw below rolls back everything this method wrote.
        using var guard = EnterWarmed(jobId!, null, () => Enter("ApplyJobSuggestion"), skipWarm: selfApplied);
        using var transaction = _connection.BeginTransaction();
        // The candidate is read again inside the transaction because its status may have changed
        // after the earlier check outside the gate.
        var candidate = ReadSuggestionCandidate(transaction, jobId!, suggestionId)
                        ?? throw new InvalidDataException("Suggestion was not found.");
        if (candidate.Suggestion.Status is "applied" or "never")
        {
            throw new InvalidDataException("Suggestion is no longer available.");
        }
        // Automatic application is narrower than operator application. Table repairs are refused
        // outright, and the candidate must still be Pending.
        if (selfApplied)
        {
            if (candidate.Suggestion.Kind is "line-item-shift" or "line-item-quantity-balance")
            {
                throw new InvalidDataException(
                    "Automatic table repairs require the dedicated whole-document learning proof.");
            }
            if (candidate.Suggestion.Status != Pending)
            {
                throw new InvalidDataException("This suggestion is no longer pending automatic application.");
            }
            // An operator's not-now, dismiss, undo or never on this candidate blocks automatic
            // application, even when its status looks pending again.
            using var decisions = _connection.CreateCommand();
            decisions.Transaction = transaction;
            decisions.CommandText = """
SELECT EXISTS(SELECT 1 FROM suggestion_decisions
WHERE candidate_id=$id AND decision IN ('not-now','dismiss','undo','never'));
""";
            decisions.Parameters.AddWithValue("$id", suggestionId);
            // EXISTS returns 0 or 1, so any nonzero value means at least one blocking decision row
            // exists.
            if (Convert.ToInt64(decisions.ExecuteScalar()) != 0)
            {
                throw new InvalidDataException(
                    "An operator decision prevents automatic application of this suggestion.");
            }
        }
        using (var retired = _connection.CreateCommand())
        {
            retired.Transaction = transaction;
            // This check applies to operator and automatic application alike, so a candidate
            // retired by Reset learning cannot come back under its old id.
            retired.CommandText = "SELECT EXISTS(SELECT 1 FROM learning_retired_suggestions WHERE candidate_id=$id);";
            retired.Parameters.AddWithValue("$id", suggestionId);
            if (Convert.ToInt64(retired.ExecuteScalar()) != 0)
            {
                throw new InvalidDataException(
                    "This suggestion was retired by Reset learning. New confirmations can teach it again.");
            }
        }
        if (candidate.Suggestion.Kind == "document-type")
        {
            using var naming = _connection.CreateCommand();
            naming.Transaction = transaction;
            // The candidate row must carry naming policy version 1 and a seal equal to its
            // payload's proposedName. If either has changed, the name the operator reviewed is no
            // longer the one that would be saved.
            naming.CommandText = """
SELECT EXISTS(SELECT 1 FROM suggestion_candidates
WHERE job_id = $jobId AND candidate_id = $candidateId
  AND naming_policy_version = $namingPolicy
  AND named_kind_seal = json_extract(payload_json, '$.proposedName'));
""";
            naming.Parameters.AddWithValue("$jobId", jobId);
            naming.Parameters.AddWithValue("$candidateId", suggestionId);
            naming.Parameters.AddWithValue("$namingPolicy", 1);
            // A dismissed document-type suggestion is refused here whether or not its seal still
            // matches.
            if (candidate.Suggestion.Status == "dismissed" ||
                Convert.ToInt32(naming.ExecuteScalar(), CultureInfo.InvariantCulture) == 0)
            {
                throw new InvalidDataException(
                    "This document-type suggestion needs to be checked again. " +
                    "Open the suggestions in Learning again for the current choices.");
            }
        }
        // Rules are written on the server, always from the job's saved
        // document types. Nothing the browser sent is copied into a rule
        // here. What travels in the payload is marks that look at the text
        // of a document, and those are screened in SaveJob when the rule
        // is written.
        var before = ReadJob(transaction, jobId!) ?? throw new InvalidDataException("Job was not found.");
        // Candidate mode passes requireOperatorDecision. Kinds that
        // RequiresOperatorSuggestionDecision reports as checked automatically are refused, so only
        // rows a person must approve go through this path.
        if (requireOperatorDecision &&
            !RequiresOperatorSuggestionDecision(before, candidate.Suggestion.Kind, candidate.PayloadJson))
        {
            throw new InvalidDataException(
                "This reading improvement is checked automatically against confirmed examples. " +
                "There is nothing to approve here. Open the suggestions in Learning again for the current choices.");
        }
        // Both conditions must hold. The job's binding has to give schema authority to the
        // destination, and the suggestion has to fall in the new-types or new-fields area. Other
        // kinds, such as formats, still apply to a destination-bound job.
        var destinationProtected =
            ReadJobDestinationBinding(transaction, jobId!)?.SchemaAuthority == "destination" &&
            SuggestionArea.Of(candidate.Suggestion.Kind) is "new-types" or "new-fields";
        if (destinationProtected)
        {
            throw new InvalidDataException(
                "Content Central owns this job's document types and fields. " +
                "Review the destination mapping before changing its schema.");
        }
        // Only document-type suggestions carry fields. They are read for the proposed label and
        // then narrowed to keptFieldNames. Every other kind gets an empty list, which later turns
        // off holding and the automatic read.
        var suggestedFields = candidate.Suggestion.Kind == "document-type"
            ? KeptSuggestedTypeFields(
                ReadSuggestedTypeFields(
                    transaction, jobId!, candidate.Suggestion.Key,
                    ProposedLabelOf(candidate.Suggestion.Kind, candidate.PayloadJson).Label),
                keptFieldNames)
            : Array.Empty<JobFieldDefinition>();
        // The target job is built before the format and barcode checks, but nothing has been
        // written yet. A refusal below leaves the store as it was.
        var target = ApplySuggestionPayload(before, candidate, proposedNameOverride, suggestedFields);
        // Automatic replacement is turned off here, so the format must still fit the confirmed
        // values exactly as proposed.
        if (candidate.Suggestion.Kind == "field-format" &&
            !FieldFormatStillSupported(transaction, before, candidate.PayloadJson, allowAutomaticReplacement: false))
        {
            throw new InvalidDataException(
                "This format no longer fits your confirmed values. It was not applied. " +
                "Open the suggestions in Learning again for the current choices.");
        }
        if (candidate.Suggestion.Kind == "boundary-barcode" &&
            !BoundaryBarcodeStillSupported(transaction, jobId!, candidate.PayloadJson))
        {
            throw new InvalidDataException(
                "This barcode rule does not preserve your confirmed document starts. It was not applied.");
        }
        // Validation and the shared-name refusal both run against the finished target before it is
        // saved. The save reason carries the suggestion key so the schema history can be traced
        // back to it.
        ValidateJob(target);
        RefuseNewSharedTypeName(before, target);
        var after = SaveJobCore(transaction, target, $"suggestion-applied:{candidate.Suggestion.Key}");
        var now = DateTimeOffset.UtcNow;
        // The snooze is cleared along with the status change, so an applied candidate cannot
        // resurface when an old snooze runs out.
        using (var status = _connection.CreateCommand())
        {
            status.Transaction = transaction;
            status.CommandText = """
UPDATE suggestion_candidates
SET status = 'applied', snoozed_until = NULL, updated_at = $updatedAt
WHERE candidate_id = $candidateId AND job_id = $jobId;
""";
            status.Parameters.AddWithValue("$updatedAt", now.ToString("O"));
            status.Parameters.AddWithValue("$candidateId", suggestionId);
            status.Parameters.AddWithValue("$jobId", jobId);
            status.ExecuteNonQuery();
        }
        // The number that comes back counts documents, not batches. For a shift it is the number
        // of waiting documents the rewrite settled, and for a document type it is the number of
        // members refiled. Any other kind gives 0.
        var improvedBatches = candidate.Suggestion.Kind.Equals("line-item-shift", StringComparison.Ordinal)
            ? ApplyTableShiftToStoredBatches(transaction, jobId!, after, candidate)
            : candidate.Suggestion.Kind.Equals("document-type", StringComparison.Ordinal)
                ? FileClusterMembersAsType(
                    transaction, jobId!, after, candidate, proposedNameOverride, excludedMemberIds,
                    // New fields were kept: hold covered answers and find
                    // what the type itself cannot hold.
                    holdForNewFields: suggestedFields.Count > 0 && !ReferenceEquals(target, before))
                : 0;
        // The decision stores the whole job before and after as JSON, and self-apply is kept apart
        // from an operator's apply. Its id is needed after the commit for the boundary lesson.
        var decisionId = InsertSuggestionDecision(
            transaction, candidate, after.SchemaVersion, selfApplied ? "self-apply" : "apply",
            JsonSerializer.Serialize(before, _json), JsonSerializer.Serialize(after, _json), now);
        // Everything from the job save through the decision row commits together. The steps that
        // follow only read committed state or notify listeners.
        transaction.Commit();
        // Only fields change the read, and only once it has been settled
        // with this job's learning. A saved type teaches nothing here, and
        // one that files no stored page is already caught up.
        if (suggestedFields.Count > 0 && improvedBatches > 0)
        {
            AutomaticReadWanted?.Invoke(jobId!);
        }
        BoundaryLessonOpenWork? openWork = null;
        // Only the two boundary kinds carry a lesson for open work. An operator apply passes
        // confirmed as true and a self-apply passes false.
        if (candidate.Suggestion.Kind is "boundary-opening" or "boundary-continuation")
        {
            openWork = ApplyBoundaryLessonSafely(
                jobId!, decisionId, confirmed: !selfApplied);
        }
        var (proposed, renamed) = ProposedLabelOf(candidate.Suggestion.Kind, candidate.PayloadJson);
        // An override with text wins and is trimmed. A blank or whitespace override falls back to
        // the label derived from the payload.
        var proposedName = string.IsNullOrWhiteSpace(proposedNameOverride) ? proposed : proposedNameOverride.Trim();
        // Naming-policy rows keep exactly what the operator reviewed and
        // sealed.
        var title = candidate.Suggestion.Kind == "document-type" && (!renamed || !string.IsNullOrWhiteSpace(proposedNameOverride))
            ? CurrentTypeTitle(
                candidate.Suggestion.Title, proposedName, candidate.Suggestion.SupportCount, before)
            : candidate.Suggestion.Title;
        // The suggestion returned to the caller is a copy showing the applied status, the time,
        // and the final name. The committed row is not read back.
        return new(after, candidate.Suggestion with { Status = "applied", UpdatedAt = now, ProposedLabel = proposedName, Title = title }, improvedBatches)
        {
            OpenWork = openWork
        };
    }

    /// <summary>
    /// Unshifts the stored line items of the suggestion's type on documents
    /// still waiting for review. Rows the operator corrected are left alone,
    /// and every rewritten row is banked so undo can put it back. Returns how
    /// many waiting documents the rewrite settled.
    /// </summary>
    private int ApplyTableShiftToStoredBatches(
        SqliteTransaction transaction, string jobId, JobDefinition job, SuggestionCandidate candidate)
    {
        // A payload that does not deserialize changes nothing and settles nothing.
        var payload = JsonSerializer.Deserialize<LineItemShiftSuggestionPayload>(candidate.PayloadJson, _json);
        if (payload is null)
        {
            return 0;
        }
        // Correction target ids are compared below with the key documentId:rowNumber. Any row
        // named by a line-item correction in this job is left as the operator set it.
        var operatorRows = new HashSet<string>(StringComparer.Ordinal);
        using (var corrections = _connection.CreateCommand())
        {
            corrections.Transaction = transaction;
            corrections.CommandText = """
SELECT target_id FROM correction_events
WHERE job_id = $jobId AND kind LIKE 'line-item-%';
""";
            corrections.Parameters.AddWithValue("$jobId", jobId);
            using var reader = corrections.ExecuteReader();
            while (reader.Read())
            {
                operatorRows.Add(reader.GetString(0));
            }
        }
        // All batch ids are gathered before any batch is loaded, so no reader is open while
        // batches are read and saved in the loop.
        var batchIds = new List<string>();
        using (var batches = _connection.CreateCommand())
        {
            batches.Transaction = transaction;
            batches.CommandText = "SELECT batch_id FROM batches WHERE job_id = $jobId;";
            batches.Parameters.AddWithValue("$jobId", jobId);
            using var reader = batches.ExecuteReader();
            while (reader.Read())
            {
                batchIds.Add(reader.GetString(0));
            }
        }
        var settled = 0;
        var now = DateTimeOffset.UtcNow;
        foreach (var batchId in batchIds)
        {
            ProcessResult? result;
            using (var read = _connection.CreateCommand())
            {
                read.Transaction = transaction;
                read.CommandText = "SELECT result_json FROM batches WHERE job_id = $jobId AND batch_id = $batchId LIMIT 1;";
                read.Parameters.AddWithValue("$jobId", jobId);
                read.Parameters.AddWithValue("$batchId", batchId);
                // A batch with no stored result is skipped and adds nothing to the count.
                var json = read.ExecuteScalar() as string;
                result = json is null ? null : HydrateBatch(
                    JsonSerializer.Deserialize<ProcessResult>(json, _json), _connection, transaction);
            }
            if (result is null)
            {
                continue;
            }
            var touched = false;
            var banked = new List<RuleRowRestore>();
            // The set of waiting documents is taken before the rewrite, so the count below
            // includes only documents that this rewrite moved out of review.
            var waitingBefore = new HashSet<string>(
                result.Documents.Where(document => document.NeedsReview).Select(document => document.Id),
                StringComparer.Ordinal);
            var documents = result.Documents.Select(document =>
            {
                // A null type id is compared as an empty string, so an untyped document never
                // matches the payload's type.
                if (!string.Equals(document.DocumentTypeId ?? "", payload.TypeId, StringComparison.Ordinal))
                {
                    return document;
                }
                // Documents already out of review are never rewritten, even when they have the
                // matching type.
                if (!document.NeedsReview)
                {
                    return document;
                }
                var rows = document.LineItems.Select(row =>
                {
                    if (operatorRows.Contains($"{document.Id}:{row.RowNumber}"))
                    {
                        return row;
                    }
                    if (!DocumentPipeline.LearnedTableShiftMayRewrite(row))
                    {
                        return row;
                    }
                    // Unshift gives no value when the three columns cannot be unshifted. Such a
                    // row is kept unchanged and is not stored for undo.
                    if (LineItemColumns.Unshift(row.Quantity, row.UnitPrice, row.Amount) is not { } unshifted)
                    {
                        return row;
                    }
                    var (quantity, unitPrice, amount) = unshifted;
                    touched = true;
                    // The original values, including the old arithmetic flag, are stored before
                    // the row is replaced, so RestoreRuleRows can put back exactly what was here.
                    banked.Add(new RuleRowRestore(
                        batchId, document.Id, row.RowNumber, row.Quantity, row.UnitPrice, row.Amount,
                        row.ArithmeticValidated));
                    // The arithmetic flag is worked out again from the new values and the
                    // description rather than copied from the old row.
                    return row with
                    {
                        Quantity = quantity,
                        UnitPrice = unitPrice,
                        Amount = amount,
                        ArithmeticValidated = DocumentPipeline.LineItemBalances(quantity, unitPrice, amount, row.Description)
                    };
                }).ToList();
                // A document with no row changes keeps its original instance.
                if (rows.SequenceEqual(document.LineItems))
                {
                    return document;
                }
                return document with { LineItems = rows };
            }).ToList();
            if (touched)
            {
                // Undo rows are written before the batch is saved, all in the same transaction. A
                // batch with no rewritten row is neither saved nor recorded.
                BankRuleRowRestores(transaction, jobId, candidate.Suggestion.Id, banked, now);
                SaveBatch(transaction, jobId, result with { Documents = documents });
                NoteOwedResettle(jobId, result.BatchId, RewrittenDocumentIds(result.Documents, documents));
                // The documents are read back after saving. For example, if three documents were
                // waiting and two no longer need review, this batch adds 2.
                settled += ReadSettledDocuments(transaction, jobId, batchId)
                    .Count(document => waitingBefore.Contains(document.Id) && !document.NeedsReview);
            }
        }
        return settled;
    }

    /// <summary>
    /// A document-type suggestion's cluster was filed as something else when
    /// the operator created the type. The member is filed by exact document
    /// id: confirming the type makes the same call the banner asked about.
    /// </summary>
    private int FileClusterMembersAsType(
        SqliteTransaction transaction, string jobId, JobDefinition job,
        SuggestionCandidate candidate, string? proposedNameOverride,
        IReadOnlyList<string>? excludedMemberIds = null,
        bool holdForNewFields = false)
    {
        // A payload that does not deserialize, or one with no members, files nothing.
        var payload = JsonSerializer.Deserialize<DocumentTypeSuggestionPayload>(candidate.PayloadJson, _json);
        if (payload is null || payload.MemberDocumentIds.Count == 0)
        {
            return 0;
        }
        // The operator confirms THEIR name: the renamed title leads, the
        // modeled name stays in the payload as the honest source and is
        // what like-for-like files matched.
        var chosenName = string.IsNullOrWhiteSpace(proposedNameOverride)
            ? payload.ProposedName
            : proposedNameOverride.Trim();
        // The type is found by name, ignoring case, in the job just saved. If the payload did not
        // create a type under that name, nothing is filed.
        var schema = job.DocumentTypes.FirstOrDefault(
            type => type.Name.Equals(chosenName, StringComparison.OrdinalIgnoreCase));
        if (schema is null)
        {
            return 0;
        }
        var memberIds = payload.MemberDocumentIds.ToHashSet(StringComparer.Ordinal);
        // The operator's uncheck set passes on exact ids, the same currency
        // the payload carries. Names would collapse two members sharing
        // the model's guess into one.
        foreach (var excluded in excludedMemberIds ?? Array.Empty<string>())
        {
            memberIds.Remove(excluded);
        }
        // If the operator unchecked every member, nothing is filed and no batch is loaded.
        if (memberIds.Count == 0)
        {
            return 0;
        }
        var batchIds = new List<string>();
        using (var batches = _connection.CreateCommand())
        {
            batches.Transaction = transaction;
            batches.CommandText = "SELECT batch_id FROM batches WHERE job_id = $jobId;";
            batches.Parameters.AddWithValue("$jobId", jobId);
            using var reader = batches.ExecuteReader();
            while (reader.Read())
            {
                batchIds.Add(reader.GetString(0));
            }
        }
        // Pages already travelling to Content Central on an export belong to
        // that batch: refiling one after it was sent would say the saved type
        // decides what is sealed, while what is sealed is what the earlier
        // read decided.
        var holding = holdForNewFields && schema.Fields.Count > 0;
        var typeSchemas = holding
            ? job.DocumentTypes.Select(ToDocumentTypeSchema).ToList()
            : new List<DocumentTypeSchema>();
        var target = holding ? ToDocumentTypeSchema(schema) : null;
        var filed = 0;
        foreach (var batchId in batchIds)
        {
            ProcessResult? result;
            using (var read = _connection.CreateCommand())
            {
                read.Transaction = transaction;
                read.CommandText = "SELECT result_json FROM batches WHERE job_id = $jobId AND batch_id = $batchId LIMIT 1;";
                read.Parameters.AddWithValue("$jobId", jobId);
                read.Parameters.AddWithValue("$batchId", batchId);
                var json = read.ExecuteScalar() as string;
                result = json is null ? null : HydrateBatch(
                    JsonSerializer.Deserialize<ProcessResult>(json, _json), _connection, transaction);
            }
            if (result is null)
            {
                continue;
            }
            // Exported or frozen document ids are looked up for each batch. Those documents keep
            // the type their earlier read gave them.
            var sent = ExportedOrFrozenDocumentIds(transaction, batchId);
            var touched = false;
            var documents = result.Documents.Select(document =>
            {
                // A member whose type is already verified is left as it is, along with any
                // non-member or document already sent.
                if (!memberIds.Contains(document.Id) ||
                    document.DocumentTypeVerified || sent.Contains(document.Id))
                {
                    return document;
                }
                // A document already filed under this type's name and id is left alone and not
                // counted, so applying twice does not count the same member again.
                if (document.DocumentType.Equals(schema.Name, StringComparison.OrdinalIgnoreCase) &&
                    string.Equals(document.DocumentTypeId, schema.Id, StringComparison.Ordinal))
                {
                    return document;
                }
                var rewritten = document;
                if (holding)
                {
                    // Move what the type holds, and hold what it cannot,
                    // never across a not-read page.
                    var moved = DocumentPipeline.WithAnswersMovedTo(document, target!, typeSchemas);
                    // When answers cannot be moved to the new type, the document stays as it was
                    // and is not counted.
                    if (moved is null)
                    {
                        return document;
                    }
                    // A document with any not-read page takes the moved answers without the hold
                    // for new fields.
                    rewritten = moved.Pages.Any(page => !string.IsNullOrWhiteSpace(page.NotReadReason))
                        ? moved
                        : HoldForNewTypeFields(moved, schema.Name);
                }
                touched = true;
                filed++;
                // The type is replaced and its trust and matching metadata are reset. The first
                // original prediction is kept because of ??, and the document goes back to review.
                return rewritten with
                {
                    DocumentType = schema.Name,
                    DocumentTypeId = schema.Id,
                    DocumentTypeSchemaVersion = schema.SchemaVersion,
                    DocumentTypeSource = TypeSuggestionSource,
                    ReaderTypeName = null,
                    DocumentTypeOriginalPrediction = document.DocumentTypeOriginalPrediction ?? document.DocumentType,
                    DocumentTypeVerified = false,
                    DocumentTypeExampleSupport = 0,
                    DocumentTypeMatchingCues = null,
                    DocumentTypeTrust = DocumentTypeTrustLevel.Unspecified,
                    NeedsReview = true
                };
            }).ToList();
            // Only batches with at least one refiled member are saved and noted for resettling.
            if (touched)
            {
                SaveBatch(transaction, jobId, result with { Documents = documents });
                NoteOwedResettle(jobId, result.BatchId, RewrittenDocumentIds(result.Documents, documents));
            }
        }
        return filed;
    }

    /// <summary>
    /// Records each row exactly as it was before a learned rule rewrote it,
    /// keyed to the candidate, so undo can restore what rule application
    /// CHANGED.
    /// </summary>
    private void BankRuleRowRestores(
        SqliteTransaction transaction, string jobId, string candidateId,
        IReadOnlyList<RuleRowRestore> rows, DateTimeOffset now)
    {
        // Amounts are stored as invariant-culture text, and a missing value becomes SQL NULL.
        // RestoreRuleRows reads them back as decimals.
        object Money(decimal? value) => value is { } money
            ? money.ToString(CultureInfo.InvariantCulture)
            : DBNull.Value;

        // With no rows, no command is created.
        if (rows.Count == 0)
        {
            return;
        }
        using var insert = _connection.CreateCommand();
        insert.Transaction = transaction;
        insert.CommandText = """
INSERT INTO rule_row_restores(
    restore_id, candidate_id, job_id, batch_id, document_id, row_number,
    quantity, unit_price, amount, arithmetic_validated, occurred_at)
VALUES (
    $restoreId, $candidateId, $jobId, $batchId, $documentId, $rowNumber,
    $quantity, $unitPrice, $amount, $arithmeticValidated, $occurredAt);
""";
        foreach (var row in rows)
        {
            // One command is reused for every row, so its parameters are cleared each time. Each
            // row gets a fresh restore id.
            insert.Parameters.Clear();
            insert.Parameters.AddWithValue("$restoreId", Guid.NewGuid().ToString("n"));
            insert.Parameters.AddWithValue("$candidateId", candidateId);
            insert.Parameters.AddWithValue("$jobId", jobId);
            insert.Parameters.AddWithValue("$batchId", row.BatchId);
            insert.Parameters.AddWithValue("$documentId", row.DocumentId);
            insert.Parameters.AddWithValue("$rowNumber", row.RowNumber);
            insert.Parameters.AddWithValue("$quantity", Money(row.Quantity));
            insert.Parameters.AddWithValue("$unitPrice", Money(row.UnitPrice));
            insert.Parameters.AddWithValue("$amount", Money(row.Amount));
            insert.Parameters.AddWithValue("$arithmeticValidated", row.ArithmeticValidated != false ? 1 : 0);
            insert.Parameters.AddWithValue("$occurredAt", now.ToString("O"));
            insert.ExecuteNonQuery();
        }
    }

    /// <summary>
    /// Puts one candidate's banked rows back to what they were at apply,
    /// document by document.
    /// </summary>
    private void RestoreRuleRows(
        SqliteTransaction transaction, string jobId, string candidateId)
    {
        // Every row stored for this candidate in this job is loaded before any batch is touched.
        var banked = new List<RuleRowRestore>();
        using (var rows = _connection.CreateCommand())
        {
            rows.Transaction = transaction;
            rows.CommandText = """
SELECT batch_id, document_id, row_number, quantity, unit_price, amount, arithmetic_validated
FROM rule_row_restores
WHERE job_id = $jobId AND candidate_id = $candidateId;
""";
            rows.Parameters.AddWithValue("$jobId", jobId);
            rows.Parameters.AddWithValue("$candidateId", candidateId);
            using var reader = rows.ExecuteReader();
            while (reader.Read())
            {
                banked.Add(new RuleRowRestore(
                    reader.GetString(0), reader.GetString(1), reader.GetInt32(2),
                    reader.IsDBNull(3) ? null : reader.GetDecimal(3),
                    reader.IsDBNull(4) ? null : reader.GetDecimal(4),
                    reader.IsDBNull(5) ? null : reader.GetDecimal(5),
                    reader.GetInt32(6) != 0));
            }
        }
        // With nothing stored, no batch is loaded and the delete below is not needed.
        if (banked.Count == 0)
        {
            return;
        }
        // Rows are grouped by batch, so each batch is loaded and saved once however many rows it
        // gets back.
        foreach (var batchGroup in banked.GroupBy(r => r.BatchId, StringComparer.Ordinal))
        {
            ProcessResult? result;
            using (var read = _connection.CreateCommand())
            {
                read.Transaction = transaction;
                read.CommandText = "SELECT result_json FROM batches WHERE job_id = $jobId AND batch_id = $batchId LIMIT 1;";
                read.Parameters.AddWithValue("$jobId", jobId);
                read.Parameters.AddWithValue("$batchId", batchGroup.Key);
                var json = read.ExecuteScalar() as string;
                result = json is null ? null : HydrateBatch(
                    JsonSerializer.Deserialize<ProcessResult>(json, _json), _connection, transaction);
            }
            if (result is null)
            {
                // A batch with no stored result is skipped. Its rows are still deleted below with
                // the rest.
                continue;
            }
            var byRow = batchGroup.ToDictionary(
                b => $"{b.DocumentId}\u0001{b.RowNumber.ToString(CultureInfo.InvariantCulture)}", StringComparer.Ordinal);
            // Rows are matched only by document id and row number. Every matching row gets its
            // stored values back, whatever changed since the apply.
            var documents = result.Documents.Select(document => document with
            {
                LineItems = document.LineItems.Select(row =>
                    byRow.TryGetValue($"{document.Id}\u0001{row.RowNumber.ToString(CultureInfo.InvariantCulture)}", out var restore)
                        ? row with
                        {
                            Quantity = restore.Quantity,
                            UnitPrice = restore.UnitPrice,
                            Amount = restore.Amount,
                            ArithmeticValidated = restore.ArithmeticValidated
                        }
                        : row).ToList()
            }).ToList();
            SaveBatch(transaction, jobId, result with { Documents = documents });
            NoteOwedResettle(jobId, result.BatchId, RewrittenDocumentIds(result.Documents, documents));
        }
        // The stored rows are deleted inside the same transaction after the batches are restored,
        // so a second restore for this candidate finds nothing to do.
        using var delete = _connection.CreateCommand();
        delete.Transaction = transaction;
        delete.CommandText = "DELETE FROM rule_row_restores WHERE job_id = $jobId AND candidate_id = $candidateId;";
        delete.Parameters.AddWithValue("$jobId", jobId);
        delete.Parameters.AddWithValue("$candidateId", candidateId);
        delete.ExecuteNonQuery();
    }
}
