/*
 * Publishes, applies and withdraws learned per-field recipe lessons kept in the SQLite tables
 * scalar_recipe_lessons and scalar_recipe_uses. Publication runs inside the caller's transaction.
 * It rechecks the reservation against the current setup, context and truth revision, supersedes
 * the active lesson for the same job, type, field and scope, and inserts a new active row. A
 * refresh groups saved uses by document, rereads each document with the lessons, and withdraws
 * uses that are contradicted or no longer reproduced. It then reads incoming documents and saves
 * those that gain uses. Withdrawing and saving each open a guarded transaction and compare against
 * the stored batch before writing.
 */
using System.Text.Json;
using Microsoft.Data.Sqlite;

namespace ZaldaRen.DocumentEngine;

internal sealed partial class DocumentStore {
    /// <summary>
    /// Writes nothing until every check passes; any failed check throws InvalidDataException, and
    /// all writes go through the caller's transaction.
    /// </summary>
    private void PublishScalarRecipeLesson(
        SqliteTransaction transaction,
        string reservationId,
        ScalarRecipeReservation construction,
        ScalarRecipeFinalReceipt final,
        ScalarRecipePublication publication)
    {
        var p = publication.Plan;
        var job = ReadJob(transaction, p.JobId)
            ?? throw new InvalidDataException("Learning job unavailable.");
        // Single throws unless exactly one active type matches the plan, and likewise exactly one
        // field, so a removed or duplicated setup stops publication.
        var type = job.DocumentTypes.Single(t => t.Id == p.TypeId && t.Status == "active");
        var field = type.Fields.Single(f => f.Id == p.FieldId);
        // The binding rebuilt from the plan must compare equal to the one stored on the
        // reservation, so drift in the scope key, field contract, OCR identity or algorithm
        // rejects the lesson.
        var scope = new ScalarRecipeScopeBinding(
            p.JobId, p.TypeId, p.FieldId, p.LayoutId, publication.ScopeKey,
            publication.FieldContract, publication.OcrIdentity, ScalarRecipeAlgorithm);
        // Both keys must be exactly 64 hex digits: a 64-character hex digest passes, while 63
        // characters or one non-hex character fails. Contract, production context and truth
        // revision are recomputed in this transaction, so a setup change or newly confirmed truth
        // blocks publication.
        if (!final.Comparison.Eligible || p.Hold != null
            || construction.Scope != scope
            || field.Multiple || !field.ReadText || field.Kind == "line-items"
            || field.Kind != construction.Training.Kind
            || string.IsNullOrWhiteSpace(publication.ModelIdentity)
            || !publication.HasVisualEvidence
            || publication.ScopeKey.Length != 64 || !publication.ScopeKey.All(Uri.IsHexDigit)
            || publication.OcrIdentity.Length != 64 || !publication.OcrIdentity.All(Uri.IsHexDigit)
            || ScalarRecipeFieldContract(field) != publication.FieldContract
            || ProductionLearningContextKey(job.Id, transaction) != publication.ProductionContext
            || ReadSuggestionEvidenceRevision(transaction, job.Id) != publication.TruthRevision)
            throw new InvalidDataException("Recipe publication requires current scope, setup, visual reasoning and confirmed truth.");
        // Each claimed answer needs a passing source control keyed by its original value, with
        // matching disposition, page snapshot, branch and recipe hash. The control count must
        // equal the claim count, and zero claims is rejected.
        var claimed = construction.Training.Answers.Where(a => a.Claimed).ToArray();
        if (claimed.Length == 0
            || construction.SourceControls.Count != claimed.Length
            || claimed.Any(a => !construction.SourceControls.TryGetValue(a.Original, out var proof)
                || !proof.Passed
                || proof.Disposition != a.Execution.Disposition
                || proof.PageSnapshot != a.PageSnapshot || proof.Branch != a.Branch
                || proof.RecipeHash != ScalarRecipeTrial.Hash(construction.Recipe)))
            throw new InvalidDataException("Recipe publication needs source controls for every construction claim.");
        // The trial is evaluated again against the final receipt instead of relying only on the
        // stored comparison flag.
        if (!ScalarRecipeTrial.Evaluate(construction.Recipe, construction.Training, construction.Selection,
                final.Final, final.ApplicableTruth).Eligible)
            throw new InvalidDataException("Recipe comparison is not eligible for publication.");
        // The previous active lesson for this job, type, field and scope is superseded first, so
        // the new row replaces it rather than sitting beside it.
        using (var supersede = _connection.CreateCommand())
        {
            supersede.Transaction = transaction;
            supersede.CommandText =
                "UPDATE scalar_recipe_lessons SET state='superseded' WHERE job_id=$job AND type_id=$type AND field_id=$field AND scope_key=$scope AND state='active';";
            supersede.Parameters.AddWithValue("$job", job.Id);
            supersede.Parameters.AddWithValue("$type", type.Id);
            supersede.Parameters.AddWithValue("$field", field.Id);
            supersede.Parameters.AddWithValue("$scope", publication.ScopeKey);
            supersede.ExecuteNonQuery();
        }
        using var insert = _connection.CreateCommand();
        insert.Transaction = transaction;
        insert.CommandText = """
    INSERT INTO scalar_recipe_lessons(lesson_id,job_id,type_id,field_id,scope_key,field_contract,
    algorithm,reservation_id,state,published_at,recipe_json,proof_json)
VALUES($id,$job,$type,$field,$scope,$contract,$algorithm,$reservation,'active',$at,$recipe,$proof);
""";
        // Lesson ids are "recipe_" plus 32 hex digits from a GUID; the publication time is UTC in
        // round-trip ISO 8601 form.
        insert.Parameters.AddWithValue("$id", "recipe_" + Guid.NewGuid().ToString("N"));
        insert.Parameters.AddWithValue("$job", job.Id);
        insert.Parameters.AddWithValue("$type", type.Id);
        insert.Parameters.AddWithValue("$field", field.Id);
        insert.Parameters.AddWithValue("$scope", publication.ScopeKey);
        insert.Parameters.AddWithValue("$contract", publication.FieldContract);
        insert.Parameters.AddWithValue("$algorithm", ScalarRecipeAlgorithm);
        insert.Parameters.AddWithValue("$reservation", reservationId);
        insert.Parameters.AddWithValue("$at", DateTimeOffset.UtcNow.ToString("O"));
        insert.Parameters.AddWithValue("$recipe", JsonSerializer.Serialize(construction.Recipe, _json));
        insert.Parameters.AddWithValue("$proof", JsonSerializer.Serialize(new ScalarRecipeLessonProof(publication, construction, final), _json));
        insert.ExecuteNonQuery();
    }

