/*
 * Reads documents through learned scalar recipes, completes reserved recipe experiments and
 * commits the resulting readings with their use receipts. ReadUsingScalarRecipes loads the active
 * lessons for the document's type and replays each against current operator observations to decide
 * which to admit. It then runs the runtime reader and tags the result with the production context
 * key and evidence revision it began with. AcceptScalarRecipeReading later rechecks that context,
 * revision and every receipt inside the caller's transaction before upserting receipts and
 * returning the new document. CompleteScalarRecipeValidation closes one open reservation, stores
 * its evaluation receipt and publishes a lesson when the verdict is eligible.
 */
using Microsoft.Data.Sqlite;
using System.Diagnostics.CodeAnalysis;
using System.IO.Compression;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace ZaldaRen.DocumentEngine;

internal sealed partial class DocumentStore : IDisposable
{
    /// <summary>
    /// Applies the exact runtime uses under the current production context and validates
    /// each receipt before committing its document truth.
    /// </summary>
    internal DocumentResult AcceptScalarRecipeReading(
        SqliteTransaction transaction,
        string jobId,
        string batchId,
        ScalarRecipePendingReading pending)
    {
        // With no recipe uses there is nothing to bind, so the document as it stood before the
        // reading is returned unchanged.
        if (pending.Reading.Uses.Count == 0) return pending.Before;

        // Context and revision are reread inside the transaction; if either moved since the
        // pending reading was built, for example revision 4 captured but 5 now, the reading is
        // stale and the prior document stands.
        var currentContext = ProductionLearningContextKey(jobId, transaction);
        var currentRevision = ReadSuggestionEvidenceRevision(transaction, jobId);
        if (pending.Context != currentContext || pending.TruthRevision != currentRevision)
            return pending.Before;

        // The type must still be active, and the document must have a page, must not be confirmed
        // whole, and must not be exported or frozen in this batch; any failure falls back quietly
        // instead of throwing.
        var job = ReadJob(transaction, jobId);
        var type = job?.DocumentTypes.SingleOrDefault(t =>
            t.Id == pending.Before.DocumentTypeId && t.Status == "active");
        if (job is null || type is null || pending.Before.ConfirmedAsWhole ||
            pending.Before.Pages.Count == 0 ||
            ExportedOrFrozenDocumentIds(transaction, batchId).Contains(pending.Before.Id))
            return pending.Before;
        // Only the first page is the native source: recipes execute on it, and its evidence
        // snapshot and OCR identity are checked below.
        var native = pending.Before.Pages[0];

        // (Re)bind only while these exact native facts remain true.
        if (pending.Reading.Document.Id != pending.Before.Id ||
            pending.Reading.Uses.Select(u => u.FieldId).Distinct(StringComparer.Ordinal).Count() !=
                pending.Reading.Uses.Count) throw new InvalidDataException(
            "Recipe use does not identify a single native reading per field.");
        // updated collects the receipts to persist, and exact counts those identical to the stored
        // ones, so an unchanged reread can skip writing.
        var updated = new List<ScalarRecipeRuntimeUse>();
        var exact = 0;
        foreach (var use in pending.Reading.Uses)
        {
            // A use whose field left the type, whose values are verified, or whose before, after
            // or page snapshot differs from the documents and the native page is inconsistent, so
            // this throws rather than falling back.
            var field = type.Fields.SingleOrDefault(f => f.Id == use.FieldId);
            if (field is null || use.Before.Verified || use.After.Verified ||
                pending.Before.Fields.SingleOrDefault(f => f.FieldId == use.FieldId) != use.Before ||
                pending.Reading.Document.Fields.SingleOrDefault(f => f.FieldId == use.FieldId) != use.After ||
                use.PageSnapshot != ScalarRecipeExecutor.Evidence(native).Snapshot)
                throw new InvalidDataException("Recipe receipt no longer describes its native source reading.");
            // The lesson must still be active for this job, type and field under the current
            // algorithm and field contract; a missing row returns the prior document.
            using var lt = _connection.CreateCommand();
            lt.Transaction = transaction;
            lt.CommandText = """
SELECT recipe_json,proof_json FROM scalar_recipe_lessons WHERE lesson_id=$lesson AND job_id=$job AND type_id=$type AND field_id=$field AND state='active' AND algorithm=$algorithm AND field_contract=$contract;
""";
            lt.Parameters.AddWithValue("$lesson", use.LessonId);
            lt.Parameters.AddWithValue("$job", jobId);
            lt.Parameters.AddWithValue("$type", type.Id);
            lt.Parameters.AddWithValue("$field", field.Id);
            lt.Parameters.AddWithValue("$algorithm", ScalarRecipeAlgorithm);
            lt.Parameters.AddWithValue("$contract", ScalarRecipeFieldContract(field));
            using var rt = lt.ExecuteReader();
            if (!rt.Read()) return pending.Before;
            var stored = JsonSerializer.Deserialize<ScalarReadingRecipe>(rt.GetString(0), _json);
            var proof = JsonSerializer.Deserialize<ScalarRecipeLessonProof>(rt.GetString(1), _json);
            // The stored recipe must hash to the receipt's hash and its proof's OCR identity must
            // match the native page, so an altered lesson or re-OCRed page cannot be bound.
            if (stored is null || proof?.Construction.Scope is not { } scope ||
                scope.OcrIdentity != ScalarRecipeOcrIdentity(native) ||
                ScalarRecipeTrial.Hash(stored) != use.RecipeHash) return pending.Before;
            // Re-executes the recipe on the native page; it must still answer and take the same
            // branch the receipt recorded.
            var fresh = ScalarRecipeExecutor.Execute(stored, native);
            if (!fresh.Answered || fresh.Branch != use.Branch) return pending.Before;
            // The lesson reader is closed before the next command runs on the same connection and
            // transaction.
            rt.Close();

            // Looks up a receipt already stored for this document field in the batch; with no row
            // the result is null.
            using var rc = _connection.CreateCommand();
            rc.Transaction = transaction;
            rc.CommandText = """
SELECT receipt_json FROM scalar_recipe_uses WHERE job_id=$job AND batch_id=$batch AND document_id=$document AND field_id=$field;
""";
            rc.Parameters.AddWithValue("$job", jobId);
            rc.Parameters.AddWithValue("$batch", batchId);
            rc.Parameters.AddWithValue("$document", pending.Before.Id);
            rc.Parameters.AddWithValue("$field", field.Id);
            var accepted = rc.ExecuteScalar() as string is { } previousText
                ? JsonSerializer.Deserialize<ScalarRecipeRuntimeUse>(previousText, _json) : null;

            // Receipts are compared by their JSON text; acceptedMatches means the field currently
            // shows exactly what the earlier accepted use produced.
            var acceptedMatches = accepted is not null && JsonSerializer.Serialize(
                accepted.After, _json) == JsonSerializer.Serialize(use.Before, _json);
            // A before value from a learned recipe is allowed only when it came from the stored
            // receipt and that receipt's own before was not learned, so a recipe output is never
            // taken as the baseline of a new receipt.
            if (use.Before.Source == "learned recipe" &&
                (!acceptedMatches || accepted!.Before.Source == "learned recipe")) return pending.Before;
            // On a match the receipt keeps the stored baseline. Example: stored before "A"
            // (manual), after "B"; a new use with before "B" (learned) and after "B" is persisted
            // with before "A".
            var persisted = acceptedMatches
                ? use with { Before = accepted!.Before } : use;
            updated.Add(persisted);
            // Counts receipts whose persisted form serializes identically to what is already
            // stored.
            if (accepted is not null && JsonSerializer.Serialize(accepted, _json) ==
                JsonSerializer.Serialize(persisted, _json)) exact++;
        }
        // If every receipt is already stored as is and the new document serializes the same as the
        // prior one, nothing is written and the prior document is returned.
        if (exact == updated.Count && JsonSerializer.Serialize(pending.Before, _json) ==
            JsonSerializer.Serialize(pending.Reading.Document, _json))
            return pending.Before;
        // Upserts one receipt per field, keyed by job, batch, document and field, replacing
        // lesson, revision, time and receipt text.
        foreach (var use in updated)
        {
            using var command = _connection.CreateCommand();
            command.Transaction = transaction;
            command.CommandText = """
INSERT INTO scalar_recipe_uses(job_id,batch_id,document_id,field_id,lesson_id,truth_revision,recorded_at,receipt_json)
VALUES($job,$batch,$document,$field,$lesson,$revision,$at,$receipt)
ON CONFLICT(job_id,batch_id,document_id,field_id) DO UPDATE SET
    lesson_id=excluded.lesson_id,truth_revision=excluded.truth_revision,
    recorded_at=excluded.recorded_at,receipt_json=excluded.receipt_json;
""";
            command.Parameters.AddWithValue("$job", jobId);
            command.Parameters.AddWithValue("$batch", batchId);
            command.Parameters.AddWithValue("$document", pending.Before.Id);
            command.Parameters.AddWithValue("$field", use.FieldId);
            command.Parameters.AddWithValue("$lesson", use.LessonId);
            // Records the revision captured with the pending reading, which the check above proved
            // equal to the current one.
            command.Parameters.AddWithValue("$revision", pending.TruthRevision);
            // Times are stored as round-trip ISO 8601 UTC text.
            command.Parameters.AddWithValue("$at", DateTimeOffset.UtcNow.ToString("O"));
            command.Parameters.AddWithValue("$receipt", JsonSerializer.Serialize(use, _json));
            command.ExecuteNonQuery();
        }
        // This is the only path that returns the newly read document.
        return pending.Reading.Document;
    }

