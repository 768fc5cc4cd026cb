namespace ZaldaRen.DocumentEngine;

/// <summary>Thread-safe durable engine store. Callers receive immutable JSON-compatible result records.</summary>
internal sealed partial class DocumentStore : IDisposable
{
    /// <summary>Every confirmed document, including those whose retained originals are gone. Fingerprints come
    /// from the work store: a printed number occurs twice on one page and on the final some numbers are not
    /// barcodes at all. <see cref="RetainedOriginalCoverage.LeftOut"/> is stated, never repaired from
    /// what happens to be abandoned.</summary>
    private async System.Threading.Tasks.Task<(IReadOnlyDictionary<string, string> Sources, IReadOnlySet<string> ConfirmedFinals)> ConfirmedBarcodeSourcesAsync(
        DedicatedFieldPlan plan, string jobId, bool includeAllSharedPages, Action checkWork, System.Threading.CancellationToken token,
        bool excludeInstructionFinals = false, RetainedOriginalCoverage? coverage = null)
    {
        // Defaulting here lets every counter below be written without null checks; a caller that
        // passes no record still gets a full pass, it just sees no totals.
        coverage ??= new();
        // A plan without explicit observations is measured on its training, search and validation
        // answers together, in that order.
        var observations = plan.Observations
            ?? plan.Training.Concat(plan.Search).Concat(plan.Validation).ToArray();
        var sources = new Dictionary<string, string>(StringComparer.Ordinal);
        var describedDocuments = new Dictionary<string, BarcodeSourceIdentity.Description>(StringComparer.Ordinal);
        // Final fingerprints match ignoring case while document ids match exactly, so the same
        // fingerprint in two casings counts once.
        var confirmedFinals = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var confirmedDocuments = new HashSet<string>(StringComparer.Ordinal);
        var sharedPages = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var confirmed = new List<DocumentResult>();
        var correctedValues = new Dictionary<string, List<string>>(StringComparer.Ordinal);
        if (excludeInstructionFinals)
        {
            // A retained copy of a document the user has confirmed was not the source he read. Its fence and its
            // values are both withdrawn; remembering them anyway is how a retry learned its own mistakes.
            // The relationship's own value is the shared page, so the same copy is caught through any key if
            // the relationship is what changed.
            using var access = Enter("ReadReadingOriginalsAsync");
            var job = ReadJob(jobId);
            var type = job?.DocumentTypes.Single(documentType =>
                documentType.Id.Equals(plan.DocumentType, StringComparison.OrdinalIgnoreCase))
                ?? throw new InvalidDataException("The learning document type is unavailable.");
            var field = type.Fields.Single(item => item.Id.Equals(plan.Field, StringComparison.Ordinal));
            using (var nonFinalCommand = _connection.CreateCommand())
            {
                nonFinalCommand.CommandText = """
                    SELECT document_id,source_fingerprint FROM learning_barcode_final_sources WHERE job_id=$job AND field_id=$field;
                    """;
                nonFinalCommand.Parameters.AddWithValue("$job", jobId);
                nonFinalCommand.Parameters.AddWithValue("$field", field.Id);
                using (var finalReader = nonFinalCommand.ExecuteReader())
                {
                    while (finalReader.Read())
                    {
                        confirmedDocuments.Add(finalReader.GetString(0));
                        confirmedFinals.Add(finalReader.GetString(1));
                    }
                }
                // The command is reused with new text, so parameters are cleared each time; a
                // stale parameter would otherwise go to the next statement.
                nonFinalCommand.Parameters.Clear();
                // Shared table pages are read only when asked for or when the type has a
                // line-items field. Otherwise no page can promote an answer into the confirmed
                // finals below.
                if (includeAllSharedPages || type.Fields.Any(item => item.Kind.Equals("line-items", StringComparison.OrdinalIgnoreCase)))
                {
                    nonFinalCommand.CommandText = "SELECT page_fingerprint FROM learning_table_final_pages WHERE job_id=$job;";
                    nonFinalCommand.Parameters.AddWithValue("$job", jobId);
                    using var pageReader = nonFinalCommand.ExecuteReader();
                    while (pageReader.Read())
                        sharedPages.Add(pageReader.GetString(0));
                    nonFinalCommand.Parameters.Clear();
                }
                nonFinalCommand.CommandText = """
                    SELECT b.document_json FROM learning_field_validation_documents f
                    LEFT JOIN batch_documents b ON b.job_id=f.job_id AND b.document_id=f.document_id
                    WHERE f.job_id=$job AND f.document_type=$type AND f.field_name=$field;
                    """;
                nonFinalCommand.Parameters.AddWithValue("$job", jobId);
                nonFinalCommand.Parameters.AddWithValue("$type", plan.DocumentType);
                nonFinalCommand.Parameters.AddWithValue("$field", plan.Field);
                using (var documentReader = nonFinalCommand.ExecuteReader())
                {
                    while (documentReader.Read())
                    {
                        var document = documentReader.IsDBNull(0) ? null
                            : System.Text.Json.JsonSerializer.Deserialize<DocumentResult>(documentReader.GetString(0), _json);
                        // The left join gives a null row when the batch no longer holds the
                        // document. That is treated as corrupt history rather than skipped, so a
                        // confirmation is never quietly lost.
                        if (document is null) throw new InvalidDataException("Historical guidance final evidence is unavailable.");
                        confirmed.Add(document);
                        confirmedDocuments.Add(document.Id);
                    }
                }
                nonFinalCommand.Parameters.Clear();
                nonFinalCommand.CommandText = """
                    SELECT verified_value FROM field_value_observations WHERE job_id=$job AND document_id=$document
                      AND field_name=$field COLLATE NOCASE AND verified_at IS NOT NULL AND verified_value IS NOT NULL
                      AND TRIM(verified_value)<>'' AND verification_source IN ($fc,$fv);
                    """;
                // Values are looked up only for documents with missing originals, because only
                // those need a value fence instead of a fingerprint.
                foreach (var gone in confirmed.Where(document => RetainedOriginals.Missing(document.Pages) > 0))
                {
                    nonFinalCommand.Parameters.Clear();
                    nonFinalCommand.Parameters.AddWithValue("$job", jobId);
                    nonFinalCommand.Parameters.AddWithValue("$document", gone.Id);
                    nonFinalCommand.Parameters.AddWithValue("$field", plan.Field);
                    nonFinalCommand.Parameters.AddWithValue("$fc", "field-value-correction");
                    nonFinalCommand.Parameters.AddWithValue("$fv", "field-value-verified");
                    var values = new List<string>();
                    using (var valueReader = nonFinalCommand.ExecuteReader())
                    {
                        while (valueReader.Read())
                            values.Add(valueReader.GetString(0));
                    }
                    // The grouping's own batch may still hold the reading that was abandoned. It carries the
                    // family's membership, which is what names this document's source.
                    var reading = gone.Fields.FirstOrDefault(item => item.FieldId.Equals(plan.Field, StringComparison.OrdinalIgnoreCase));
                    // The abandoned reading is kept next to the verified values, so a copy
                    // carrying either value is caught by the fence.
                    if (reading?.Value is { } readValue && !string.IsNullOrWhiteSpace(readValue))
                        values.Add(readValue);
                    correctedValues[gone.Id] = values;
                }
            }
        }
        // A fence is built only for a gone document that has no retained hash but has at least one
        // known value.
        var spentFinals = new List<SpentFinalFence>();
        foreach (var document in confirmed)
        {
            checkWork();
            ProductionLearningSource.Validate(document.Pages);
            if (RetainedOriginals.Missing(document.Pages) > 0)
            {
                // No fingerprints are retained for a gone document, and a supplier's barcode number need not fit
                // BarcodePage — so the unidentified remainder is counted, never silently repaired.
                var sourceFinal = BarcodeSourceIdentity.FromRetainedHashes(document.Pages);
                if (sourceFinal is not null) confirmedFinals.Add(sourceFinal);
                else
                {
                    coverage.UnidentifiedFinals++;
                    var value = correctedValues.GetValueOrDefault(document.Id) ?? [];
                    // With no value to fence on, the document can only be counted. It is both
                    // unidentified and unfenced.
                    if (value.Count == 0) { coverage.UnfencedFinals++; continue; }
                    spentFinals.Add(new SpentFinalFence(value, RetainedOriginals.PrintedNumbers(document.Pages)));
                }
                // A gone document never reaches ComputeAsync, because its pages cannot be
                // fingerprinted.
                continue;
            }
            confirmedFinals.Add(await BarcodeSourceIdentity.ComputeAsync(document.Pages, token));
        }
        var descriptions = new List<(FieldValueExample Answer, DocumentResult Document)>(observations.Count);
        foreach (var answer in observations)
        {
            checkWork();
            descriptions.Add((answer, ReadDedicatedFieldDocument(jobId, answer.BatchId, answer.DocumentId)
                ?? throw new InvalidDataException("A confirmed original is unavailable for independent selection.")));
        }
        // A printed number shared by two documents is the bureau's mark for its own mistakes, not anyone's
        // information, and must not open another one's confirmation.
        if (spentFinals.Count > 0)
        {
            // Numbers that appear in more than one document, across confirmed and observed ones,
            // are removed from every fence. For example, if fence numbers {A, B} meet common {B},
            // the fence becomes {A}.
            var common = RetainedOriginals.CommonNumbers(
                confirmed.Select(document => (document.Id, document.Pages))
                    .Concat(descriptions.Select(item => (item.Document.Id, item.Document.Pages))));
            if (common.Count > 0)
                spentFinals = [.. spentFinals.Select(fence => fence.Without(common))];
        }
        // This must run after the common numbers are removed: a fence left with no numbers matches
        // by value alone.
        coverage.ValueOnlyFinals = spentFinals.Count(fence => fence.Numbers is null);
        var leftOut = 0;
        foreach (var (answer, document) in descriptions)
        {
            checkWork();
            // Observations whose pages are gone are counted in LeftOut and never enter sources, so
            // Checked plus LeftOut plus FencedByValue covers every observation.
            if (RetainedOriginals.Missing(document.Pages) > 0)
            {
                // Left out of the documents this comparison is measured on. A record whose pages are gone cannot
                // be proven to be any particular final, and cannot be shown — it is left out, and the count says so.
                leftOut++;
                continue;
            }
            // Answers on a confirmed grouping document skip the value fence, because their own
            // value is the confirmed one.
            var grouping = confirmedDocuments.Contains(answer.DocumentId);
            if (!grouping && spentFinals.Any(fence => fence.Matches(document.Pages)))
            {
                // The value is that of the document the user confirmed, but these pages are another copy of it.
                coverage.FencedByValue++;
                continue;
            }
            ProductionLearningSource.Validate(document.Pages);
            // The key is the normalized full path in upper case plus the source page number, in
            // page order. Two answers on the same pages, for example c:\a.pdf pages 1 and 2, share
            // one description and are hashed once.
            var key = System.Text.Json.JsonSerializer.Serialize(document.Pages
                .Select(page => new { file = System.IO.Path.GetFullPath(page.SourcePath).ToUpperInvariant(), source = page.SourcePageNumber }));
            if (!describedDocuments.TryGetValue(key, out var identity))
                describedDocuments[key] = identity = await BarcodeSourceIdentity.DescribeAsync(document.Pages, token);
            // Add throws on a repeated document id, so each observation is expected to name a
            // distinct document.
            sources.Add(answer.DocumentId, identity.Document);
            // An answer on a grouping document, or one touching a shared table page, makes its own
            // source a confirmed final.
            if (grouping || identity.Pages.Any(sharedPages.Contains))
                confirmedFinals.Add(identity.Document);
        }
        checkWork();
        coverage.Checked = sources.Count;
        coverage.LeftOut = leftOut;
        if (leftOut > 0 || coverage.UnidentifiedFinals > 0)
            EngineLog.Write($"Reading comparison left out confirmed answers whose originals are gone count={leftOut} checked={sources.Count} unidentified-finals={coverage.UnidentifiedFinals}"
                + $" fenced-by-value={coverage.FencedByValue} value-only-finals={coverage.ValueOnlyFinals} unfenced-finals={coverage.UnfencedFinals}");
        return (sources, confirmedFinals);
    }

