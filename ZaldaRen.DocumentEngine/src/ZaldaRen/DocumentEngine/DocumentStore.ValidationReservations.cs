/*
 * Reserves and completes held-out validation runs for learned field readers in the SQLite store,
 * and records the boundary pages removed from a processed batch. Each Reserve method checks its
 * candidate and freezes it as JSON, then passes it to ReserveScalarReadingValidation. That method,
 * in one transaction, confirms the session owns the experiment, refuses a repeated evidence key or
 * a final document already used for the same job and field, and inserts a reservation row plus one
 * row per final source. CompleteBarcodeValidationCore later checks a barcode verdict against that
 * reservation and its final sources, and stores the result only while none is stored yet.
 * SaveRemovedBoundaryContext writes inside a transaction that its caller opens and commits.
 */
using System.Collections.Concurrent;
using System.IO;
using System.IO.Compression;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using Microsoft.Data.Sqlite;
using SkiaSharp;

namespace ZaldaRen.DocumentEngine;

internal sealed partial class DocumentStore : IDisposable
{
    /// <summary>
    /// Returns true only when this call stored the verdict; false means a result was already
    /// present. Any inconsistency throws, and the transaction is then disposed without a commit.
    /// </summary>
    private bool CompleteBarcodeValidationCore(string sessionId, string jobId, string fieldId, string evidenceKey, BarcodeExperimentResult result, Func<SqliteTransaction, bool>? publish, CancellationToken cancellationToken)
    {
        // Round-trips the result through JSON so that later checks and the stored row use a
        // detached copy, with Adopted forced to false until the publish callback succeeds.
        result = JsonSerializer.Deserialize<BarcodeExperimentResult>(
            JsonSerializer.Serialize(result with { Adopted = false }, _json),
            _json)
            ?? throw new InvalidDataException("Barcode experiment result is unavailable.");
        // Checks the verdict before opening a transaction: it needs 1 to 6 distinct search
        // candidates, and every measurement must be self-consistent. The outcome must be
        // "validated" exactly when the validation measurement passes for this field, and
        // "validation-held" otherwise.
        if (result.Winner is null || result.Validation is null ||
            (result.Outcome != "validated" && result.Outcome != "validation-held") ||
            !IsConsistentMeasurement(result.Validation) ||
            result.Search.Count == 0 || result.Search.Count > 6 ||
            result.Search.Select(measured => measured.Candidate).Distinct().Count() != result.Search.Count ||
            result.Search.Any(measured => !IsConsistentMeasurement(measured.Measurement)) ||
            (result.Outcome == "validated") !=
                BarcodeFieldExperiment.Passes(result.Validation, fieldId))
            throw new InvalidDataException("Barcode final verdict is incomplete or inconsistent.");
        // The declared winner must appear exactly once among the search candidates, and its own
        // search measurement must also pass.
        var winner = result.Search.SingleOrDefault(measured => measured.Candidate.Equals(result.Winner)) ??
            throw new InvalidDataException("Barcode final verdict has no successful frozen search winner.");
        if (!BarcodeFieldExperiment.Passes(winner.Measurement, fieldId))
            throw new InvalidDataException("Barcode final verdict has no successful frozen search winner.");
        cancellationToken.ThrowIfCancellationRequested();
        // Enter and the transaction are taken only after the in-memory checks, so a malformed
        // verdict never holds the store's guard.
        using var guard = Enter(nameof(CompleteBarcodeValidationCore));
        using var transaction = _connection.BeginTransaction();
        RequireLearningExperimentOwner(sessionId, jobId, transaction);
        string reservationId;
        using (var command = _connection.CreateCommand())
        {
            command.Transaction = transaction;
            command.CommandText = @"SELECT reservation_id,candidate_json,result_json FROM learning_barcode_reservations
WHERE session_id=$session AND job_id=$job AND field_id=$field AND evidence_key=$key;";
            command.Parameters.AddWithValue("$session", sessionId);
            command.Parameters.AddWithValue("$job", jobId);
            command.Parameters.AddWithValue("$field", fieldId);
            command.Parameters.AddWithValue("$key", evidenceKey);
            using var reader = command.ExecuteReader();
            // A missing reservation and a winner that differs from the frozen candidate_json both
            // throw, so a verdict cannot be filed against a different candidate.
            if (!reader.Read() ||
                JsonSerializer.Deserialize<BarcodeReadingCandidate>(reader.GetString(1), _json) != result.Winner)
                throw new InvalidDataException("Barcode result does not match its reserved winner.");
            // A stored result_json means this reservation was already completed. The call returns
            // false and writes nothing.
            if (!reader.IsDBNull(2)) return false;
            reservationId = reader.GetString(0);
        }
        // Every search measurement and the validation measurement must be covered by the table
        // pages reserved under this reservation.
        RequireReservedTableCoverage(transaction, reservationId, result.Search.Select(item =>
            item.Measurement).Append(result.Validation));
        // Collects the document IDs frozen as final sources when the reservation was made.
        var finals = new HashSet<string>(StringComparer.Ordinal);
        using (var command = _connection.CreateCommand())
        {
            command.Transaction = transaction;
            command.CommandText =
                @"SELECT document_id FROM learning_barcode_final_sources WHERE reservation_id=$id;";
            command.Parameters.AddWithValue("$id", reservationId);
            using var reader = command.ExecuteReader();
            while (reader.Read()) finals.Add(reader.GetString(0));
        }
        // Document sets of the validation answers and of the winner's search answers, plus the
        // (document, field) cells the winner was measured on.
        var finalAnswers = result.Validation.Answers.Select(answer => answer.DocumentId)
            .ToHashSet(StringComparer.Ordinal);
        var searchAnswers = winner.Measurement.Answers.Select(answer => answer.DocumentId)
            .ToHashSet(StringComparer.Ordinal);
        var searchCells = winner.Measurement.Answers.Select(answer => (answer.DocumentId, answer.FieldId))
            .ToHashSet();
        // The verdict must use at least 4 final documents, and the validation answers must cover
        // exactly those finals. No final may appear among the search answers. DocumentsRead must
        // count both groups: 4 finals and 3 search documents give 7. Every search candidate must
        // be measured on the same cells as the winner, and every final needs an answer for this
        // fieldId.
        if (finals.Count < 4 || !finals.SetEquals(finalAnswers) ||
            finals.Overlaps(searchAnswers) || result.DocumentsRead != finals.Count + searchAnswers.Count ||
            result.Search.Any(measured => !searchCells.SetEquals(measured.Measurement.Answers
                .Select(answer => (answer.DocumentId, answer.FieldId)))) ||
            finals.Any(id => result.Validation.Answers.All(answer =>
                answer.DocumentId != id || answer.FieldId != fieldId)))
            throw new InvalidDataException(
                "Barcode verdict must cover exactly its untouched final documents.");

        using var completion = _connection.CreateCommand();
        completion.Transaction = transaction;
        // The IS NULL condition makes the update apply at most once, so a second completer that
        // reaches this point updates zero rows.
        completion.CommandText = @"UPDATE learning_barcode_reservations SET result_json=$result,completed_at=$at
WHERE reservation_id=$id AND result_json IS NULL;";
        completion.Parameters.AddWithValue("$result", JsonSerializer.Serialize(result, _json));
        completion.Parameters.AddWithValue("$at", DateTimeOffset.UtcNow.ToString("O"));
        completion.Parameters.AddWithValue("$id", reservationId);
        cancellationToken.ThrowIfCancellationRequested();
        // Publishing happens only for a freshly stored "validated" outcome. The callback runs
        // inside this transaction, so whatever it writes commits or rolls back together with the
        // verdict.
        var completed = completion.ExecuteNonQuery() == 1;
        if (completed && result.Outcome == "validated" && publish is not null &&
            publish(transaction))
        {
            // Reuses the completion command to rewrite the stored result with Adopted set to true
            // once publish reports success. The $at parameter stays bound but is unused by this
            // statement.
            completion.Parameters["$result"].Value =
                JsonSerializer.Serialize(result with { Adopted = true }, _json);
            completion.CommandText = @"UPDATE learning_barcode_reservations
SET result_json=$result WHERE reservation_id=$id;";
            completion.ExecuteNonQuery();
        }
        cancellationToken.ThrowIfCancellationRequested();
        // A cancellation just before this point discards both the stored result and any published
        // changes.
        transaction.Commit();
        return completed;
    }