    /// <summary>Completes the bound final, measures it against the operator's current truth, and publishes one prevalidated scalar-recipe lesson.</summary>
    internal ScalarRecipeAdmission? CompleteScalarRecipeValidation(
        string sessionId,
        string jobId,
        string fieldId,
        string evidenceKey,
        ScalarRecipeTrialMeasurement final,
        ScalarRecipeTrialMeasurement applicableTruth,
        CancellationToken token = default,
        ScalarRecipePublication? publication = null)
    {
        // Final, truth and publication are round-tripped through JSON so the method evaluates and
        // stores its own copies rather than the caller's objects.
        final = JsonSerializer.Deserialize<ScalarRecipeTrialMeasurement>(
            JsonSerializer.Serialize(final, _json), _json)!;
        applicableTruth = JsonSerializer.Deserialize<ScalarRecipeTrialMeasurement>(
            JsonSerializer.Serialize(applicableTruth, _json), _json)!;
        publication = publication is null ? null : JsonSerializer.Deserialize<ScalarRecipePublication>(
            JsonSerializer.Serialize(publication, _json), _json);
        // Cancellation is checked before the lock and transaction are taken and again just before
        // commit.
        token.ThrowIfCancellationRequested();
        using var _ = Enter(nameof(CompleteScalarRecipeValidation));
        using var transaction = _connection.BeginTransaction();
        // The session must own the learning experiment for this job; the check runs inside the
        // same transaction.
        RequireLearningExperimentOwner(sessionId, jobId, transaction);
        var reservationId = string.Empty;
        ScalarRecipeReservation? reservation;
        // Only a reservation still open for this session, job, field and evidence key qualifies;
        // with none, null is returned and nothing is written.
        using (var pending = _connection.CreateCommand())
        {
            pending.Transaction = transaction;
            pending.CommandText = """
SELECT reservation_id,candidate_json FROM learning_barcode_reservations
WHERE session_id=$session AND job_id=$job AND field_id=$field
  AND evidence_key=$key AND completed_at IS NULL;
""";
            pending.Parameters.AddWithValue("$session", sessionId);
            pending.Parameters.AddWithValue("$job", jobId);
            pending.Parameters.AddWithValue("$field", fieldId);
            pending.Parameters.AddWithValue("$key", evidenceKey);
            using var reader = pending.ExecuteReader();
            if (!reader.Read()) return null;
            reservationId = reader.GetString(0);
            reservation = JsonSerializer.Deserialize<ScalarRecipeReservation>(reader.GetString(1), _json)
                ?? throw new InvalidDataException("Frozen recipe unavailable.");
        }
        // Only narrow-recipe-v1 reservations carrying a frozen recipe can be evaluated.
        if (reservation.Kind != "narrow-recipe-v1" || reservation.Recipe is null)
            throw new InvalidDataException("Reservation is not an executable recipe experiment.");
        // The final answers' originals must equal the reserved final fingerprints as a
        // case-insensitive sorted list: reserved {a, B} matches answers {b, A} but not {a, a} or
        // {a, B, c}.
        if (!reservation.Final.Select(s => s.SourceFingerprint).Order(
                StringComparer.OrdinalIgnoreCase).ToArray().SequenceEqual(
                final.Answers.Select(answer => answer.Original).Order(StringComparer.OrdinalIgnoreCase),
                StringComparer.OrdinalIgnoreCase))
            throw new InvalidDataException("Recipe final does not match the prospectively reserved originals.");
        // The frozen recipe is judged with its reserved training and selection sets; the receipt
        // stores inputs and verdict together.
        var admission = ScalarRecipeTrial.Evaluate(
            reservation.Recipe, reservation.Training, reservation.Selection, final, applicableTruth);
        var receipt = new ScalarRecipeFinalReceipt(final, applicableTruth, admission);
        // A supplied publication must target the same job, field and evidence key, checked before
        // anything is written.
        if (publication is not null && (publication.Plan.JobId != jobId ||
            publication.Plan.FieldId != fieldId || publication.Plan.EvidenceKey != evidenceKey))
            throw new InvalidDataException("Recipe publication does not match the reserved target.");
        // Completes the reservation only while it is still open; a row count other than 1 means it
        // was completed elsewhere, so null is returned and the uncommitted transaction is
        // discarded.
        using var update = _connection.CreateCommand();
        update.Transaction = transaction;
        update.CommandText = """
UPDATE learning_barcode_reservations SET completed_at=$at,result_json=$result
WHERE reservation_id=$id AND completed_at IS NULL;
""";
        update.Parameters.AddWithValue("$id", reservationId);
        update.Parameters.AddWithValue("$at", DateTimeOffset.UtcNow.ToString("O"));
        update.Parameters.AddWithValue("$result", JsonSerializer.Serialize(receipt, _json));
        if (update.ExecuteNonQuery() != 1) return null;
        // Without eligibility or a publication the reservation is still completed with its
        // receipt, but no lesson is published.
        if (admission.Eligible && publication is not null)
            PublishScalarRecipeLesson(transaction, reservationId, reservation, receipt, publication);
        token.ThrowIfCancellationRequested();
        transaction.Commit();
        // Returns the verdict whether or not a lesson was published.
        return admission;
    }

