
/*
 * Works out a vocabulary of document types during fast setup and tries to give one of them to each
 * document group. Headers are surveyed in batches and the candidate names are consolidated into a
 * vocabulary. Each header with a single UniquePrintedType match takes it at once. The rest are
 * asked one by one, or through a few representatives whose agreed answer covers their page-shape
 * group. The borrowed reasoner device, the setup session and its optional pool open in that order
 * and are released in reverse by nested finally blocks. Documents the setup reasoner leaves blank
 * then get a second look from the reader, with one retry for timeouts.
 */
namespace ZaldaRen.DocumentEngine;

internal sealed partial class DocumentPipeline
{
    private sealed partial class FastBootstrapRun
    {
        /// <summary>The setup reasoner reads each document's type; the reader takes the rest.</summary>
        private async Task<(List<string> Vocabulary, string[] Assignments, int Asked)?> AssignDocumentTypesAsync(CancellationToken cancellationToken)
        {
            reportActivity?.Invoke(new PipelineActivity("bootstrap:type-list", "learning", "started", "Finding document types", $"Starting with {groups.Count} representative documents", 0, groups[0].Pages[0].PreviewPath));
            var loading = ProgressStream.Phase("Loading the setup model");
            // Holds the borrowed reasoner device only when the setup reasoner is used; otherwise
            // it stays null, and the outer finally releases it.
            IDisposable? waiting = null;
            if (useSetupReasoner)
                waiting = await pipeline.BorrowReasonerDeviceAsync(cancellationToken).ConfigureAwait(false);
            try
            {
                // Without the setup reasoner no session is opened, so the survey, the
                // consolidation and every later ask fall through to the reader (_semantic).
                FilingAdvisorClient.SetupSchemaSession? typeReasoner = useSetupReasoner
                    ? await FilingAdvisorClient.StartSetupSchemaSessionAsync(cancellationToken, pipeline._semantic.RecordDeviceBorrowerFailure, visualEvidence: false, reasoner: pipeline.Reasoner).ConfigureAwait(false)
                    : null;
                try
                {
                    if (typeReasoner is not null)
                        typeReasoner.Budgets = pipeline._semantic.SetupBudgets;
                    // The width for concurrent type asks. A pool of extra sessions is built only
                    // when this exceeds one and a setup session exists; the pool is seeded with
                    // typeReasoner and its factory opens further sessions for
                    // ReasonerUse.SetupDesign.
                    var typeAsksAtOnce = SetupTypeAsksAtOnce(pipeline._semantic.SetupDesignsAtOnce, typeReasoner is not null && pipeline.Reasoner is not null);
                    var typeSessions = typeAsksAtOnce > 1 && typeReasoner is not null
                        ? new SetupTypeSessions(typeReasoner, cancellationToken => FilingAdvisorClient.StartSetupSchemaSessionAsync(cancellationToken, pipeline._semantic.RecordDeviceBorrowerFailure, visualEvidence: false, reasoner: pipeline.Reasoner, reasonerUse: ReasonerUse.SetupDesign))
                        : null;
                    try
                    {
                        // The width is handed to the session only when a pool exists, so a single
                        // session keeps its own setting.
                        if (typeSessions is not null)
                            typeReasoner!.DesignsAtOnce = typeAsksAtOnce;
                        // The loading phase is closed only after the session and pool are set up,
                        // so it spans their start-up.
                        loading.Dispose();
                        // Three or more documents with the same page shape get one combined question; the rest
                        // keep one question apiece.
                        IReadOnlyList<int>? surveyed = null;
                        // The survey is thinned by page shape only on a fast processor setup with
                        // at least three groups; surveyed then maps each survey position back to
                        // its group index, which LogDocumentTypes relies on for previews.
                        if (typeReasoner?.FastProcessorSetup == true && groups.Count > 2)
                        {
                            surveyed = BootstrapTypeGroups.Plan(Enumerable.Range(0, groups.Count).Select(index => (index, groups[index].Pages[0])).ToArray()).Ask;
                            EngineLog.Write($"Setup type survey on the processor: {surveyed.Count} of {groups.Count} documents represent their page shapes.");
                            // surveyHeaders is replaced by the representatives' headers in plan
                            // order, so from here its positions are survey positions, not group
                            // indexes. For example, with five groups and Ask = [0, 3], the survey
                            // reads two headers, and position 1 means group 3.
                            surveyHeaders = surveyed.Select(index => surveyHeaders[index]).ToArray();
                        }
                        var oneShotProcessor = typeReasoner?.OneShotProcessorSetup == true;
                        // Short classify answers are on for one-shot processor setups unless the
                        // variable is set to "0"; an unset variable or any other value keeps them
                        // on.
                        var shortClassify = oneShotProcessor && Environment.GetEnvironmentVariable("ZALDAREN_LAB_CPU_SHORT_CLASSIFY")?.Trim() != "0";
                        if (oneShotProcessor)
                        {
                            // One-shot setups survey shortened headers; the log line reports their
                            // count and total length.
                            surveyHeaders = surveyHeaders.Select(ProcessorOneShotSetup.SurveyHeader).ToArray();
                            EngineLog.Write($"Setup type survey, one-shot lab: {surveyHeaders.Length} short header(s), {surveyHeaders.Sum(header => header.Length)} character(s).");
                        }
                        // Each batch goes to the session pool when one is present, else to the
                        // single setup session, else to the reader. On a one-shot processor the
                        // local batch size comes from ProcessorOneShotSetup.SurveyBatch.
                        var typed = await BootstrapDocumentTypeSurvey.RunAsync(
                            surveyHeaders,
                            (startIndex, batch, t) => typeSessions is not null
                                ? typeSessions.AskAsync((session, askToken) => session.DiscoverTypesAsync(batch, askToken), t)
                                : typeReasoner is not null
                                    ? typeReasoner.DiscoverTypesAsync(batch, t)
                                    : pipeline._semantic.DiscoverDetailedDocumentTypesFromListAsync(batch, t),
                            (finished, total) => LogDocumentTypes(finished, total, typeReasoner, timer.Elapsed, surveyed, groups[0].Pages[0].PreviewPath),
                            cancellationToken,
                            batchedWidth: typeAsksAtOnce,
                            localBatchSize: oneShotProcessor ? ProcessorOneShotSetup.SurveyBatch : null).ConfigureAwait(false);
                        reportActivity?.Invoke(new PipelineActivity("bootstrap:type-list", "learning", "started", "Organizing document types", "Combining matching names into a clean list", 0, groups[0].Pages[0].PreviewPath));
                        // Consolidation merges the surveyed candidate names through the setup
                        // session when there is one, otherwise through the reader.
                        var groupy = await BootstrapDocumentTypeSurvey.ConsolidateAsync(typed, (candidates, t) => typeReasoner is null ? pipeline._semantic.ConsolidateDocumentTypeVocabularyAsync(candidates, t) : typeReasoner.ConsolidateTypesAsync(candidates, t), cancellationToken).ConfigureAwait(false);
                        // Names that differ only in case collapse to the first spelling, and
                        // Unclassified-style entries are removed; an empty vocabulary ends the
                        // step with null.
                        var vocabulary = groupy.Distinct(StringComparer.OrdinalIgnoreCase).ToList();
                        vocabulary.RemoveAll(IsUnclassifiedBootstrapType);
                        if (vocabulary.Count == 0)
                            return null;
                        // assignments is indexed by group. An entry stays null until it is
                        // matched, asked or settled, and the later checks treat null and blank
                        // alike.
                        var assignments = new string[groups.Count];
                        var unresolved = new List<int>();
                        // Direct matching uses the full headers, not the thinned or shortened
                        // survey headers; a header without a unique match is queued in unresolved
                        // for an ask.
                        for (var index = 0; index < headers.Length; index++)
                        {
                            var unique = UniquePrintedType(vocabulary, headers[index]);
                            if (unique is null)
                                unresolved.Add(index);
                            else
                                assignments[index] = unique;
                        }
                        var assignedDocuments = groups.Count - unresolved.Count;
                        reportActivity?.Invoke(new PipelineActivity("bootstrap:type-assignment", "learning", "started", "Matching documents to types", $"Matched {assignedDocuments} of {groups.Count} documents", 0, groups[0].Pages[0].PreviewPath, StepCompleted: assignedDocuments, StepTotal: groups.Count));
                        // Grouping by page shapes thins the matching turns the same way it thinned the survey:
                        // a group of three or more documents asks one question about its front page, the agreed
                        // name sorts the whole group, and only a short group or a group that disagrees asks per document.
                        IReadOnlyList<BootstrapTypeGroups.Group>? matchingGroups = null;
                        // Grouping runs only when the session supports asking representatives and
                        // more than two documents are unresolved. unresolved becomes the plan's
                        // Ask list, which holds the representatives plus any documents in no group
                        // of three or more; the groups' Others wait for their group's answer.
                        if (typeReasoner?.AsksTypeOfRepresentatives == true && unresolved.Count > 2)
                        {
                            var matching = BootstrapTypeGroups.Plan(unresolved.Select(index => (index, groups[index].Pages[0])).ToArray());
                            matchingGroups = matching.Groups;
                            unresolved = matching.Ask.ToList();
                            EngineLog.Write($"Setup type assignment by page shape: {matching.Groups.Count} group(s) of three or more cover {matching.Groups.Sum(group => group.Representatives.Count + group.Others.Count)} document(s); {unresolved.Count} question(s) instead of {matching.Ask.Count + matching.Groups.Sum(group => group.Others.Count)}.");
                        }
                        var typeTally = new SetupTypeTally();
                        // Queued documents are asked in parallel, at the asks-at-once width with
                        // the setup reasoner and at classificationConcurrency with the reader;
                        // each task writes only its own assignments slot.
                        await Parallel.ForEachAsync(unresolved, new ParallelOptions { MaxDegreeOfParallelism = useSetupReasoner ? typeAsksAtOnce : classificationConcurrency, CancellationToken = cancellationToken }, async (index, t) => assignments[index] = await AskDocumentTypeAsync(groups[index].Pages[0], vocabulary, documentIndex: index, sessions: typeSessions, classificationSession: typeReasoner, reason: ProgressReason.BootstrapDocumentType, shortAnswer: shortClassify, cancellationToken: t).ConfigureAwait(false)).ConfigureAwait(false);
                        if (matchingGroups is not null && typeReasoner is not null)
                        {
                            var isolated = new List<int>();
                            foreach (var group in matchingGroups)
                            {
                                // AgreedAnswer works from the representatives' answers alone. With
                                // an agreed name, the group's Others copy it without an ask; on
                                // null, they are queued for individual asks.
                                var agreed = BootstrapTypeGroups.AgreedAnswer(group.Representatives.Select(index => assignments[index]).ToArray());
                                if (agreed is not null)
                                {
                                    foreach (var index in group.Others)
                                        assignments[index] = agreed;
                                    continue;
                                }
                                isolated.AddRange(group.Others);
                            }
                            // Members of disagreeing groups are asked in parallel through the pool
                            // when one exists, otherwise one at a time on the single session.
                            if (typeSessions is not null)
                                await Parallel.ForEachAsync(isolated, new ParallelOptions { MaxDegreeOfParallelism = typeAsksAtOnce, CancellationToken = cancellationToken }, async (index, t) => assignments[index] = await AskDocumentTypeAsync(groups[index].Pages[0], vocabulary, documentIndex: index, sessions: typeSessions, classificationSession: typeReasoner, reason: ProgressReason.BootstrapDocumentType, shortAnswer: shortClassify, cancellationToken: t).ConfigureAwait(false)).ConfigureAwait(false);
                            else
                                foreach (var index in isolated)
                                    assignments[index] = await AskDocumentTypeAsync(groups[index].Pages[0], vocabulary, documentIndex: index, sessions: null, classificationSession: typeReasoner, reason: ProgressReason.BootstrapDocumentType, shortAnswer: shortClassify, cancellationToken: cancellationToken).ConfigureAwait(false);
                            if (isolated.Count > 0)
                                EngineLog.Write($"Setup type assignment by page shape: {isolated.Count} member(s) of disagreeing groups were asked one by one.");
                        }
                        // The reader alone gets no second look, so any document still blank fails
                        // the whole step.
                        if (!useSetupReasoner && assignments.Any(string.IsNullOrWhiteSpace))
                            return null;
                        // The pool, the session and the device are released here, ahead of the
                        // reader's second look; the finally blocks below dispose them again on
                        // every exit path.
                        if (typeSessions is not null)
                            await typeSessions.DisposeAsync().ConfigureAwait(false);
                        if (typeReasoner is not null)
                            EngineLog.Write($"Setup step: document types found and matched in {timer.Elapsed.TotalSeconds} s; reasoner={EngineLogTerm.Word(typeReasoner.DeviceWord)} recipe={EngineLogTerm.Word(typeReasoner.RecipeWord)}.");
                        if (typeReasoner is not null)
                            await typeReasoner.DisposeAsync().ConfigureAwait(false);
                        waiting?.Dispose();
                        // Asked is unresolved.Count, which after page-shape grouping counts the
                        // planned questions and not the group members that copied an agreed answer
                        // or were asked after a disagreement.
                        if (!useSetupReasoner)
                            return (vocabulary, assignments, unresolved.Count);
                        // answered receives the number of abstained documents that remain
                        // Unclassified after the second look; the log line subtracts it from
                        // abstained to count the reader's names. For example, 4 blank documents
                        // and a return of 1 log that the reader named 3 and 1 stays Unclassified.
                        var abstained = assignments.Count(string.IsNullOrWhiteSpace);
                        var answered = 0;
                        if (abstained > 0)
                        {
                            reportActivity?.Invoke(new PipelineActivity("bootstrap:type-assignment", "learning", "started", "Matching documents to types", $"Taking a second look at {abstained} document(s) the setup reasoner could not name", 0, groups[0].Pages[0].PreviewPath));
                            // The second look always goes through the reader, with the full header
                            // and no session.
                            answered = await SettleAbstainedBootstrapTypesAsync(assignments, (index, cancellationToken) => AskDocumentTypeAsync(groups[index].Pages[0], vocabulary, documentIndex: index, sessions: null, classificationSession: null, reason: ProgressReason.BootstrapDocumentType, shortAnswer: false, cancellationToken: cancellationToken), cancellationToken, pipeline._semantic.ReasksTimeoutsOnCard, typeTally).ConfigureAwait(false);
                            EngineLog.Write($"Setup type assignment: the setup reasoner named no type for {abstained} of {groups.Count} document(s); the reader named {abstained - answered}, and {answered} stay Unclassified Document for the operator to name.");
                        }
                        typeTally.WriteLogLine(answered);
                        // The step succeeds only if HasNamedBootstrapType accepts the assignments;
                        // otherwise it returns null.
                        return HasNamedBootstrapType(assignments) ? (vocabulary, assignments, unresolved.Count) : null;
                    }
                    finally
                    {
                        // Disposes the pool on every exit, including the early null return for an
                        // empty vocabulary and any exception.
                        if (typeSessions is not null)
                            await typeSessions.DisposeAsync().ConfigureAwait(false);
                    }
                }
                finally
                {
                    if (typeReasoner is not null)
                        await typeReasoner.DisposeAsync().ConfigureAwait(false);
                }
            }
            finally
            {
                waiting?.Dispose();
            }
        }