    /// <summary>
    /// The candidate must name a symbology. It is stored as its plain JSON, and supplying table
    /// pages turns this into a table experiment.
    /// </summary>
    internal bool ReserveBarcodeValidation(string sessionId, string jobId, string fieldId,
        string evidenceKey, BarcodeReadingCandidate candidate,
        IReadOnlyList<BarcodeFinalSource> final, CancellationToken cancellationToken = default,
        IReadOnlyDictionary<string, IReadOnlyList<string>>? tablePages = null)
    {
        if (string.IsNullOrWhiteSpace(candidate.Symbology))
            throw new InvalidDataException("A frozen barcode candidate is required.");
        return ReserveScalarReadingValidation(sessionId, jobId, fieldId, evidenceKey,
            JsonSerializer.Serialize(candidate, _json), final, cancellationToken,
            tablePages is not null, tablePages);
    }

    /// <summary>
    /// Limits the pattern to 1–256 non-blank characters. It is stored wrapped with kind
    /// "field-format" so it can be told apart from the other candidate shapes.
    /// </summary>
    internal bool ReserveFormatValidation(string sessionId, string jobId, string fieldId,
        string evidenceKey, FieldFormatCandidate candidate,
        IReadOnlyList<BarcodeFinalSource> final, CancellationToken cancellationToken = default,
        IReadOnlyDictionary<string, IReadOnlyList<string>>? tablePages = null)
    {
        if (string.IsNullOrWhiteSpace(candidate.Pattern) || candidate.Pattern.Length > 256)
            throw new InvalidDataException("A bounded frozen format candidate is required.");
        // Builds the Regex only to reject an invalid pattern before anything is reserved. The
        // constructor throws on bad syntax, and the 100 ms timeout is set on this instance alone.
        _ = new Regex(candidate.Pattern, RegexOptions.CultureInvariant,
            TimeSpan.FromMilliseconds(100));
        return ReserveScalarReadingValidation(sessionId, jobId, fieldId, evidenceKey,
            JsonSerializer.Serialize(new { kind = "field-format", candidate }, _json),
            final, cancellationToken, tablePages is not null, tablePages);
    }

