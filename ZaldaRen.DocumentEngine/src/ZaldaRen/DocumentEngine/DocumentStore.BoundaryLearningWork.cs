using System.Text.Json;
using Microsoft.Data.Sqlite;

namespace ZaldaRen.DocumentEngine;

/// <summary>
/// Document-grouping learning as one learner of the reading rotation: each step measures the
/// grouping of one multi-page batch the operator confirmed breaks on, and adopts the lesson the
/// measurement proves safe on every confirmed answer.
/// </summary>
internal sealed partial class DocumentStore
{
    /// <summary>
    /// Builds the learner step. Each call picks the first batch not yet tried at the current
    /// evidence revision. It returns null when none is left, and throws the yield exception when
    /// busy.
    /// </summary>
    internal Func<Action<string>, CancellationToken, Task<ReadingLearningOutcome?>> BoundaryLearningWork(
        string sessionId, string jobId, Func<bool> busy,
        Func<IReadOnlyList<PageResult>, CancellationToken, Task<BoundaryImageReading>>? readImages = null,
        Func<string>? readerIdentity = null,
        IDictionary<string, (long Token, DateTime Time, byte[] MD5)>? hashCache = null)
    {
        // A batch is tried once per evidence revision for the lifetime of the returned delegate.
        var attempted = new HashSet<string>(StringComparer.Ordinal);
        // Without a caller's cache, the returned delegate gets its own, kept across its calls and
        // keyed without regard to case.
        hashCache ??= new Dictionary<string, (long, DateTime, byte[])>(StringComparer.OrdinalIgnoreCase);
        return async (report, token) =>
        {
            token.ThrowIfCancellationRequested();
            // The busy check comes before any store access, so yielding costs no database work.
            if (busy()) throw new DedicatedLearningYieldException();
            string? batchId = null;
            string? key = null;
            using (Enter(nameof(BoundaryLearningWork)))
            {
                var revision = ReadSuggestionEvidenceRevision(null, jobId);
                foreach (var candidate in BoundaryLearningBatches(jobId))
                {
                    // The key joins batch and revision, for example "b1@7". Once the revision
                    // moves on, every batch becomes eligible again.
                    var candidateKey = candidate + "@" + revision;
                    if (attempted.Contains(candidateKey)) continue;
                    batchId = candidate;
                    key = candidateKey;
                    break;
                }
            }
            // Every candidate batch has already been tried at this revision.
            if (batchId is null) return null;
            try
            {
                var outcome = await RunBoundaryProfileLearningAsync(batchId, sessionId, jobId, token, busy,
                    readerIdentity ?? (() => ""), readImages!, hashCache, report);
                // A batch is marked tried only after the run finishes. A yield or a cancellation
                // leaves it untried, so it is picked again next time.
                attempted.Add(key!);
                var adopted = outcome.Outcome == "adopted";
                // The step counts as measured only when the experiment's search held at least one
                // entry.
                return new ReadingLearningOutcome(adopted, adopted
                    ? $"Improved document grouping: the new lesson keeps every one of {outcome.CheckedConfirmed} confirmed breaks."
                    : $"Document grouping: {LearningHoldNarration.Explain(outcome.Outcome)} The current grouping is unchanged.", false)
                { Measured = outcome.Experiment.Search.Count > 0 };
            }
            catch (DedicatedLearningYieldException) { throw; }
            catch (OperationCanceledException) when (token.IsCancellationRequested) { throw; }
            catch (Exception ex) when (ex is IOException or InvalidDataException or InvalidOperationException)
            {
                // A failed comparison is still marked as tried, so the same evidence is not retried
                // in a loop.
                attempted.Add(key!);
                // The third outcome flag is set only for an IOException.
                EngineLog.Write($"Document grouping comparison held kind={EngineLogTerm.Kind(ex)}");
                return new ReadingLearningOutcome(false,
                    "Kept the current document grouping; the comparison could not safely finish.", ex is IOException)
                { Measured = false };
            }
        };
    }

    /// <summary>The job's multi-page batches holding confirmed breaks, the most recently confirmed first.</summary>
    private List<string> BoundaryLearningBatches(string jobId)
    {
        using var command = _connection.CreateCommand();
        // Only batches with more than one page and at least one verified observation are listed.
        // Batches confirmed at the same time come in ascending batch id order.
        command.CommandText = """
            SELECT b.batch_id FROM batches b
            JOIN boundary_observations o ON o.job_id=b.job_id AND o.batch_id=b.batch_id AND o.verified_start IS NOT NULL
            WHERE b.job_id=$job AND b.page_count>1
            GROUP BY b.batch_id ORDER BY MAX(o.verified_at) DESC, b.batch_id;
            """;
        command.Parameters.AddWithValue("$job", jobId);
        using var reader = command.ExecuteReader();
        var batches = new List<string>();
        while (reader.Read()) batches.Add(reader.GetString(0));
        return batches;
    }

