using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Microsoft.Data.Sqlite;

namespace ZaldaRen.DocumentEngine;

/// <summary>
/// Durable apprenticeship memory that lets ZaldaRen become faster at recognizing
/// a business's patterns. The raw customer document is deliberately not stored: only
/// normalized visual and semantic facts learned through the verification interface.
/// </summary>
internal sealed partial class DocumentStore : IDisposable
{
    // Tuned settings are written for the job on which they were measured, and only ever
    // speak for that job. Nothing here may read another job's tuning — a measurement is
    // a claim about one collection of documents, not about all of them.
    private static BoundaryTuning ReadBoundaryTuning(
        SqliteConnection connection, SqliteTransaction? transaction, string jobId)
    {
        using var command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = """
            SELECT recurring_start_similarity, recurring_start_margin,
                   recurring_continuation_similarity, recurring_continuation_margin,
                   learned_profile_similarity
            FROM job_boundary_tuning
            WHERE job_id = $jobId
            ORDER BY adopted_at DESC
            LIMIT 1;
            """;
        command.Parameters.AddWithValue("$jobId", jobId);
        using var reader = command.ExecuteReader();
        // With no tuning recorded for this job, the product-wide settings apply.
        if (!reader.Read()) return BoundaryTuning.InForce;
        return new BoundaryTuning(
            reader.GetDouble(0), reader.GetDouble(1),
            reader.GetDouble(2), reader.GetDouble(3), reader.GetDouble(4));
    }

    public int BoundaryEvidenceStamp(string jobId)
    {
        using var guard = Enter(nameof(BoundaryEvidenceStamp));
        return BoundaryEvidenceStampUnlocked(jobId);
    }

    private int BoundaryEvidenceStampUnlocked(string jobId)
    {
        using var command = _connection.CreateCommand();
        // The stamp mixes the count of verified starts, the latest verification time and the
        // teaching stamp. Any new or re-verified answer changes it, and AdoptBoundaryTuning uses
        // that change to refuse a candidate measured on older truth.
        command.CommandText = "SELECT COUNT(*), COALESCE(MAX(verified_at), '') || "
            + AiReviewTeachingStamp("$jobId") + """

            FROM boundary_observations
            WHERE job_id = $jobId AND verified_start IS NOT NULL;
            """;
        command.Parameters.AddWithValue("$jobId", jobId);
        using var reader = command.ExecuteReader();
        // A job with no verified starts always stamps 0, so every such job shares one stamp until
        // its first verified break arrives.
        if (!reader.Read() || reader.GetInt32(0) == 0) return 0;
        var hash = new HashCode();
        hash.Add(reader.GetInt32(0));
        hash.Add(reader.GetString(1), StringComparer.Ordinal);
        return hash.ToHashCode();
    }

    /// <summary>Fitness-tested: this job's private history is the lab. Recorded per
    /// job — one business's handwriting must never move another's break bars.</summary>
    public string AdoptBoundaryTuning(string jobId, BoundaryTuning tuning,
        BoundaryReplayReport beaten, BoundaryReplayReport challenger, string summary,
        int? expectedEvidenceStamp = null)
    {
        using var guard = Enter(nameof(AdoptBoundaryTuning));
        // The stamp is compared under the same gate that guards the insert, so no new verified
        // break can slip in between the check and the write. A caller that passes no stamp adopts
        // without this check.
        if (expectedEvidenceStamp is { } expected
            && BoundaryEvidenceStampUnlocked(jobId) != expected)
            throw new InvalidOperationException(
                "Boundary truth changed while this candidate was being judged; it will be measured again before adoption.");
        using var command = _connection.CreateCommand();
        command.CommandText = """
            INSERT INTO job_boundary_tuning (
                job_id, adopted_at, recurring_start_similarity, recurring_start_margin,
                recurring_continuation_similarity, recurring_continuation_margin,
                learned_profile_similarity, labels_measured, fitness_before,
                fitness_after, summary)
            VALUES ($jobId, $at, $startSimilarity, $startMargin,
                $continuationSimilarity, $continuationMargin, $profileSimilarity,
                $measured, $before, $after, $summary);
            """;
        command.Parameters.AddWithValue("$jobId", jobId);
        command.Parameters.AddWithValue("$at", DateTimeOffset.UtcNow.ToString("O"));
        command.Parameters.AddWithValue("$startSimilarity", tuning.RecurringStartSimilarity);
        command.Parameters.AddWithValue("$startMargin", tuning.RecurringStartMargin);
        command.Parameters.AddWithValue("$continuationSimilarity", tuning.RecurringContinuationSimilarity);
        command.Parameters.AddWithValue("$continuationMargin", tuning.RecurringContinuationMargin);
        command.Parameters.AddWithValue("$profileSimilarity", tuning.LearnedProfileSimilarity);
        command.Parameters.AddWithValue("$measured", challenger.Labels);
        command.Parameters.AddWithValue("$before", beaten.Fitness);
        command.Parameters.AddWithValue("$after", challenger.Fitness);
        command.Parameters.AddWithValue("$summary", summary);
        command.ExecuteNonQuery();
        return $"Document break bars moved: right on {challenger.Right}, wrong on {challenger.Wrong} of {challenger.Labels} settled pairs "
               + $"- was right on {beaten.Right}, wrong on {beaten.Wrong} - {summary}";
    }