        /// <summary>
        /// Asks for one document's type among the vocabulary: through the setup reasoner (a pooled
        /// session, given the whole header, when there is a pool; the short survey header on a
        /// one-shot processor) when one is given, otherwise through the reader. A blank
        /// answer names no type; a failed reasoner ask is logged and answers blank, so the second
        /// look settles the document.
        /// </summary>
        private async Task<string> AskDocumentTypeAsync(
            PageResult page,
            IReadOnlyList<string> vocabulary,
            int documentIndex,
            SetupTypeSessions? sessions,
            FilingAdvisorClient.SetupSchemaSession? classificationSession,
            ProgressReason reason,
            bool shortAnswer,
            CancellationToken cancellationToken)
        {
            // shortAnswer shortens the header for the single-session and reader paths; the pooled
            // path below passes the full header instead.
            var header = shortAnswer ? ProcessorOneShotSetup.SurveyHeader(headers[documentIndex]) : headers[documentIndex];
            // On the reader path, the page's own scope and preview go along, and a null answer
            // becomes blank; exceptions from the reader are not caught here.
            if (classificationSession is null)
                return await pipeline._semantic.ClassifyAmongAsync(header, vocabulary, cancellationToken,
                    semanticScope.ForDocument([page]), [page.PreviewPath]).ConfigureAwait(false) ?? "";
            try
            {
                return (sessions is not null
                    ? await sessions.AskAsync((session, token) => session.ClassifyTypeAsync(headers[documentIndex], vocabulary, token), cancellationToken).ConfigureAwait(false)
                    : await classificationSession.ClassifyTypeAsync(header, vocabulary, cancellationToken).ConfigureAwait(false)) ?? "";
            }
            catch (Exception ex) when (!cancellationToken.IsCancellationRequested)
            {
                // Any failure that comes while this call's token is not cancelled is logged with a
                // one-based document number and becomes a blank answer, which the second look
                // picks up; cancellation still propagates.
                EngineLog.Write($"Setup {EngineLogTerm.Word(reason.ToString())} ask for document {documentIndex + 1} named no type: {EngineLogTerm.Kind(ex)}.");
                return "";
            }
        }