    /// <summary>
    /// A free-text reading instruction. It is stored wrapped with kind "field-instruction" and must
    /// not be blank.
    /// </summary>
    internal bool ReserveInstructionValidation(string sessionId, string jobId,
        string fieldId, string evidenceKey, string candidate,
        IReadOnlyList<BarcodeFinalSource> final, CancellationToken cancellationToken = default,
        IReadOnlyDictionary<string, IReadOnlyList<string>>? tablePages = null)
    {
        if (string.IsNullOrWhiteSpace(candidate))
            throw new InvalidDataException("A frozen reading instruction is required.");
        return ReserveScalarReadingValidation(sessionId, jobId, fieldId, evidenceKey,
            JsonSerializer.Serialize(new
        {
            kind = "field-instruction",
            candidate
        }, _json), final, cancellationToken, tablePages is not null, tablePages);
    }

    /// <summary>
    /// Reserves final validation for a scalar reading recipe, always as a table experiment over the
    /// given pages. Unlike the other Reserve methods, it allows as few as one final source.
    /// </summary>
    internal bool ReserveScalarRecipeValidation(
        string sessionId,
        string jobId,
        string fieldId,
        string evidenceKey,
        ScalarReadingRecipe recipe,
        ScalarRecipeTrialMeasurement training,
        ScalarRecipeTrialMeasurement selection,
        IReadOnlyList<BarcodeFinalSource> final,
        IReadOnlyDictionary<string, IReadOnlyList<string>> pages,
        CancellationToken cancellationToken = default,
        IReadOnlyDictionary<string, ScalarRecipeSourceProof>? sourceControls = null,
        ScalarRecipeScopeBinding? scope = null)
    {
        // Missing source controls become an empty map, so the frozen record always carries a
        // dictionary.
        var record=new ScalarRecipeReservation("narrow-recipe-v1",recipe,training,selection,final)
        {SourceControls=sourceControls??new Dictionary<string, ScalarRecipeSourceProof>(),Scope=scope};
        var json=JsonSerializer.Serialize(record,_json);
        var frozen=JsonSerializer.Deserialize<ScalarRecipeReservation>(json,_json)
            ??throw new InvalidDataException("Frozen recipe unavailable.");
        // Replaces every argument with its deserialized copy, so each check below applies to
        // exactly what will be stored, not to objects the caller could still change.
        recipe=frozen.Recipe;training=frozen.Training;selection=frozen.Selection;final=frozen.Final;
        ScalarRecipeExecutor.Validate(recipe);
        var hash=ScalarRecipeTrial.Hash(recipe);
        var ownedScope=frozen.Scope;
        // A scope binding, if present, must target this job, field and ScalarRecipeAlgorithm and
        // name a type and a layout. Its scope key, field contract and OCR identity must each be 64
        // hex characters.
        if(ownedScope is not null&&(ownedScope.JobId!=jobId||ownedScope.FieldId!=fieldId||
            ownedScope.Algorithm!=ScalarRecipeAlgorithm||string.IsNullOrWhiteSpace(ownedScope.TypeId)||
            string.IsNullOrWhiteSpace(ownedScope.LayoutId)||
            new[]{ownedScope.ScopeKey,ownedScope.FieldContract,ownedScope.OcrIdentity}
                .Any(s=>s.Length!=64||!s.All(Uri.IsHexDigit))))
            throw new InvalidDataException("Recipe scope binding does not match its frozen target.");
        // When source controls are given, there must be one per claimed training answer. Each is
        // keyed by that answer's Original, has passed, and matches the recipe hash, branch and
        // page snapshot.
        if(frozen.SourceControls.Count>0){
            if(frozen.SourceControls.Count!=training.Answers.Count(a=>a.Claimed)||
                training.Answers.Where(a=>a.Claimed).Any(a=>!frozen.SourceControls.TryGetValue(a.Original,out var c)||
                    !c.Passed||c.RecipeHash!=hash||c.Branch!=a.Branch||c.PageSnapshot!=a.PageSnapshot))
                throw new InvalidDataException("Recipe source controls do not cover the frozen construction claims.");
        }
        // Training and selection must both be measured against this exact recipe hash and share a
        // defined objective. Training needs at least 2 answers and must be Safe, and selection
        // must report a win.
        if (training.RecipeHash != hash || selection.RecipeHash != hash ||
            training.Objective != selection.Objective ||
            !Enum.IsDefined(training.Objective) ||
            training.Answers.Count < 2 || !training.Safe || !selection.Wins)
            throw new InvalidDataException(
                "A recipe needs frozen successful construction and selection before final reservation.");
        // Original fingerprints from training and selection must be 64 hex characters and unique
        // ignoring case, and none may reappear as a final fingerprint. This keeps the
        // construction, selection and final cohorts disjoint.
        var used = training.Answers.Concat(selection.Answers).Select(a => a.Original).ToArray();
        // Each recipe branch needs at least one claimed training answer that was right and
        // accepted after the recipe was applied.
        if (used.Any(s => s.Length != 64 || !s.All(char.IsAsciiHexDigit)) ||
            used.Distinct(StringComparer.OrdinalIgnoreCase).Count() != used.Length ||
            final.Any(f => used.Contains(f.SourceFingerprint, StringComparer.OrdinalIgnoreCase)) ||
            recipe.Branches.Any(b => !training.Answers.Any(a => a.Branch == b.Id &&
                a.Claimed && a.AfterRight && a.AfterAccepted)))
            throw new InvalidDataException(
                "Recipe branches require construction support and disjoint original cohorts.");
        // Stores the whole frozen record as the candidate. Passing tableRepair and narrowRecipe as
        // true drops the final minimum from 4 to 1.
        return ReserveScalarReadingValidation(sessionId, jobId, fieldId, evidenceKey,
            JsonSerializer.Serialize(frozen,_json), final, cancellationToken, true, pages, true);
    }