    /// <summary>The recognition settings this job's learning has moved, for engine
    /// construction. The shipped defaults when no learning has succeeded here: a fresh
    /// business starts from the product's knowledge, not from nothing.</summary>
    public LayoutTuning LayoutTuningFor(string jobId)
    {
        using var guard = Enter(nameof(LayoutTuningFor));
        return LayoutTuningOn(_connection, null, jobId);
    }

    /// <summary>Transaction-scoped reads and writes call these: the store's working
    /// methods already hold the store gate and must not re-enter it, and a promotion's
    /// measurement, rebuild, and record have to share one transaction. The shared gate
    /// is reached through `Update` alone.</summary>
    private static LayoutTuning LayoutTuningOn(SqliteConnection connection,
        SqliteTransaction? transaction, string jobId)
    {
        using var command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = """
            SELECT link_bar, furniture, score_floor, type_floor, margin, consolidate, marks
            FROM job_layout_tuning
            WHERE job_id = $jobId
              AND adopted_at > COALESCE((SELECT MAX(created_at) FROM learning_resets
                  WHERE job_id=$jobId AND scope='document-type' AND origin='reset'), '')
            ORDER BY adopted_at DESC
            LIMIT 1;
            """;
        command.Parameters.AddWithValue("$jobId", jobId);
        using var reader = command.ExecuteReader();
        return reader.Read()
            ? new LayoutTuning(
                reader.GetDouble(0), reader.GetDouble(1), reader.GetDouble(2),
                reader.GetDouble(3), reader.GetDouble(4), reader.GetInt32(5) != 0,
                reader.GetString(6) == "table-aware"
                    ? LayoutMarks.TableAware : LayoutMarks.Shipped)
            : LayoutTuning.InForce;
    }

    public int LayoutEvidenceStamp(string jobId)
    {
        using var guard = Enter(nameof(LayoutEvidenceStamp));
        using var command = _connection.CreateCommand();
        command.CommandText = "SELECT COUNT(*), COALESCE(MAX(verified_at), '') || "
            + AiReviewTeachingStamp("$jobId") + """

            FROM document_type_observations
            WHERE job_id = $jobId AND verified_type IS NOT NULL;
            """;
        command.Parameters.AddWithValue("$jobId", jobId);
        using var reader = command.ExecuteReader();
        // Unlike the boundary stamp, an empty job still hashes its zero count and empty text, so
        // it does not fall back to the literal 0.
        if (!reader.Read()) return 0;
        var hash = new HashCode();
        hash.Add(reader.GetInt32(0));
        hash.Add(reader.GetString(1), StringComparer.Ordinal);
        return hash.ToHashCode();
    }