        /// <summary>
        /// Reports the type survey's progress after each batch, with the preview of the batch's last
        /// surveyed document, and logs the survey's time and reasoner once every header is read.
        /// </summary>
        private void LogDocumentTypes(
            int documentsRead,
            int lastIndex,
            FilingAdvisorClient.SetupSchemaSession? typeReasoner,
            TimeSpan elapsed,
            IReadOnlyList<int>? surveyed,
            string? firstPreview)
        {
            // total counts the survey headers, which may be fewer than the groups once the survey
            // has been thinned.
            var total = surveyHeaders.Length;
            // lastIndex is used as a survey position: surveyed maps it to a group index when the
            // survey was thinned, and the first group's preview stands in when that page has none.
            reportActivity?.Invoke(new PipelineActivity("bootstrap:type-list", "learning", "started", "Finding document types",
                $"Compared {documentsRead} of {total} documents", 0,
                groups[surveyed?[lastIndex] ?? lastIndex].Pages[0].PreviewPath ?? firstPreview,
                StepCompleted: documentsRead, StepTotal: total));
            // Time and reasoner are logged once, when the read count reaches the survey length;
            // without a session the reasoner is logged as the reader.
            if (documentsRead >= total)
                EngineLog.Write($"Setup step: {total} header(s) surveyed for their types in {Math.Round(elapsed.TotalSeconds, 1)} s; reasoner={EngineLogTerm.Word(typeReasoner?.DeviceWord ?? "reader")}.");
        }
    }