    /// <summary>Reads the narrow, exact learned-recipe cohort without adding recipe policy to the engine host.</summary>
    internal ScalarRecipePendingReading? ReadUsingScalarRecipes(
        string jobId,
        DocumentResult document,
        bool validateExisting = false)
    {
        using var _ = Enter(nameof(ReadUsingScalarRecipes));
        // Bind the admitted lesson set to the exact lookup/truth/production
        // surface that may grant it authority.
        var context = ProductionLearningContextKey(jobId);
        var revision = ReadSuggestionEvidenceRevision(null, jobId);
        string? observedScope = null;
        // The fallback is the document as it stands with no recipe use, as the runtime reads it
        // under no active type. It still carries the context and revision read at the start.
        ScalarRecipePendingReading? Fallback() => new(
            document, new ScalarRecipeRuntimeReading(document, Array.Empty<ScalarRecipeRuntimeUse>()), context, revision);
        // Reads run outside any transaction; a missing or inactive type, no pages or a whole
        // confirmation fall back.
        var job = ReadJob(jobId);
        var type = job?.DocumentTypes.SingleOrDefault(t =>
            t.Id == document.DocumentTypeId && t.Status == "active");
        if (job is null || type is null || document.Pages.Count == 0 || document.ConfirmedAsWhole)
            return Fallback();
        var lessons = ReadActiveScalarRecipeLessons(null, jobId, type.Id);
        // No active recipe can alter this document.
        if (lessons.Count == 0) return Fallback();
        // grids caches ink grids shared by layout matching, lesson admission and the runtime read.
        var grids = new List<(string Path, double Skew, byte[] Bytes)>();
        float[]? ink(PageResult page) => InkGridUnlocked(page, grids);
        // The runtime route index is preferred; the stored layout index is tried only when
        // validateExisting is set.
        var layouts = ReadLayoutRuntimeRoutes(jobId).Index ?? (validateExisting ? ReadLayoutIndex(jobId) : null);
        if (layouts is null) return Fallback();
        // Layout is matched on the first page; its rule scope key then limits which lessons may be
        // admitted.
        var observedLayout = layouts.Match(document.Pages[0], ink)?.RuleLayoutId;
        if (observedLayout is null) return Fallback();
        var scope = layouts.RuleScopeKey(observedLayout);
        observedScope = scope;
        var observations = ReadDedicatedFieldObservations(jobId);
        // retained memoizes dedicated field documents per batch and document, nulls included, so
        // each is loaded once.
        var retained = new Dictionary<(string Batch, string Document), DocumentResult?>();
        // One lookup plan serves both admission and the runtime read and is disposed when the
        // method ends.
        using var route = OpenLookupPlan(jobId);
        var (admitted, contradicted) = AdmitScalarRecipeLessons(
            jobId, job, type, lessons, layouts, scope,
            ScalarRecipeOcrIdentity(document.Pages[0]), observations,
            (batch, document) => retained.TryGetValue((batch, document), out var kept)
                ? kept : retained[(batch, document)] = ReadDedicatedFieldDocument(jobId, batch, document), ink, route);
        // With no review policy on the job, the thresholds are 0.7, 0.5 and ReviewPolicy.DefaultBoundary, the
        // same as in lesson admission.
        var runtime = ScalarRecipeRuntime.Read(
            jobId, document, type, job.ReviewPolicy ?? new(
                0.7,
                0.5,
                ReviewPolicy.DefaultBoundary), layouts, admitted, ink, route);
        // If context or revision changed while reading, the result is dropped; the fallback has no
        // uses, so accepting it changes nothing.
        if (context != ProductionLearningContextKey(jobId) ||
            revision != ReadSuggestionEvidenceRevision(null, jobId)) return Fallback();
        // Contradicted lessons and the observed scope are reported alongside the reading.
        return new ScalarRecipePendingReading(document, runtime, context, revision)
        {
            ContradictedLessons = contradicted, ObservedScopeKey = observedScope,
        };
    }