    /// <summary>
    /// Adopts a winning document-type setting: its row becomes the job's newest in
    /// job_type_tuning, with the answers it was measured on (both slices together, as the session
    /// reports the setting it beat) and the fitness before and after; the narration says what moved.
    /// </summary>
    public string AdoptTypeTuning(string jobId, LearningCandidate candidate, CandidateScore beaten)
    {
        var tuning = candidate.Tuning
            ?? throw new InvalidOperationException("A document type candidate carries the setting it measured.");
        var held = candidate.Validation ?? new CandidateScore(0, 0, 0, 0, 0, 0, 0);
        var answered = candidate.Mining.Answered + held.Answered;
        var right = candidate.Mining.Right + held.Right;
        var wrong = candidate.Mining.Wrong + held.Wrong;
        var labels = answered + candidate.Mining.Declined + held.Declined;
        // Each wrong answer costs four right ones, as the session scores it.
        var fitness = labels == 0 ? 0 : (right - wrong * 4.0) / labels;
        using (var guard = Enter(nameof(AdoptTypeTuning)))
        {
            using var command = _connection.CreateCommand();
            command.CommandText = """
                INSERT INTO job_type_tuning (
                    job_id, adopted_at, examples_needed, stability_share, distinguishing_share, matching_cues_needed,
                    coverage_floor, winning_margin, labels_measured, fitness_before, fitness_after)
                VALUES ($job, $at, $examples, $stability, $distinguishing, $cues,
                    $coverage, $margin, $measured, $before, $after);
                """;
            AddCreditedTuningParameters(command, jobId, tuning);
            command.Parameters.AddWithValue("$at", DateTimeOffset.UtcNow.ToString("O"));
            command.Parameters.AddWithValue("$measured", labels);
            command.Parameters.AddWithValue("$before", beaten.Fitness);
            command.Parameters.AddWithValue("$after", fitness);
            command.ExecuteNonQuery();
        }
        return $"Document types moved: right on {right}, wrong on {wrong} of {labels} answers "
               + $"- was right on {beaten.Right}, wrong on {beaten.Wrong} - {candidate.Summary}";
    }

    /// <summary>
    /// The field-rule learner a session rotates: one timed rule search over the job's fields while
    /// the engine is idle, yielding to foreground work; nothing when no field was searched.
    /// </summary>
    internal Func<Action<string>, CancellationToken, Task<ReadingLearningOutcome?>> FieldRuleLearningWork(
        string jobId, Func<bool> busy) =>
        (report, token) => Task.Run<ReadingLearningOutcome?>(() =>
        {
            if (busy()) return null;
            report("Searching rules for the job's fields");
            var reports = SearchRules(jobId, 60, () => busy() || token.IsCancellationRequested);
            if (reports.Count == 0) return null;
            var answered = reports.Count(item => item.Adopted);
            return new ReadingLearningOutcome(answered > 0,
                $"Rules searched for {reports.Count} field(s); {answered} answered by rules.");
        }, token);

    /// <summary>
    /// The table-repair learner a session rotates: each pass takes the first active type with
    /// untried table evidence and compares a repaired reading. The evidence tried and the
    /// failures held stay with the session.
    /// </summary>
    internal Func<Action<string>, CancellationToken, Task<ReadingLearningOutcome?>> TableRepairLearningWork(
        string sessionId, string jobId,
        Func<IReadOnlyList<PageResult>, DocumentTypeSchema, TableRepairReadingContext, CancellationToken,
            Task<TableRepairExperiment.Reading>> read,
        Func<bool> busy, Func<string>? readerIdentity)
    {
        var attempted = new HashSet<string>(StringComparer.Ordinal);
        var failures = LearnerFailures(sessionId);
        return (report, token) => LearnTableRequirementAsync(sessionId, jobId, busy, read, report, readerIdentity,
            token, attempted, failures);
    }