    /// <summary>
    /// The second look at the documents the setup reasoner left blank: the reader is asked for each
    /// one, and a document it cannot name either is Unclassified. A timed-out ask is asked once more,
    /// unless the vendor card re-asks timeouts itself. Returns how many stay Unclassified.
    /// </summary>
    internal static async Task<int> SettleAbstainedBootstrapTypesAsync(
        string[] assignments,
        Func<int, CancellationToken, Task<string>> ask,
        CancellationToken cancellationToken,
        bool cardReasksTimeouts,
        SetupTypeTally tally)
    {
        // Only null or blank slots are settled; slots that already hold a name are never touched.
        int[] abstained = [.. Enumerable.Range(0, assignments.Length).Where(index => string.IsNullOrWhiteSpace(assignments[index]))];
        tally.Abstained = abstained.Length;
        var timedOut = new List<int>();
        // The first pass asks one document at a time and collects the asks that timed out for a
        // single retry.
        foreach (var index in abstained)
            if (await AskAsync(index).ConfigureAwait(false))
                timedOut.Add(index);
        // When the vendor card re-asks timeouts itself, no retry runs and the tally records the
        // skip; the timed-out documents keep UnclassifiedDocumentType.
        if (timedOut.Count > 0 && cardReasksTimeouts)
            tally.Retry = SetupTypeTally.RetrySkippedVendorCard;
        else if (timedOut.Count > 0)
        {
            tally.Retry = SetupTypeTally.RetryRan;
            foreach (var index in timedOut)
            {
                tally.Retried++;
                // A retry that times out again is tallied. One that names a type counts as
                // recovered, and a blank answer leaves the document Unclassified without counting
                // either way.
                if (await AskAsync(index).ConfigureAwait(false))
                    tally.TimedOutAgain++;
                else if (!IsUnclassifiedBootstrapType(assignments[index]))
                    tally.Recovered++;
            }
        }
        // Counts the abstained slots that are still Unclassified. Example: with abstained = [2,
        // 5], document 2 answers a type, and document 5 times out and then answers blank on retry,
        // so 1 is returned.
        return abstained.Count(index => IsUnclassifiedBootstrapType(assignments[index]));

        // One ask; true when it timed out. A blank answer or a failure leaves the document Unclassified.
        async Task<bool> AskAsync(int index)
        {
            // The slot is set to UnclassifiedDocumentType before the ask, so a blank,
            // Unclassified-style or failed answer leaves that value in place.
            assignments[index] = UnclassifiedDocumentType;
            try
            {
                var named = await ask(index, cancellationToken).ConfigureAwait(false);
                if (!string.IsNullOrWhiteSpace(named) && !IsUnclassifiedBootstrapType(named))
                    assignments[index] = named;
                return false;
            }
            catch (Exception ex) when (!cancellationToken.IsCancellationRequested && ex is OperationCanceledException or TimeoutException)
            {
                // An ask counts as timed out only while the caller's token is not cancelled and
                // the exception is an OperationCanceledException or a TimeoutException. A
                // cancelled caller's OperationCanceledException fails both filters and propagates.
                tally.TimedOut++;
                return true;
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                // Any other failure is recorded as handled and is not retried; a TimeoutException
                // that arrives after the caller cancels also lands here.
                tally.Failed++;
                EngineFailureLog.Handled(EngineFailureSite.OpenClassification, ex);
                return false;
            }
        }
    }
}