    /// <summary>
    /// Loads every active lesson for the job and type under the current algorithm, skipping rows
    /// whose recipe or proof deserializes to null.
    /// </summary>
    private List<(string LessonId, ScalarReadingRecipe Recipe, ScalarRecipeLessonProof Proof)>
        ReadActiveScalarRecipeLessons(SqliteTransaction? transaction, string jobId, string typeId)
    {
        var lessons =
            new List<(string LessonId, ScalarReadingRecipe Recipe, ScalarRecipeLessonProof Proof)>();
        // Uses the transaction's connection when one is given, otherwise the store's own
        // connection with no transaction.
        using var command = (transaction?.Connection ?? _connection).CreateCommand();
        command.Transaction = transaction;
        command.CommandText = """
SELECT lesson_id,recipe_json,proof_json FROM scalar_recipe_lessons WHERE job_id=$job AND type_id=$type AND state='active' AND algorithm=$algorithm;
""";
        command.Parameters.AddWithValue("$job", jobId);
        command.Parameters.AddWithValue("$type", typeId);
        command.Parameters.AddWithValue("$algorithm", ScalarRecipeAlgorithm);
        using var reader = command.ExecuteReader();
        while (reader.Read())
        {
            var recipe = JsonSerializer.Deserialize<ScalarReadingRecipe>(reader.GetString(1), _json);
            var proof = JsonSerializer.Deserialize<ScalarRecipeLessonProof>(reader.GetString(2), _json);
            if (recipe is not null && proof is not null) lessons.Add((reader.GetString(0), recipe, proof));
        }
        return lessons;
    }