    /// <summary>
    /// The type evidence a learning session measures settings against: the job's independent
    /// confirmed examples, and as labels each one's document, confirmed type and cue terms.
    /// </summary>
    private (IReadOnlyList<(string DocumentID, string TypeName, HashSet<string> Ids)> Labels,
        IReadOnlyList<DocumentTypeExample> Examples) LearningEvidence(string jobId)
    {
        var examples = DocumentTypeSuggestionEngine.IndependentExamples(
            GetDocumentTypeExamples(jobId, 5000), _json);
        return ([.. examples.Where(example => !string.IsNullOrWhiteSpace(example.VerifiedType))
                .Select(example => (example.DocumentId, example.VerifiedType,
                    DocumentTypeSuggestionEngine.TermsOf(example.FeaturesJson, _json)))
                .Where(label => label.Item3.Count > 0)],
            examples);
    }

    /// <summary>Fitness-tested: recorded per job, affecting only that job. And that
    /// job's layout cache is discarded at once — a reading earned under the old
    /// settings must not outlive the settings that earned it.</summary>
    public string AdoptLayoutTuning(string jobId, LayoutTuning tuning,
        LayoutReplayReport beaten, LayoutReplayReport challenger, string summary)
    {
        using (var guard = Enter(nameof(AdoptLayoutTuning)))
        {
            using var command = _connection.CreateCommand();
            command.CommandText = """
                INSERT INTO job_layout_tuning (
                    job_id, adopted_at, link_bar, furniture, score_floor, type_floor, margin, consolidate, marks,
                    labels_measured, fitness_before, fitness_after, summary)
                VALUES ($jobId, $at, $link, $furniture, $score, $type, $margin, $consolidate, $marks,
                    $measured, $before, $after, $summary);
                """;
            command.Parameters.AddWithValue("$jobId", jobId);
            command.Parameters.AddWithValue("$at", DateTimeOffset.UtcNow.ToString("O"));
            command.Parameters.AddWithValue("$link", tuning.LinkBar);
            command.Parameters.AddWithValue("$furniture", tuning.Furniture);
            command.Parameters.AddWithValue("$score", tuning.ScoreFloor);
            command.Parameters.AddWithValue("$type", tuning.TypeFloor);
            command.Parameters.AddWithValue("$margin", tuning.Margin);
            command.Parameters.AddWithValue(
                "$marks", tuning.Marks == LayoutMarks.TableAware ? "table-aware" : "shipped");
            // Consolidate is stored as an integer flag: 1 unless the value is false, and
            // LayoutTuningOn reads any nonzero value back as true.
            command.Parameters.AddWithValue("$consolidate", tuning.Consolidate != false ? 1 : 0);
            command.Parameters.AddWithValue("$measured", challenger.Labels);
            command.Parameters.AddWithValue("$before", beaten.Fitness);
            command.Parameters.AddWithValue("$after", challenger.Fitness);
            command.Parameters.AddWithValue("$summary", summary);
            command.ExecuteNonQuery();
        }
        // The insert and the cache-key read take the gate separately. The rebuild is queued after
        // the gate is released, so QueueLayoutIndexRebuild runs without it.
        string? rebuildStamp;
        int rebuildCacheRevision;
        using (var guard = Enter(nameof(AdoptLayoutTuning)))
            (rebuildStamp, rebuildCacheRevision) = LayoutCacheKey(jobId);
        // A null stamp means there is no layout cache to rebuild for this job.
        if (rebuildStamp is not null)
            QueueLayoutIndexRebuild(jobId, rebuildStamp, rebuildCacheRevision, forceFull: true);
        return $"Document recognition moved: right on {challenger.Right}, wrong on {challenger.Wrong} of {challenger.Labels} answers "
               + $"- was right on {beaten.Right}, wrong on {beaten.Wrong} - {summary}";
    }