    /// <summary>
    /// Runs without a transaction and counts lessons in any state; EXISTS yields 0 or 1.
    /// </summary>
    private bool HasScalarRecipeLessons(string jobId)
    {
        using var command = _connection.CreateCommand();
        command.CommandText = "SELECT EXISTS(SELECT 1 FROM scalar_recipe_lessons WHERE job_id=$job);";
        command.Parameters.AddWithValue("$job", jobId);
        return Convert.ToInt32(command.ExecuteScalar()) != 0;
    }

    /// <summary>
    /// Failures are logged and swallowed, except OutOfMemoryException, which still propagates.
    /// </summary>
    private void RefreshScalarRecipeReadingsAfterCommit(
        string jobId, string? incomingBatch = null,
        IReadOnlyCollection<string>? incomingDocumentIds = null)
    {
        try { RefreshScalarRecipeReadings(jobId, incomingBatch, incomingDocumentIds); }
        catch (Exception ex) when (ex is not OutOfMemoryException) { EngineFailureLog.Handled(EngineFailureSite.ScalarRecipeRecheck, ex); }
        // The canonical committed result remains unchanged when derived recipe
        // validation encounters an unreadable semantic view, evaluator error or
        // storage fault.
    }

    // Contradicted or no longer current recipe uses are withdrawn from their
    // documents; incoming documents are then read with the remaining lessons.
    internal void RefreshScalarRecipeReadings(
        string jobId, string? incomingBatch = null,
        IReadOnlyCollection<string>? incomingDocumentIds = null)
    {
        using var guard = Enter(nameof(RefreshScalarRecipeReadings));
        // A job with no lessons has no uses to recheck and nothing to apply to incoming documents.
        if (!HasScalarRecipeLessons(jobId))
            return;
        var uses = new List<(string BatchId, string DocumentId, string State, ScalarRecipeRuntimeUse Use)>();
        using (var useCommand = _connection.CreateCommand())
        {
            // Only uses on active documents with at least one page are loaded. The lesson state
            // comes along, so uses of suspended or superseded lessons are never judged current.
            useCommand.CommandText = """
SELECT u.batch_id,u.document_id,l.state,u.receipt_json FROM scalar_recipe_uses u
JOIN scalar_recipe_lessons l ON l.lesson_id=u.lesson_id
JOIN batch_documents d ON d.batch_id=u.batch_id AND d.document_id=u.document_id AND d.job_id=u.job_id
WHERE u.job_id=$job AND d.workflow_state='active' AND d.page_count>0;
""";
            useCommand.Parameters.AddWithValue("$job", jobId);
            using var useReader = useCommand.ExecuteReader();
            while (useReader.Read())
                uses.Add((useReader.GetString(0), useReader.GetString(1), useReader.GetString(2),
                    JsonSerializer.Deserialize<ScalarRecipeRuntimeUse>(useReader.GetString(3), _json)
                    ?? throw new InvalidDataException("A recipe use receipt is unreadable.")));
        }
        // Each document is handled on its own and reread on every pass, because a withdrawal can
        // rewrite it.
        foreach (var attached in uses.GroupBy(r => (r.BatchId, r.DocumentId)))
        {
            var decided = new HashSet<(string LessonId, string FieldId)>();
            // A pass that continues has decided at least one more pair, and the count-plus-one
            // bound also caps it: three uses allow at most four passes.
            for (var attempts = 0; attempts <= attached.Count(); attempts++)
            {
                var current = ReadDedicatedFieldDocument(jobId, attached.Key.BatchId, attached.Key.DocumentId);
                if (current is null || current.ConfirmedAsWhole)
                    break;
                // A lesson can co-own several fields on one page. Decide each
                // attributed field independently until it is current, proven wrong, or
                // safely withdrawn.
                var changedUses = attached.Where(r => !decided.Contains((r.Use.LessonId, r.Use.FieldId))
                    && current.Fields.Any(f => !f.Verified && f.FieldId == r.Use.FieldId
                        && JsonSerializer.Serialize(f, _json) == JsonSerializer.Serialize(r.Use.After, _json))).ToArray();
                // The filter keeps only undecided uses whose unverified field still serializes
                // exactly to the use's recorded output. Verified or since-edited fields are no
                // longer the recipe's result; when none remain, this document is done.
                if (changedUses.Length == 0) break;
                // The fresh reading carries the truth revision and context that each withdrawal
                // must still find, so a concurrent change makes the withdrawal refuse instead of
                // acting on stale data.
                var reading = ReadUsingScalarRecipes(jobId, current, true);
                var commonChanged = false;
                foreach (var prior in changedUses)
                {
                    // Marked before judging, so a use is not revisited even when its withdrawal is
                    // refused.
                    decided.Add((prior.Use.LessonId, prior.Use.FieldId));
                    // A use is current only if its lesson is still active and the fresh reading
                    // reproduces the same lesson, field and serialized output.
                    var currentUse = prior.State == "active" && reading.Reading.Uses.Any(next =>
                        next.LessonId == prior.Use.LessonId && next.FieldId == prior.Use.FieldId
                        && JsonSerializer.Serialize(next.After, _json) == JsonSerializer.Serialize(prior.Use.After, _json));
                    // A contradicted lesson is suspended for the whole job, across every batch; a
                    // merely stale use is withdrawn from this document only.
                    if (reading.ContradictedLessons.Contains(prior.Use.LessonId))
                        commonChanged = WithdrawScalarRecipeReading(jobId, prior.Use.LessonId,
                            reading.TruthRevision, expectedContext: reading.Context);
                    else if (!currentUse && WithdrawScalarRecipeReading(jobId, prior.Use.LessonId,
                        reading.TruthRevision, attached.Key.BatchId, attached.Key.DocumentId,
                        reading.Context))
                        commonChanged = true;
                    // A successful withdrawal has rewritten the document, so the remaining uses
                    // wait for a fresh read on the next pass; with no change the loop ends.
                    if (commonChanged) break;
                }
                if (!commonChanged) break;
            }
        }
        if (incomingBatch is null || incomingDocumentIds is null)
            return;
        // Ids are deduplicated ordinally, so a repeated id is read and saved once.
        foreach (var id in incomingDocumentIds.Distinct(StringComparer.Ordinal))
        {
            var current = ReadDedicatedFieldDocument(jobId, incomingBatch, id);
            if (current is null || current.ConfirmedAsWhole)
                continue;
            // Readings that apply no lesson are not saved; saving rechecks the document against
            // the reading's snapshot.
            var reading = ReadUsingScalarRecipes(jobId, current, false);
            if (reading.Reading.Uses.Count > 0)
                SaveScalarRecipeReading(jobId, incomingBatch, reading);
        }
    }