    /// <summary>
    /// Replays each lesson against current operator truth and splits lessons into admitted and
    /// contradicted; a lesson can also be neither.
    /// </summary>
    private (List<ScalarRecipeRuntimeLesson> Recipes, List<string> Contradicted) AdmitScalarRecipeLessons(
        string jobId,
        JobDefinition job,
        JobDocumentTypeDefinition type,
        IReadOnlyList<(string LessonId, ScalarReadingRecipe Recipe, ScalarRecipeLessonProof Proof)> lessons,
        LayoutIndex? layouts,
        string scopeKey,
        string ocrIdentity,
        Dictionary<(string Type, string Field), List<FieldValueExample>> observations,
        Func<string, string, DocumentResult?> source,
        Func<PageResult, float[]?> ink,
        LookupPlan lookups)
    {
        var admitted = new List<ScalarRecipeRuntimeLesson>();
        var contradicted = new List<string>();
        foreach (var (id, recipe, proof) in lessons)
        {
            var scope = proof.Construction.Scope;
            var field = scope is null ? null : type.Fields.SingleOrDefault(f => f.Id == scope.FieldId);
            // The proof's scope must match this job, type, layout scope, algorithm, field contract
            // and OCR identity, its recipe hash must match, its final comparison must be eligible,
            // and each truth document it was published on must still be observed.
            if (scope is null || field is null || scope.JobId != jobId || scope.TypeId != type.Id ||
                scope.ScopeKey != scopeKey || scope.Algorithm != ScalarRecipeAlgorithm ||
                scope.FieldContract != ScalarRecipeFieldContract(field) ||
                scope.OcrIdentity != ocrIdentity ||
                ScalarRecipeTrial.Hash(recipe) != ScalarRecipeTrial.Hash(proof.Construction.Recipe) ||
                !proof.Final.Comparison.Eligible ||
                !observations.TryGetValue((type.Name.Trim().ToUpperInvariant(), field.Name.ToUpperInvariant()),
                    out var truth) ||
                proof.Publication.Plan.ApplicableTruth.Any(old => !truth.Any(
                    now => now.BatchId == old.Observation.BatchId && now.DocumentId == old.Observation.DocumentId)))
                continue;
            var matches = true;
            foreach (var answer in truth)
            {
                var training = source(answer.BatchId, answer.DocumentId);
                // A missing or pageless source document blocks admission without marking the
                // lesson contradicted.
                if (training is null || training.Pages.Count == 0) { matches = false; break; }
                var match = layouts.Match(training.Pages[0], ink);
                var trainingLayout = match.RuleLayoutId;
                // Observations on another type, layout scope or OCR identity, or where the recipe
                // gives no answer, are skipped.
                if (trainingLayout is null ||
                    !string.Equals(match.DocumentType, type.Name, StringComparison.OrdinalIgnoreCase) ||
                    layouts.RuleScopeKey(trainingLayout) != scope.ScopeKey ||
                    ScalarRecipeOcrIdentity(training.Pages[0]) != scope.OcrIdentity) continue;
                var measured = ScalarRecipeExecutor.Execute(recipe, training.Pages[0]);
                if (!measured.Answered) continue;
                // A training document lacking the field blocks admission without contradiction.
                if (training.Fields.All(f => f.FieldId != field.Id)) { matches = false; break; }
                // The trial record carries the observation's predicted value and confidence,
                // unverified and not confirmed whole, so projection treats it as a machine
                // reading.
                var trialRecord = training with
                {
                    ConfirmedAsWhole = false,
                    Fields = training.Fields.Select(f =>
                        f.FieldId != field.Id
                            ? f : f with
                            {
                                Value = answer.PredictedValue,
                                Confidence = answer.PredictedConfidence, Verified = false,
                            }).ToArray(),
                };
                // With no job review policy the same 0.7, 0.5 and default boundary thresholds as
                // the runtime read apply.
                var projection = ScalarRecipeProjection.CompareExecution(
                    measured, trialRecord, type, field.Id,
                    job.ReviewPolicy ?? new(
                        0.7,
                        0.5,
                        ReviewPolicy.DefaultBoundary), lookups);
                var projected = projection.Document.Fields.Single(f => f.FieldId == field.Id).Value;
                // An adverse dependent change, a missing verified value or a projected value not
                // matching truth for the field kind marks the lesson contradicted and stops its
                // replay.
                if (projection.AdverseDependentChange || answer.VerifiedValue is null ||
                    !ScalarRecipeTrial.MatchesTruth(projected, answer.VerifiedValue, field.Kind))
                {
                    contradicted.Add(id); matches = false; break;
                }
            }
            // If every observation was skipped, matches stays true and the lesson is admitted.
            if (matches) admitted.Add(new(id, recipe, scope));
        }
        return (admitted, contradicted);
    }

}