    public LearningStatus StartLearning(
        string jobId,
        Func<string, string, string, CancellationToken, Task<FieldInstructionTrial>>? runTrial = null,
        Func<bool>? busy = null,
        string mode = "manual",
        Func<DocumentResult, DocumentTypeSchema, string, CancellationToken, Task<string>>? readDedicatedField = null,
        Func<DocumentResult, DocumentTypeSchema, CancellationToken, Task<IReadOnlyList<LayoutTableMapper.MappedRow>>>? readDedicatedTable = null,
        Func<IReadOnlyList<PageResult>, DocumentTypeSchema, CancellationToken, Task<BarcodeBlindReading>>? readBarcode = null,
        Func<IReadOnlyList<PageResult>, DocumentTypeSchema, TableRepairReadingContext, CancellationToken, Task<TableRepairExperiment.Reading>>? readTableRepair = null,
        Func<IReadOnlyList<PageResult>, DocumentTypeSchema, CancellationToken, Task<ProductionLearningReading>>? readProduction = null,
        Func<string>? tableReaderIdentity = null,
        Func<IReadOnlyList<PageResult>, CancellationToken, Task<BoundaryImageReading>>? readBoundaryImages = null,
        Func<string>? boundaryReaderIdentity = null,
        Func<LearningRuleRequest, CancellationToken, Task<LearningRuleProposals>>? reasonLearningRules = null,
        LearningResume? resume = null)
    {
        // This lock lets only one start run at a time, and the closing check sits inside it, so no
        // session can begin after admission closes.
        lock (_learningStartGate)
        {
        if (_learningAdmissionClosed)
            throw new InvalidOperationException(EngineText.ProductName
                                                + " is closing; a new learning session cannot start.");
        using var jobUpdate = JobOperations?.EnterUpdateActivity();
        // Pattern learning may sample boundary images on its dedicated CPU. Candidate
        // replay can then use every model reader's suffix. Start it only when no boundary
        // session ledger owns the same sample: both workloads would compete for one CPU.
        StopBoundaryLearningSoon();
        /* Deliberately NO GATE around start or checkpointing. `Status` and
           `SaveLearningCheckpoint` each take the gate briefly themselves; holding it here
           across `_learning.Start` and the worker registration that follows would let a
           worker that finished its bounded trial instantly reach `SaveLearningCheckpoint`
           while this thread is still inside `Start` — a self-deadlock, since this thread
           would be holding the lock that worker is waiting on. */
        var existing = _learning.Status(jobId);
        // A second start for a job that is already learning returns the running session and does
        // not open a new one.
        if (existing is not null && existing.Running) return existing;
        if (!GetLearningEligibility(jobId).CanStart)
            throw new InvalidOperationException(
                "This job needs more confirmed examples before dedicated learning. Open Learning to see your progress.");
        // The session row is created only after the eligibility check, so a refused start leaves
        // no session behind.
        var sessionId = BeginLearningSession(jobId, mode);
        var fieldArea = runTrial is null ? null :
            new LearningLoop.FieldArea(
                () => ProposeFieldInstructions(jobId), runTrial,
                (field, documentType, instruction, trial) =>
                    PromoteFieldInstruction(jobId, field, documentType, instruction, trial), busy ?? (() => false));
        // When dedicated field reading is supplied without production reading, the legacy trial
        // and promotion are replaced by throwing stubs. Field learning can then proceed only
        // through the dedicated held-out experiment.
        if (readDedicatedField is not null && readProduction is null)
            fieldArea = new LearningLoop.FieldArea(
                () => [],
                (_, _, _, _) => throw new InvalidOperationException(
                    "Dedicated learning must use its held-out experiment."),
                (_, _, _, _) => throw new InvalidOperationException(
                    "Dedicated learning must use its measured promotion."),
                busy ?? (() => false))
            {
                Dedicated = DedicatedFields(sessionId, jobId, readDedicatedField, busy ?? (() => false))
            };
        if (readDedicatedTable is not null)
        {
            fieldArea = (fieldArea ?? new LearningLoop.FieldArea(
                () => [],
                (_, _, _, _) => throw new InvalidOperationException("No legacy field trial was requested."),
                (_, _, _, _) => throw new InvalidOperationException("No legacy field promotion was requested."),
                busy ?? (() => false))) with
            {
                Tables = DedicatedTables(sessionId, jobId, readDedicatedTable, busy ?? (() => false))
            };
        }
        // From here fieldArea is always non-null, which the later `fieldArea!` uses rely on. When
        // no barcode reader is supplied, boundary-image learning takes the reading slot in place
        // of scalar learning.
        fieldArea = (fieldArea ?? new LearningLoop.FieldArea(
            () => [],
            (_, _, _, _) => throw new InvalidOperationException("No legacy field trial was requested."),
            (_, _, _, _) => throw new InvalidOperationException("No legacy field promotion was requested."),
            busy ?? (() => false))) with
        {
            Reading = readBarcode is null
                ? BoundaryLearningWork(sessionId, jobId, busy ?? (() => false),
                    readBoundaryImages, boundaryReaderIdentity)
                : ScalarLearningWork(sessionId, jobId, readBarcode, busy ?? (() => false),
                    readProduction, tableReaderIdentity, readBoundaryImages, boundaryReaderIdentity)
        };
        if (readProduction is not null)
        {
            // Production reading takes over field learning: legacy proposals and the dedicated
            // path are cleared, and instruction learning is rotated with whatever reader was
            // already set.
            fieldArea = fieldArea! with
            {
                ReadProposals = () => [],
                Dedicated = null,
                Reading = RotateReadingLearners(
                    InstructionLearningWork(sessionId, jobId, busy ?? (() => false), readProduction,
                        tableReaderIdentity, reasonLearningRules),
                    fieldArea.Reading)
            };
            if (reasonLearningRules is not null)
                fieldArea = fieldArea with
                {
                    Reading = RotateReadingLearners(
                        TableInstructionLearningWork(
                            sessionId, jobId, busy ?? (() => false), readProduction,
                            reasonLearningRules, tableReaderIdentity),
                        fieldArea.Reading)
                };
        }
        // Table repair is rotated after the existing readers, while instruction learners are
        // placed before them.
        if (readTableRepair is not null)
        {
            fieldArea = fieldArea! with
            {
                Reading = RotateReadingLearners(
                    fieldArea.Reading,
                    TableRepairLearningWork(
                        sessionId, jobId, readTableRepair, busy ?? (() => false), tableReaderIdentity))
            };
        }
            // Field-rule learning always joins the rotation, and becomes the only reader when none
            // was set.
            fieldArea = fieldArea! with
            {
                Reading = fieldArea.Reading is null
                    ? FieldRuleLearningWork(jobId, busy ?? (() => false))
                    : RotateReadingLearners(
                        FieldRuleLearningWork(jobId, busy ?? (() => false)), fieldArea.Reading)
            };
            // Failures from any rotated learner are gathered under this session.
            fieldArea = fieldArea with { ReadingFailures = LearnerFailures(sessionId) };
            var operations = JobOperations;
            var started = _learning.Start(
                jobId,
                () => LearningEvidence(jobId), _json,
                fieldArea,
                new LearningLoop.TypeArea(() => TypeTuningFor(jobId), (candidate, beaten) =>
                    AdoptTypeTuning(jobId, candidate, beaten)),
                new LearningLoop.LayoutArea(() => LayoutTuningFor(jobId),
                    (candidate, token) => ReplayLayoutRoute(jobId, candidate, token, false),
                    (tuning, beaten, challenger, summary)
                        => AdoptLayoutTuning(jobId, tuning, beaten, challenger, summary),
                    busy ?? (() => false), () => LayoutEvidenceStamp(jobId)),
                new LearningLoop.BoundaryArea(() => BoundaryTuningFor(jobId),
                    candidate => ReplayBoundaryRoute(jobId, null, candidate),
                    (tuning, beaten, challenger, summary, stamp)
                        => AdoptBoundaryTuning(jobId, tuning, beaten, challenger, summary, stamp),
                    busy ?? (() => false), () => BoundaryEvidenceStamp(jobId)),
                status => SaveLearningCheckpoint(sessionId, status),
                operations is not null ? new Func<IDisposable>(operations.EnterUpdateActivity) : null,
                () => JobDates(jobId), resume) with
                    { FieldFaults = LearnFieldFaults(jobId),
                      Layouts = ReadLearnedLayoutsForStatus(jobId) };
            return started;
        }
    }

    private LearnedLayouts ReadLearnedLayoutsForStatus( string jobId)
    {
        return ReadLearnedLayouts(jobId, false);
    }

}
