using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using ZaldaRen.CloudSemanticProtocol;
using Microsoft.Data.Sqlite;

namespace ZaldaRen.DocumentEngine;

internal sealed partial class DocumentStore : IDisposable
{
    /// <summary>
    /// Adds a confirmed boundary only after proving the running algorithm can
    /// replay the job's originals to that answer. A background or helper path
    /// cannot borrow another algorithm's proof.
    /// </summary>
    public async Task<BoundaryLearningOutcome> RunBoundaryProfileLearningAsync(
        string batchId,
        string sessionId,
        string jobId,
        CancellationToken token,
        Func<bool> busy,
        Func<string> readerIdentity,
        Func<IReadOnlyList<PageResult>, CancellationToken, Task<BoundaryImageReading>> readImages,
        IDictionary<string, (long Token, DateTime Time, byte[] MD5)> hashCache,
        Action<string> report)
    {
        // An image reading is anchored to the replay input that asked for it. A replacement boundary
        // model may freeze another reader, but it must not borrow bytes whose proof no longer exists.
        var frozenReader = readerIdentity?.Invoke();
        // Image readings are checked against this identity and folded into both hash keys, so a
        // null or blank identity is refused whenever images will be read.
        if (readImages is not null && string.IsNullOrWhiteSpace(frozenReader))
        {
            throw new InvalidDataException("Boundary image reading requires a stable reader identity.");
        }
        ThrowIfInterrupted();
        if (!DocumentPipeline.UseBoundaryCascade)
        {
            throw new InvalidOperationException(
                "Windowed semantic boundaries need a matching comparison before adoption.");
        }
        JobDefinition definition;
        string[] learningBatches;
        long revision;
        BoundaryReplayConfiguration champion;
        BoundaryRefusals refusals;
        using (Enter(nameof(RunBoundaryProfileLearningAsync)))
        using (var read = _connection.BeginTransaction())
        {
            RequireLearningExperimentOwner(sessionId, jobId, read);
            definition = ReadJob(read, jobId)
                ?? throw new InvalidDataException("The learning job is unavailable.");
            revision = ReadSuggestionEvidenceRevision(read, jobId);
            // Only a batch that genuinely merges multiple captures is a meaningful case to search.
            // Single-page batches carry no boundary evidence, so searching over them is wasted effort.
            using (var rows = _connection.CreateCommand())
            {
                rows.Transaction = read;
                rows.CommandText =
                    "SELECT batch_id FROM batches WHERE job_id=$job AND page_count>1 ORDER BY batch_id;";
                rows.Parameters.AddWithValue("$job", jobId);
                using (var reader = rows.ExecuteReader())
                {
                    var batches = new List<string>();
                    while (reader.Read()) batches.Add(reader.GetString(0));
                    learningBatches = batches.ToArray();
                }
                champion = new BoundaryReplayConfiguration(
                    definition.SeparationMode,
                    definition.SeparationBarcodeText,
                    definition.BoundaryOpeningProfiles ?? [],
                    definition.BoundaryContinuationProfiles ?? [],
                    // The enclosing transaction is read-only. A scan whose finalization fails must not learn
                    // from a tuning revision that no completed scan could leave behind.
                    BoundaryTuningFor(jobId, read));
                refusals = ReadBoundaryRefusals(read, jobId);
                // Nothing was written in this transaction, so rolling back only releases the read
                // snapshot.
                read.Rollback();
            }
        }
        // The requested batch must be one of the multi-page batches read above. A single-page or
        // foreign batch has no boundary evidence to learn from.
        if (!learningBatches.Contains(batchId, StringComparer.Ordinal))
        {
            throw new InvalidDataException("The learning stream is unavailable.");
        }
        var openingJob = JsonSerializer.Serialize(definition, _json);

        // Every previously retained scan stream supplies evidence. A replay needs only the saved
        // boundaries, surviving comparison images, and measured tuning; none of those need another
        // scan before they can validate the answer. Compare evidence streams only; measuring
        // against a queued follow-up scan would make the proof depend on work that has not
        // happened yet, while its eventual grouping must still inherit this decision.
        var sources = new List<BoundaryExperimentSource>();
        var skippedBatches = 0;
        var skippedConfirmed = 0;
        foreach (var candidate in learningBatches)
        {
            ThrowIfInterrupted();
            BoundaryExperimentSource source;
            try
            {
                // An originals-checkout authority may become unavailable between the batch list
                // read and this stream adapter. That is only a skipped competing batch; it must not
                // discard the relationships, imported pages, or export selection owned by this one.
                source = await ReadBoundaryExperimentSourceAsync(
                    jobId, candidate, token, hashCache);
            }
            catch (RetainedOriginalMissingException missing) when (candidate != batchId)
            {
                skippedBatches++;
                skippedConfirmed += missing.Confirmed;
                // Skipped batches and their confirmed counts are carried into every returned
                // outcome through AcceptBoundaryOutcome.
                EngineLog.Write($$"""Document grouping left out a saved import whose originals are gone batch={{EngineLogTerm.Word(candidate)}} confirmed={{missing.Confirmed}}""");
                continue;
            }
            if (source.KnownMissingContextPages != 0)
            {
                // A missing confirming page changes the local phases of the source stream, so an
                // answer found without it is not the selected scan's answer.
                throw new InvalidDataException("Retained boundary context is incomplete; no lesson was adopted.");
            }
            sources.Add(source);
        }
        var target = sources.Single(source => source.Stream.Id == batchId);
        var checkedConfirmed = sources.Sum(source => source.Stream.ConfirmedStarts.Count);
        // The revision is binding against the replay input. A newly imported competing limit scan
        // cannot reuse a search caused by training on a different corpus.
        var comparisonKey = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(
            JsonSerializer.Serialize(new
            {
                Input = "boundary-comparison-input-v1",
                Job = openingJob,
                Revision = revision,
                Champion = champion,
                Batch = batchId,
                Reader = frozenReader,
                ReadsImages = readImages is not null,
                Sources = sources.Select(source => new { source.PageFingerprints, source.Stream }),
            }, _json))));
        // The short-circuit runs only when a reader identity is present. Without one, the search
        // always runs.
        if (!string.IsNullOrWhiteSpace(frozenReader))
        {
            // Search and result are evidence of different completed attempts. The displayed page can
            // be fresher than its actionable job decision, so a first-attempt fact must not make a
            // later attempt search again before any validation begins.
            using (Enter(nameof(RunBoundaryProfileLearningAsync)))
            using (var guard = _connection.CreateCommand())
            {
                guard.CommandText =
                    "SELECT EXISTS(SELECT 1 FROM learning_session_checkpoints c\n" +
                    "JOIN learning_sessions s ON s.session_id=c.session_id,\n" +
                    "json_each(c.status_json,'$.comparisons') comparison\n" +
                    "WHERE s.job_id=$job AND json_extract(comparison.value,'$.id')=$id\n" +
                    "  AND json_array_length(json_extract(comparison.value,'$.attempts'))>0);";
                guard.Parameters.AddWithValue("$job", jobId);
                guard.Parameters.AddWithValue("$id", $"grouping:{comparisonKey}");
                // A checkpoint for this job that already lists at least one attempt under this key
                // returns without searching. No proposals, images or validation are produced.
                if (Convert.ToInt64(guard.ExecuteScalar()) != 0)
                {
                    ThrowIfInterrupted();
                    return AcceptBoundaryOutcome(new(
                        "search-already-measured",
                        new BoundaryDocumentExperimentResult(
                            "search-already-measured",
                            null,
                            [],
                            null,
                            null,
                            null))
                    { EvidenceKey = comparisonKey });
                }
            }
        }
        var proposals = BoundaryDocumentExperiment.Proposals(
            champion, target, token, refusals);
        if (readImages is not null && proposals.Count > 0)
        {
            for (var index = 0; index < sources.Count; index++)
            {
                ThrowIfInterrupted();
                var source = sources[index];
                var wanted = BoundaryConfigurationReplay.RequiredImagePages(
                    source.Stream, proposals.Prepend(champion)).ToHashSet();
                if (proposals.Any(BoundaryStackView.Measures))
                {
                    wanted.UnionWith(BoundaryConfigurationReplay.RequiredImagePages(
                        BoundaryStackView.Of(source.Stream),
                        proposals.Where(BoundaryStackView.Measures).Prepend(champion)));
                }
                // A source whose candidates need no images is left without image evidence, and no
                // image work is reported for it.
                if (wanted.Count == 0) continue;
                report("Checking page images to improve document grouping");
                var pages = source.Stream.Pages.Where(page => wanted.Contains(page.Number)).ToArray();
                var expected = await BarcodeSourceIdentity.DescribeAsync(pages, token);
                var current = source.Stream.Pages
                    .Select((page, position) => (page.Number, Position: position))
                    .Where(page => wanted.Contains(page.Number))
                    .Select(page => source.PageFingerprints[page.Position]);
                // Fingerprints are compared in page order against those recorded when the source
                // was read. A page edited since then stops the run before any image is read.
                if (!expected.Pages.SequenceEqual(current, StringComparer.Ordinal))
                {
                    throw new InvalidDataException(
                        "Original boundary pages changed before image reading.");
                }
                var reading = await readImages(pages, token);
                ThrowIfInterrupted();
                // A reading is accepted only if it matches the described source and the frozen
                // reader, and covers no page outside the wanted set. Fewer pages than asked for
                // still pass this check.
                if (reading.SourceFingerprint != expected.Document
                    || reading.Evidence.ReaderIdentity != frozenReader
                    || reading.Evidence.Pages.Keys.Any(number => !wanted.Contains(number)))
                {
                    throw new InvalidDataException(
                        "Boundary image evidence changed its source or reader identity.");
                }
                // Sources are records replaced with `with`, so the list entry is overwritten
                // rather than mutated.
                sources[index] = source with
                {
                    Stream = source.Stream with
                    {
                        ImageEvidence = reading.Evidence.Freeze(),
                    },
                };
            }
            // The target is looked up again because the earlier reference still points at the
            // record without image evidence.
            target = sources.Single(source => source.Stream.Id == batchId);
        }
        // The evidence key is versioned separately from the comparison key. It adds refusals,
        // confirmed and source starts, image evidence and new-acquisition pages, so it changes
        // whenever the replayed answer could.
        var evidenceKey = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(
            JsonSerializer.Serialize(new
            {
                Version = 5,
                Job = openingJob,
                Revision = revision,
                Champion = champion,
                Batch = batchId,
                Reader = frozenReader,
                Refusals = refusals,
                Sources = sources.Select(source => new
                {
                    source.Stream.Id,
                    source.PageFingerprints,
                    source.Stream.ConfirmedStarts,
                    source.Stream.SourceStarts,
                    source.Stream.ImageEvidence,
                    Acquisitions = source.Stream.Pages
                        .Where(page => page.BoundaryReasons?.Contains("New acquisition") == true)
                        .Select(page => page.Number)
                        .ToArray(),
                }),
            }, _json))));
        report("Checking a document-grouping improvement against your confirmed examples");
        var experiment = await BoundaryDocumentExperiment.RunAsync(
            champion,
            target,
            // The final documents are reserved for the winner before they are measured.
            (configuration, predictions, learningToken) =>
            {
                ThrowIfInterrupted();
                return Task.FromResult(ReserveBoundaryDocumentValidation(
                    sessionId, jobId, evidenceKey, champion, configuration, target, learningToken));
            },
            token,
            refusals: refusals);
        ThrowIfCanceled();
        // The bare comparison key is returned only when the search held and every trial measured
        // all gaps. Any other result gets the "result:" prefix, so it never matches the
        // "grouping:" checkpoint id the guard looks up.
        var searchKey = experiment is { Outcome: "search-held", Search.Count: > 0 }
            && experiment.Search.All(trial => trial.Measurement.UnmeasuredSemanticGaps == 0
                && trial.Measurement.UnconfirmedGaps == 0)
            ? comparisonKey
            : $"result:{comparisonKey}";
        if (experiment.Validation is null)
        {
            return AcceptBoundaryOutcome(new(experiment.Outcome, experiment)
            { EvidenceKey = searchKey });
        }
        // Only a validated winner is compared over every source stream; adoption requires that
        // comparison to be safe for every confirmed answer.
        var comparison = experiment.Outcome == "validated"
            ? BoundaryConfigurationReplay.MeasureCascade(
                champion, experiment.Winner, [.. sources.Select(source => source.Stream)], token)
            : null;
        var adopt = comparison is not null
            && BoundaryDocumentExperiment.SafeOnEveryAnswer(comparison);
        // Originals stay locked and are fingerprinted again before the lesson is recorded,
        // so the proof cannot drift under the decision.
        List<FileStream> locks = [];
        string? adoptedDecision = null;
        try
        {
            // Each original is opened once. Paths are deduplicated case-insensitively after
            // GetFullPath. FileShare.Read lets other readers in but refuses writers while the lock
            // is held.
            foreach (var path in sources.SelectMany(source => source.Stream.Pages)
                .Select(page => Path.GetFullPath(page.SourcePath))
                .Distinct(StringComparer.OrdinalIgnoreCase))
            {
                ThrowIfCanceled();
                locks.Add(new FileStream(
                    path, FileMode.Open, FileAccess.Read, FileShare.Read));
            }
        }
        catch
        {
            // If any open fails, the handles already taken are released before rethrowing, since
            // the finally below is not reached.
            foreach (var held in locks) held.Dispose();
            throw;
        }
        try
        {
            foreach (var source in sources)
            {
                ThrowIfCanceled();
                // The fingerprints are taken again while the originals are locked, so the lesson
                // is recorded only against bytes identical to those replayed.
                var description = await BarcodeSourceIdentity.DescribeAsync(source.Stream.Pages, token);
                if (!description.Pages.SequenceEqual(source.PageFingerprints, StringComparer.Ordinal))
                    throw new InvalidDataException(
                        "Original boundary evidence changed; no lesson was adopted.");
            }
            var recorded = await CompleteBoundaryDocumentValidationCoreAsync(
                sessionId: sessionId,
                jobId: jobId,
                evidenceKey: evidenceKey,
                champion: champion,
                source: target,
                result: experiment,
                onCompleted: transaction =>
                {
                    // Adoption runs inside the recording transaction callback. It therefore
                    // happens only if this call records the validation.
                    if (adopt)
                    {
                        adoptedDecision = AdoptBoundaryLesson(transaction, jobId, experiment, comparison!);
                    }
                },
                token: token,
                refusals: refusals);
            // Follow-up work is applied only after the record committed with an adopted decision.
            var openWork = recorded && adopt && adoptedDecision is not null
                ? ApplyBoundaryLessonSafely(jobId, adoptedDecision)
                : null;
            // A validation recorded earlier reports "validation-already-recorded". A validated but
            // unsafe winner reports "job-collateral-held". Otherwise the experiment's own outcome
            // is passed through.
            return AcceptBoundaryOutcome(new(
                !recorded ? "validation-already-recorded"
                    : adopt ? "adopted"
                    : experiment.Outcome == "validated" ? "job-collateral-held"
                    : experiment.Outcome,
                experiment,
                comparison)
            { EvidenceKey = searchKey, OpenWork = openWork });
        }
        finally
        {
            foreach (var held in locks) held.Dispose();
        }

        void ThrowIfInterrupted()
        {
            token.ThrowIfCancellationRequested();
            // A busy signal is raised as a cancellation so callers handle it like a cancelled
            // token.
            if (busy()) throw new OperationCanceledException(token);
        }

        // From the experiment onward only real cancellation stops the work. Being busy no longer
        // abandons a measured result or the locking and recording steps.
        void ThrowIfCanceled() => token.ThrowIfCancellationRequested();

        BoundaryLearningOutcome AcceptBoundaryOutcome(BoundaryLearningOutcome outcome) => outcome with
        {
            CheckedConfirmed = checkedConfirmed,
            SkippedBatches = skippedBatches,
            SkippedConfirmed = skippedConfirmed,
        };
    }
}