    /// <summary>
    /// Shared reservation path. It returns false, with nothing written, when table finals are
    /// unavailable, when the evidence key is already reserved for the job and field, or when any
    /// final document or fingerprint is already reserved there.
    /// </summary>
    private bool ReserveScalarReadingValidation(
        string sessionId,
        string jobId,
        string fieldId,
        string evidenceKey,
        string candidateJson,
        IReadOnlyList<BarcodeFinalSource> final,
        CancellationToken cancellationToken,
        bool tableRepair = false,
        IReadOnlyDictionary<string, IReadOnlyList<string>>? tablePages = null,
        bool narrowRecipe = false,
        int? finalMinimum = null)
    {
        // Copies the final list once, so the checks and the inserts see the same sources.
        var flattened = final.ToArray();
        // Freezes the table pages for the final document IDs. This happens before the
        // table-experiment check and outside the transaction.
        IReadOnlyDictionary<string, IReadOnlyList<string>>? tableCopy =
            tablePages is null ? null : FreezeTableFinalPages(
                flattened.Select(x => x.DocumentId), tablePages);
        if (tableCopy is not null && !tableRepair)
            throw new InvalidDataException("Table page reservations require a table experiment.");
        // Final sources need non-blank document IDs and 64-hex fingerprints, unique by ordinal ID
        // and by case-insensitive fingerprint. At least finalMinimum are required, or else 1 for a
        // narrow recipe and 4 otherwise.
        if (string.IsNullOrWhiteSpace(fieldId) || string.IsNullOrWhiteSpace(evidenceKey) ||
            flattened.Length < (finalMinimum ?? (narrowRecipe ? 1 : 4)) || flattened.Any(source =>
                string.IsNullOrWhiteSpace(source.DocumentId) ||
                source.SourceFingerprint?.Length != 64 ||
                !source.SourceFingerprint.All(char.IsAsciiHexDigit)) ||
            flattened.Select(source => source.DocumentId)
                .Distinct(StringComparer.Ordinal).Count() != flattened.Length ||
            flattened.Select(source => source.SourceFingerprint)
                .Distinct(StringComparer.OrdinalIgnoreCase).Count() != flattened.Length)
            throw new InvalidDataException(
                "Barcode validation requires a frozen candidate and distinct original final sources.");
        cancellationToken.ThrowIfCancellationRequested();
        using var guard = Enter(nameof(ReserveScalarReadingValidation));
        using var transaction = _connection.BeginTransaction();
        RequireLearningExperimentOwner(sessionId, jobId, transaction);
        // A table experiment without frozen pages is refused once the job has any table validation
        // documents. With frozen pages, it needs every earlier table final reconciled and these
        // pages available.
        if (tableRepair)
        {
            using var availability = _connection.CreateCommand();
            availability.Transaction = transaction;
            availability.CommandText =
                "SELECT 1 FROM learning_table_validation_documents WHERE job_id=$job LIMIT 1;";
            availability.Parameters.AddWithValue("$job", jobId);
            if (tableCopy is null
                ? availability.ExecuteScalar() is not null
                : HasUnreconciledTableFinals(jobId, transaction) ||
                  !TableFinalPagesAvailable(jobId, tableCopy, transaction))
                return false;
        }
        // The evidence-key check ignores the session, so one key can be reserved only once per job
        // and field.
        using (var command = _connection.CreateCommand())
        {
            command.Transaction = transaction;
            command.CommandText =
                @"SELECT 1 FROM learning_barcode_reservations WHERE job_id=$job AND field_id=$field
  AND evidence_key=$key;";
            command.Parameters.AddWithValue("$job", jobId);
            command.Parameters.AddWithValue("$field", fieldId);
            command.Parameters.AddWithValue("$key", evidenceKey);
            if (command.ExecuteScalar() is not null) return false;
        }
        // Checks each source against earlier reservations for the same job and field, matching on
        // either document ID or fingerprint, so a document cannot be reused as a final under a new
        // key.
        foreach (var source in flattened)
        {
            cancellationToken.ThrowIfCancellationRequested();
            using var command = _connection.CreateCommand();
            command.Transaction = transaction;
            command.CommandText = @"SELECT 1 FROM learning_barcode_final_sources WHERE job_id=$job AND field_id=$field
  AND (document_id=$document OR source_fingerprint=$source);";
            command.Parameters.AddWithValue("$job", jobId);
            command.Parameters.AddWithValue("$field", fieldId);
            command.Parameters.AddWithValue("$document", source.DocumentId);
            command.Parameters.AddWithValue("$source", source.SourceFingerprint);
            if (command.ExecuteScalar() is not null) return false;
        }
        // The reservation ID is a new GUID in its 32-character "N" form. Completion later looks up
        // the final sources by this ID.
        var id = Guid.NewGuid().ToString("N");
        using (var command = _connection.CreateCommand())
        {
            command.Transaction = transaction;
            command.CommandText = @"INSERT INTO learning_barcode_reservations(reservation_id,job_id,session_id,field_id,evidence_key,candidate_json,reserved_at)
VALUES($id,$job,$session,$field,$key,$candidate,$at);";
            command.Parameters.AddWithValue("$id", id);
            command.Parameters.AddWithValue("$job", jobId);
            command.Parameters.AddWithValue("$session", sessionId);
            command.Parameters.AddWithValue("$field", fieldId);
            command.Parameters.AddWithValue("$key", evidenceKey);
            command.Parameters.AddWithValue("$candidate", candidateJson);
            command.Parameters.AddWithValue("$at", DateTimeOffset.UtcNow.ToString("O"));
            command.ExecuteNonQuery();
        }
        // Records every final source against the new reservation. CompleteBarcodeValidationCore
        // reads these rows back to decide which documents the verdict must cover.
        foreach (var source in flattened)
        {
            cancellationToken.ThrowIfCancellationRequested();
            using var command = _connection.CreateCommand();
            command.Transaction = transaction;
            command.CommandText = @"INSERT INTO learning_barcode_final_sources(job_id,field_id,document_id,source_fingerprint,reservation_id)
VALUES($job,$field,$document,$source,$id);";
            command.Parameters.AddWithValue("$job", jobId);
            command.Parameters.AddWithValue("$field", fieldId);
            command.Parameters.AddWithValue("$document", source.DocumentId);
            command.Parameters.AddWithValue("$source", source.SourceFingerprint);
            command.Parameters.AddWithValue("$id", id);
            command.ExecuteNonQuery();
        }
        cancellationToken.ThrowIfCancellationRequested();
        // Frozen table pages are stored under the same reservation and transaction, so they commit
        // together with it.
        if (tableCopy is not null)
            InsertTableFinalPages(jobId, id, true, tableCopy, transaction, cancellationToken);
        cancellationToken.ThrowIfCancellationRequested();
        transaction.Commit();
        return true;
    }