    /// <summary>
    /// The boundary lessons the operator refused: those whose suggestion was dismissed or never
    /// wanted, or whose decision was dismissed, undone or refused, by lesson id, and the refused
    /// barcode prefixes.
    /// </summary>
    private BoundaryRefusals ReadBoundaryRefusals(SqliteTransaction transaction, string jobId)
    {
        var openings = new List<string>();
        var continuations = new List<string>();
        var prefixes = new List<string>();
        using var command = _connection.CreateCommand();
        command.Transaction = transaction;
        // The left join lets a candidate count through its own status even when it has no
        // decision.
        command.CommandText = """
            SELECT DISTINCT c.kind, c.payload_json FROM suggestion_candidates c
            LEFT JOIN suggestion_decisions d ON d.candidate_id=c.candidate_id
            WHERE c.job_id=$job AND c.kind IN ('boundary-opening','boundary-continuation','boundary-barcode')
              AND (c.status IN ('never','dismissed') OR d.decision IN ('dismiss','undo','never'));
            """;
        command.Parameters.AddWithValue("$job", jobId);
        using var reader = command.ExecuteReader();
        while (reader.Read())
        {
            // Each payload must be valid JSON, or the parse throws.
            using var payload = JsonDocument.Parse(reader.GetString(1));
            var root = payload.RootElement;
            string? Text(string name) => root.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String
                ? value.GetString() : null;
            switch (reader.GetString(0))
            {
                // Opening refusals name the lesson id, falling back to the profile id. A row
                // without a string value for its property adds nothing.
                case "boundary-opening" when (Text("lessonId") ?? Text("profileId")) is { } opening:
                    openings.Add(opening);
                    break;
                case "boundary-continuation" when Text("profileId") is { } continuation:
                    continuations.Add(continuation);
                    break;
                case "boundary-barcode" when Text("valuePrefix") is { } prefix:
                    prefixes.Add(prefix);
                    break;
            }
        }
        return new BoundaryRefusals(openings, continuations, prefixes);
    }

    /// <summary>
    /// Adopts a validated grouping lesson inside the recording transaction: the winner's one
    /// profile change is filed as a suggestion, applied to the job and decided as a self-apply.
    /// Returns the decision id the open work is then regrouped under.
    /// </summary>
    private string AdoptBoundaryLesson(SqliteTransaction transaction, string jobId,
        BoundaryDocumentExperimentResult experiment, BoundaryConfigurationMeasurement comparison)
    {
        // The job is re-read inside the transaction, so the current configuration is built from
        // what is stored now.
        var job = ReadJob(transaction, jobId) ?? throw new InvalidDataException("The job no longer exists.");
        var champion = new BoundaryReplayConfiguration(job.SeparationMode, job.SeparationBarcodeText!,
            job.BoundaryOpeningProfiles ?? [], job.BoundaryContinuationProfiles ?? [],
            BoundaryTuningFor(jobId, transaction));
        var change = BoundaryProfileChange.From(champion, experiment.Winner);
        var kind = change.IsOpening ? "boundary-opening" : "boundary-continuation";
        var payload = change.IsOpening
            ? JsonSerializer.Serialize(new BoundaryOpeningSuggestionPayload(change.Id, change.StoredTerms, change.Support,
                change.ClosesOpenings || change.KeysCopies, change.LessonId, change.KeysCopies ? change.CopyKeyLabel : null), _json)
            : JsonSerializer.Serialize(new BoundaryContinuationSuggestionPayload(change.Id, change.StoredTerms, change.Support,
                change.StoredPair, change.SharedIdentifier), _json);
        // The key is fixed per kind and lesson, so filing the same lesson again upserts the same
        // candidate row.
        var suggestionKey = kind + ":" + change.LessonId;
        UpsertSuggestionCandidate(transaction, jobId, new SuggestionCandidateDraft(suggestionKey, kind,
            change.IsOpening ? "Recognize this recurring first-page layout" : "Recognize this continuation page",
            "Tested against every confirmed document break in this job.", change.Support, 1, null!, null, payload,
            JsonSerializer.Serialize(new { experiment.Validation, comparison }, _json)));
        using var lookup = _connection.CreateCommand();
        lookup.Transaction = transaction;
        lookup.CommandText = "SELECT candidate_id FROM suggestion_candidates WHERE job_id=$job AND suggestion_key=$key;";
        lookup.Parameters.AddWithValue("$job", jobId);
        lookup.Parameters.AddWithValue("$key", suggestionKey);
        // The candidate is re-read after the upsert, because the upsert may have met an existing
        // row with its own status.
        var candidate = ReadSuggestionCandidate(transaction, jobId, (string)lookup.ExecuteScalar()!)
            ?? throw new InvalidDataException("The grouping lesson could not be filed.");
        // A lesson the operator already decided is not applied again here.
        if (candidate.Suggestion.Status != Pending)
            throw new InvalidOperationException("The grouping lesson is no longer pending.");
        // The change is applied, validated and saved before the candidate is marked applied. The
        // decision records the job before and after the change.
        var changed = ApplySuggestionPayload(job, candidate);
        ValidateJob(changed);
        var saved = SaveJobCore(transaction, changed, "suggestion-applied:" + suggestionKey, null);
        // The status update and the decision share one timestamp.
        var at = DateTimeOffset.UtcNow;
        using var update = _connection.CreateCommand();
        update.Transaction = transaction;
        update.CommandText = "UPDATE suggestion_candidates SET status='applied',snoozed_until=NULL,updated_at=$at WHERE candidate_id=$id;";
        update.Parameters.AddWithValue("$at", at.ToString("O"));
        update.Parameters.AddWithValue("$id", candidate.Suggestion.Id);
        update.ExecuteNonQuery();
        return InsertSuggestionDecision(transaction, candidate, saved.SchemaVersion, "self-apply",
            JsonSerializer.Serialize(job, _json), JsonSerializer.Serialize(saved, _json), at);
    }
}