    /// <summary>
    /// Suspends the lesson everywhere without a context check; false means the truth revision moved
    /// or the lesson row is not in a suspendable state.
    /// </summary>
    internal bool SuspendScalarRecipeLesson(string jobId, string lessonId, long expectedTruthRevision)
        => WithdrawScalarRecipeReading(jobId, lessonId, expectedTruthRevision);

    /// <summary>
    /// Restores the pre-recipe value of each unverified field still showing the lesson's output,
    /// all in one transaction. With no batch it covers every use and suspends the lesson; with a
    /// batch and document it touches only that document and leaves the lesson state alone.
    /// </summary>
    private bool WithdrawScalarRecipeReading(
        string jobId, string lessonId, long expectedTruthRevision,
        string? onlyBatch = null, string? onlyDocument = null, string? expectedContext = null)
    {
        using var guard = EnterWarmed(jobId, onlyBatch is null ? null : [onlyBatch],
            () => Enter(nameof(WithdrawScalarRecipeReading)));
        using var transaction = _connection.BeginTransaction();
        // Returning here disposes the transaction uncommitted, so nothing is withdrawn and the
        // caller sees false.
        if (ReadSuggestionEvidenceRevision(transaction, jobId) != expectedTruthRevision)
            return false;
        if (expectedContext is not null && ProductionLearningContextKey(jobId, transaction) != expectedContext)
            return false;
        // FM-109: one lesson can be the common cause for every remaining use on a
        // page.  Load all of its uses in the same transaction so a ready page is
        // recomputed from the restored canonical baseline once, instead of each
        // update reasoning against the previous partially-restored projection.
        var documents = new Dictionary<string, List<(string DocumentId, ScalarRecipeRuntimeUse Use)>>(StringComparer.Ordinal);
        // A null $batch matches every use of the lesson; otherwise both batch and document must
        // match.
        using (var select = _connection.CreateCommand())
        {
            select.Transaction = transaction;
            select.CommandText =
                "SELECT batch_id,document_id,receipt_json FROM scalar_recipe_uses WHERE job_id=$job AND lesson_id=$lesson AND ($batch IS NULL OR (batch_id=$batch AND document_id=$document));";
            select.Parameters.AddWithValue("$job", jobId); select.Parameters.AddWithValue("$lesson", lessonId);
            select.Parameters.AddWithValue("$batch", (object?)onlyBatch ?? DBNull.Value);
            select.Parameters.AddWithValue("$document", (object?)onlyDocument ?? DBNull.Value);
            using var reader = select.ExecuteReader();
            while (reader.Read())
            {
                var batch = reader.GetString(0);
                if (!documents.TryGetValue(batch, out var uses)) documents[batch] = uses = [];
                uses.Add((reader.GetString(1), JsonSerializer.Deserialize<ScalarRecipeRuntimeUse>(reader.GetString(2), _json)
                    ?? throw new InvalidDataException("A saved recipe use has no fallback evidence.")));
            }
        }
        // An already suspended lesson still matches, so repeating a suspension succeeds. Zero rows
        // means the lesson is missing or in another state, and the uncommitted transaction is
        // discarded.
        if (onlyBatch is null)
        {
            using var command = _connection.CreateCommand();
            command.Transaction = transaction;
            command.CommandText =
                "UPDATE scalar_recipe_lessons SET state='suspended' WHERE job_id=$job AND lesson_id=$lesson AND state IN ('active','suspended','superseded');";
            command.Parameters.AddWithValue("$job", jobId); command.Parameters.AddWithValue("$lesson", lessonId);
            if (command.ExecuteNonQuery() == 0) return false;
        }
        var changed = new List<(string Batch, HashSet<string> Documents)>();
        foreach (var (batch, uses) in documents)
        {
            var current = ReadBatch(transaction, jobId, batch);
            if (current is null) continue;
            // Exported, frozen and wholly confirmed documents keep their fields, and verified
            // fields are never touched.
            var terminal = ExportedOrFrozenDocumentIds(transaction, batch);
            var recomputed = new HashSet<string>(StringComparer.Ordinal);
            var restored = current.Documents.Select(document =>
            {
                if (document.ConfirmedAsWhole || terminal.Contains(document.Id)) return document;
                var fields = document.Fields.Select(field =>
                {
                    if (field.Verified) return field;
                    // SingleOrDefault throws if two uses of this lesson name the same document and
                    // field, aborting the whole withdrawal.
                    var prior = uses.SingleOrDefault(u => u.DocumentId == document.Id
                        && u.Use.FieldId == field.FieldId).Use;
                    // A field is restored only while it still serializes exactly to the use's
                    // output; any later change to it wins over the saved Before value.
                    if (prior is null || JsonSerializer.Serialize(field, _json) != JsonSerializer.Serialize(prior.After, _json)) return field;
                    recomputed.Add(document.Id);
                    return prior.Before;
                }).ToArray();
                return document with { Fields = fields };
            }).ToArray();
            // Only batches with a restored document are saved, and only those documents are passed
            // on as recomputed.
            if (recomputed.Count > 0)
            {
                SaveBatch(transaction, jobId, current with { Documents = restored }, recomputed);
                changed.Add((batch, recomputed));
            }
        }
        transaction.Commit();
        // Resettles are noted only after the commit succeeds. True is returned even when no field
        // needed restoring.
        foreach (var (batch, ids) in changed)
            NoteOwedResettle(jobId, batch, ids);
        return true;
    }