    /// <summary>
    /// Appends no commit itself, since the caller owns the transaction. A null or empty removed
    /// list writes nothing.
    /// </summary>
    private void SaveRemovedBoundaryContext(SqliteTransaction transaction, ProcessResult result)
    {
        var removed = result.RemovedBoundaryPages;
        if (removed is null || removed.Count == 0) return;
        // Page numbers still present in some output document. A removed page must not be one of
        // them.
        var visible = result.Documents.SelectMany(document => document.Pages)
            .Select(page => page.Number).ToHashSet();
        // Each removed page needs a unique positive number and must be blank or a break sheet. It
        // also needs a fully qualified source path and a positive source page number.
        if (removed.Select(page => page.Number).Distinct().Count() != removed.Count ||
            removed.Any(page => !(page.Blank || BreakSheetPages.IsSheet(page)) ||
                page.Number <= 0 || visible.Contains(page.Number) ||
                string.IsNullOrWhiteSpace(page.SourcePath) ||
                !Path.IsPathFullyQualified(page.SourcePath) || page.SourcePageNumber <= 0))
            throw new InvalidDataException(
                "Removed boundary context must retain distinct original blank or break-sheet frames.");
        foreach (var page in removed)
        {
            var json = JsonSerializer.Serialize(page, _json);
            using var select = _connection.CreateCommand();
            select.Transaction = transaction;
            select.CommandText = @"SELECT page_json FROM batch_boundary_context
WHERE batch_id=$batch AND page_number=$page;";
            select.Parameters.AddWithValue("$batch", result.BatchId);
            select.Parameters.AddWithValue("$page", page.Number);
            // Re-saving identical JSON for a batch page is skipped, so repeated saves of the same
            // result succeed. Different JSON for an existing page throws, so stored context is
            // never overwritten.
            if (select.ExecuteScalar() is string existing)
            {
                if (existing != json)
                    throw new InvalidDataException("Original boundary context cannot be replaced.");
                continue;
            }
            // Only pages with no stored row for this batch and page number reach the insert.
            using var insert = _connection.CreateCommand();
            insert.Transaction = transaction;
            insert.CommandText = @"INSERT INTO batch_boundary_context(batch_id,page_number,page_json)
VALUES($batch,$page,$json);";
            insert.Parameters.AddWithValue("$batch", result.BatchId);
            insert.Parameters.AddWithValue("$page", page.Number);
            insert.Parameters.AddWithValue("$json", json);
            insert.ExecuteNonQuery();
        }
    }

    /// <summary>
    /// Forwards to CompleteBoundaryDocumentValidationCoreAsync in that method's own argument order,
    /// with null for its two remaining arguments.
    /// </summary>
    internal Task<bool> CompleteBoundaryDocumentValidationAsync(string sessionId, string jobId,
        string evidenceKey, BoundaryReplayConfiguration champion,
        BoundaryExperimentSource source, BoundaryDocumentExperimentResult result,
        CancellationToken token = default)
        => CompleteBoundaryDocumentValidationCoreAsync(jobId, sessionId, evidenceKey,
            champion, result, source, null, null, token);
}