    /// <summary>Measures document grouping for <paramref name="jobId"/> after the user's splits and joins,
    /// and records the run as a learning checkpoint.</summary>
    public async Task<ReadingLearningOutcome?> LearnReadingAfterBoundaryAsync(string jobId)
    {
        // Closing or closed admission returns null without recording anything or scheduling a
        // retry.
        if (_closing || _learningAdmissionClosed) return null;
        if (JobOperations?.HasForegroundOperations == true)
        {
            // Foreground work defers the run by re-requesting it instead of competing with the
            // foreground.
            RequestBoundaryLearning(jobId);
            return null;
        }
        // This check outside the lock is only a fast exit; it is repeated under the gate below.
        if (_learning.AnyActiveWork()) return null;
        var cancellation = new System.Threading.CancellationTokenSource();
        var completion = new TaskCompletionSource();
        string session;
        lock (_learningStartGate)
        {
            // Admission and active work are checked again under the start gate, because either can
            // change between the first check and taking the lock.
            if (_learningAdmissionClosed || _learning.AnyActiveWork()) return null;
            lock (_boundaryLearningRunGate)
            {
                if (_boundaryLearningRun is not null) return null;
                // A session that cannot begin is treated as not admitted, and the run slot stays
                // empty.
                try { session = BeginLearningSession(jobId, "scheduled"); } catch (InvalidOperationException) { return null; }
                _boundaryLearningRun = (completion.Task, cancellation);
                _boundaryLearningSessionId = session;
            }
        }
        _boundaryLearningStarted[jobId] = DateTimeOffset.UtcNow;
        var checkpointStartedAt = DateTimeOffset.UtcNow;
        ReadingLearningOutcome? outcome = null;
        var attempts = 0;
        var attended = 0;
        var paused = false;
        try
        {
            var work = BoundaryLearningWork(session, jobId, () => JobOperations?.HasForegroundOperations == true,
                hashCache: _boundaryLearningHashes.GetOrAdd(jobId, _ => new(StringComparer.OrdinalIgnoreCase)));
            // At most four attempts are made; a null attempt means nothing more to measure.
            for (var order = 0; order < 4; order++)
            {
                // A grouping search is an order of magnitude more work than extraction's, so a run that
                // contained another worker's yield applies the grouping the work already found and returns,
                // rather than bracketing a genuine search every few seconds. New boundary work still starts a
                // fresh run.
                ReadingLearningOutcome? attempt;
                // A yield re-requests the run so the work resumes later. Cancellation only counts
                // as a pause when this run's own token asked for it.
                try { attempt = await work(_ => { }, cancellation.Token); }
                catch (DedicatedLearningYieldException) { paused = true; RequestBoundaryLearning(jobId); break; }
                catch (OperationCanceledException) when (cancellation.IsCancellationRequested) { paused = true; break; }
                if (attempt is null) break;
                // The first applied attempt is kept for good. For example, unapplied, then
                // applied, then unapplied leaves the second attempt.
                if (outcome is null || !outcome.Applied) outcome = attempt;
                attempts += attempt.Measured ? 1 : 0;
                attended += attempt.Applied ? 1 : 0;
                EngineLog.Write($"Document grouping attempt after a boundary answer job={EngineLogTerm.Word(jobId)} applied={attempt.Applied} measured={attempt.Measured}");
            }
        }
        finally
        {
            try
            {
                var checkpointFinishedAt = DateTimeOffset.UtcNow;
                // The checkpoint counts as complete only when the run was not paused and nothing
                // was applied. The unapplied count is attempts minus applied; for example, 3
                // measured and 1 applied gives 2.
                SaveLearningCheckpoint(session, new(jobId, "Document grouping",
                    !paused && attended == 0, false, checkpointStartedAt, checkpointFinishedAt,
                    attempts, attempts - attended, 0, 0, 0, new(0, 0, 0, 0, 0, 0, 0), null, [], [], [],
                    new(0, 0, 0, 0, [], 0, null, null, null, null, null, false),
                    outcome?.Applied == true ? [outcome.Summary] : [],
                    outcome is not null && !outcome.Applied ? [outcome.Summary] : [],
                    outcome?.Summary ?? "Checked document grouping after your splits and joins; nothing new to measure.",
                    false, paused ? "Stopped for other work." : null)
                {
                    Comparisons = outcome?.Comparison is null ? null : [outcome.Comparison]
                });
            }
            catch (InvalidOperationException) { }
            // The run slot is cleared before completion is signalled, so anyone awaiting
            // completion sees the slot free.
            lock (_boundaryLearningRunGate)
            {
                _boundaryLearningRun = null;
                _boundaryLearningSessionId = null;
            }
            completion.TrySetResult();
            // The token source is disposed only after the run is cleared, so no later caller can
            // reach it through the slot.
            cancellation.Dispose();
        }
        BoundaryLearningSoonFinishedForTests?.Invoke(jobId, outcome);
        return outcome;
    }
}