    /// <summary>
    /// Applies a background reading to one document only if the stored document still equals the
    /// snapshot the reading started from.
    /// </summary>
    internal DocumentResult SaveScalarRecipeReading(
        string jobId, string batchId, ScalarRecipePendingReading pending)
    {
        using var guard = EnterWarmed(jobId, [batchId],
            () => Enter(nameof(SaveScalarRecipeReading)));
        using var transaction = _connection.BeginTransaction();
        // Recheck under the same gateway/write boundary that owns this lane, so a human
        // edit or confirmation is never regressed by a finished background read.
        var current = ReadBatch(transaction, jobId, batchId);
        var before = current?.Documents.SingleOrDefault(d => d.Id == pending.Before.Id);
        // Any mismatch returns the stored document without committing, so a confirmation, export,
        // freeze or edit made meanwhile is kept.
        if (current is null || before is null || before.ConfirmedAsWhole
            || JsonSerializer.Serialize(before, _json) != JsonSerializer.Serialize(pending.Before, _json)
            || ExportedOrFrozenDocumentIds(transaction, batchId).Contains(before.Id))
            return before!;
        var result = AcceptScalarRecipeReading(transaction, jobId, batchId, pending);
        // An unchanged result still commits the transaction but skips rewriting the batch.
        if (JsonSerializer.Serialize(result, _json) == JsonSerializer.Serialize(before, _json))
        {
            transaction.Commit();
            return before;
        }
        SaveBatch(transaction, jobId, current with
        {
            Documents = current.Documents.Select(d => d.Id == result.Id ? result : d).ToArray(),
        }, [result.Id]);
        // Reread inside the transaction so the caller gets the document as SaveBatch stored it,
        // not the in-memory result.
        var saved = ReadBatch(transaction, jobId, batchId);
        var read = saved?.Documents.Single(d => d.Id == result.Id);
        transaction.Commit();
        return read!;
    }
}
