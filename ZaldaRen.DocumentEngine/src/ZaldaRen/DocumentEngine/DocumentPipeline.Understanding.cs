/*
 * Turns a batch's prepared pages into understood documents. ProcessPreparedAsync builds one cursor
 * that holds the state shared by every group: the file-to-source map, the page results, the groups
 * and the understood slots. Boundaries are taken from the journal under a key built from the pages
 * and the schema signature, adjusted by the per-source separation policies, and capped. The groups
 * are then understood one at a time, in order. For each group, StartUnderstanding reuses a stored
 * document or understands a blank one, and UnderstandAsync chooses between classifying among
 * configured types and discovery.
 */
using System.Diagnostics;
using ZaldaRen.SemanticReader;

namespace ZaldaRen.DocumentEngine;

// The batch body that turns prepared pages into documents: the session's ProcessPreparedAsync,
// called by ProcessBatchAsync's FinishBatchAsync and UnderstandStreamAsync, and the cursor's
// per-group StartUnderstanding that the surviving closures (.46, Orchestration) call.
internal sealed partial class DocumentPipeline
{
    sealed partial class DocumentSessionContext
    {
        internal async Task<ProcessResult> ProcessPreparedAsync(
            PreparedPageStream preparation,
            IWaveJournal? journal,
            Action<PipelineProgress>? progress,
            StreamedUnderstanding.Pass? pass,
            CancellationToken cancellationToken)
        {
            var run = RunContext;
            // Sources are keyed by full path, ignoring case. The loop stops at the shorter of the
            // two lists: with 3 files and 2 sources, only the first two files get entries. Null
            // sources are skipped, and a repeated path keeps its last entry.
            var sources = new Dictionary<string, (string, string, bool?)>(StringComparer.OrdinalIgnoreCase);
            for (int index = 0; index < run.files.Length && index < run.fileSources.Count; index++)
                if (run.fileSources[index] is { } source)
                    sources[Path.GetFullPath(run.files[index])] = (source.Separation!, source.Kind!, source.Arrival);
            // inputByPreview keeps only the first prepared page for each preview path, so pages
            // sharing a preview collapse to one entry.
            var cursor = new PreparedStreamCursor
            {
                RunScope = this,
                preparation = preparation,
                progress = progress,
                cancellationToken = cancellationToken,
                journal = journal,
                sourceByFile = sources,
                separationPolicies = run.boundaryTuning?.SourceSeparationPolicies ?? new Dictionary<string, string>(),
                inputByPreview = preparation.Pages.GroupBy(item => item.Page.PreviewPath).ToDictionary(item => item.Key, item => item.First()),
                understandingProgress = new UnderstandingProgressCounter(),
                namedBootstrapTypes = new HashSet<string>(StringComparer.OrdinalIgnoreCase),
                setupSchemaDecisions = [],
                understandingTimer = new Stopwatch(),
                understandingStages = EngineHostDefaults.UnderstandingStages,
            };
            // Page results must exist before the stream key and the grouping below, since both
            // read them.
            cursor.pageResults = [.. preparation.Pages.Select(cursor.ToPageResult2)];

            // Boundaries a run already decided for these very pages are taken from the journal.
            var boundaryTimer = Stopwatch.StartNew();
            // The stream key combines every page's wave key with the schema signature, so the
            // journal lookup is tied to both the pages and the schema.
            cursor.streamKey = WaveKeys.Stream(cursor.pageResults.Select(cursor.BuildPageWaveKey), schemaSignature);
            // With no journal, null decisions are passed to the detector.
            var decisions = journal?.Boundaries(cursor.streamKey);
            var groups = DocumentBoundaryDetector.Group(
                cursor.pageResults, decisions, run.separationMode, run.separationBarcodeText,
                run.boundaryOpeningProfiles, run.boundaryContinuationProfiles, run.boundaryTuning);
            // Per-source separation policies run after detection. They are an empty map when the
            // run has no boundary tuning.
            cursor.groups = SourceSeparationPolicy.Apply(groups, cursor.separationPolicies);
            boundaryTimer.Stop();
            // With a cap of 2 and 5 groups, only the first two are understood and returned.
            // cursor.groups still holds all five.
            cursor.groupsToUnderstand = run.maxDocumentsToUnderstand is int most ? [.. cursor.groups.Take(most)] : cursor.groups;
            // The streamed pass and any speculative reads are narrowed to the same capped groups,
            // so work for groups past the cap is not kept.
            pass?.Settle(cursor.groupsToUnderstand, [.. cursor.groupsToUnderstand.Select(cursor.BuildDocumentWaveKey)]);
            speculativeUnderstanding?.RetainOnly(cursor.groupsToUnderstand);

            // There is one slot per group, filled by index. Slots of groups skipped by a stop stay
            // null and are dropped when the documents are collected.
            cursor.understood = new DocumentResult?[cursor.groupsToUnderstand.Count];
            cursor.understandingTimer.Start();
            // Groups are awaited one after another. The stop is checked only before a group
            // starts, so a group already begun finishes.
            for (int index = 0; index < cursor.groupsToUnderstand.Count; index++)
            {
                // A stop before the next document leaves the groups not yet begun out of this run.
                if (run.stopBeforeNextDocument.IsCancellationRequested)
                    break;
                await cursor.UnderstandGroupAsync(index, cancellationToken);
            }
            cursor.understandingTimer.Stop();

            var documents = cursor.understood.Where(document => document is not null).Select(document => document!).ToList();
            // The three leading zeros leave the preparation stages to the preparation's own
            // timings. ExtractedPages counts only the pages of documents that were kept.
            var timings = PipelineTimings.Combine(preparation.Timings, new PipelineTimings(
                0, 0, 0, boundaryTimer.Elapsed.TotalMilliseconds, cursor.understandingTimer.Elapsed.TotalMilliseconds, totalTimer.Elapsed.TotalMilliseconds,
                ExtractedPages: documents.Sum(document => document.Pages.Count), ReadDocuments: documents.Count));
            return new ProcessResult(preparation.BatchId, preparation.StartedAt, DateTimeOffset.UtcNow, documents, preparation.Warnings, timings);
        }
    }

    sealed partial class PreparedStreamCursor
    {
        /// <summary>
        /// Writes its result into the group's slot in understood and reports completion, whether
        /// the document was loaded, understood or kept unread after a failure.
        /// </summary>
        internal async Task StartUnderstanding(
            int groupIndex,
            CancellationToken token,
            HomogeneousUnderstandingWaves<PreparedDiscoveryClassificationState, SemanticDiscoveryResult>? waves)
        {
            var group = groupsToUnderstand[groupIndex];
            var scope = new GroupContext
            {
                groupIndex = groupIndex,
                cancellationToken = token,
                extractionTimer = Stopwatch.StartNew(),
                sourceName = GetSourceName(group.Pages[0]),
                group = group,
                Cursor = this,
            };
            // The same group key is used to load a stored document and to record a newly
            // understood one.
            scope.groupKey = BuildDocumentWaveKey(group);
            understandingProgress.Observe(scope.ReportUnderstandingProgress);
            // A document already stored under this key is used as is. It is neither understood
            // again nor recorded again.
            var document = LoadUnderstoodDocument(scope.groupKey);
            if (document is null)
            {
                // The blank document, built with no assignments, is both the base for
                // understanding and the fallback kept when understanding fails.
                var blank = new GroupDocumentFactory { assignmentByIndex = [], Understanding = this }.CreateGroupDocument(group, groupIndex);
                try
                {
                    document = await UnderstandAsync(scope, blank, token);
                    scope.RecordPhase("understood");
                }
                catch (Exception error) when (error is not OperationCanceledException)
                {
                    // A group that could not be understood is kept, unread, for review.
                    EngineLog.Write($"Document {groupIndex} could not be understood ({EngineLogTerm.Kind(error)}); it is kept for review.");
                    scope.understandingFailed = true;
                    // Cancellation passes through the filter above. Any other error leaves the
                    // blank document flagged for review, with its not-read reason derived from
                    // what made the model unreachable.
                    document = blank with { NeedsReview = true, NotReadReason = DocumentNotReadReason(ModelReachability.WhyUnreachable(error), group.Pages) };
                }
                understood[groupIndex] = document;
                // A group that failed is not checkpointed, so a resumed run reads it again.
                if (!scope.understandingFailed)
                    scope.RecordUnderstoodDocument();
            }
            else
            {
                understood[groupIndex] = document;
            }
            var reporter = new UnderstandingProgressReporter { mine = document, Understanding = scope };
            // Completion is reported for every group, including loaded and failed ones, so the
            // progress counter can account for every group.
            understandingProgress.Complete(document, reporter.ReportProgress);
        }

        // With configured types the group is classified among them and read; without any, the
        // reader discovers the type and fields (an overlap's speculative read is taken first).
        async Task<DocumentResult> UnderstandAsync(GroupContext scope, DocumentResult blank, CancellationToken token)
        {
            var run = RunScope.RunContext;
            var semantic = RunScope.semanticScope.ForDocument(scope.group.Pages);
            // Configured types always win: discovery runs only when the run has none. An unknown
            // type is allowed as the outcome.
            if (run.documentTypes is { Count: > 0 } types)
                return await run.Pipeline.ReclassifyPreparedDocumentAsync(blank, types, token, run.lookups, semantic, typeMayBeUnknown: true);
            // A speculative read matching these pages and this schema signature is used first.
            // When there is none, or it yields null, the document is discovered now.
            var discovery = (RunScope.speculativeUnderstanding is { } overlap
                    ? await overlap.TryTakeAsync(scope.group.Pages, RunScope.schemaSignature, token)
                    : null)
                ?? await RunScope.DiscoverDocument(scope.group.Pages, token);
            var discovered = new DiscoveryContext { discoveryContext = semantic, discoveryPages = scope.group.Pages, discovery = discovery };
            var fields = discovery.Fields.Select(discovered.ToFieldResult).ToList();
            // A blank discovered type keeps the blank document's type and source. With 3 fields
            // and one flagged, or with none at all, NeedsReview is true.
            return blank with
            {
                DocumentType = string.IsNullOrWhiteSpace(discovery.DocumentType) ? blank.DocumentType : discovery.DocumentType,
                DocumentTypeSource = string.IsNullOrWhiteSpace(discovery.DocumentType) ? blank.DocumentTypeSource : "discovery",
                Fields = fields,
                NeedsReview = fields.Count == 0 || fields.Any(field => field.NeedsReview),
                NotReadReason = DocumentNotReadReason(null, scope.group.Pages),
            };
        }
    }

    sealed partial class ExtractionContext
    {
        // The document read the extraction dispatch routes: the fast readers when chosen, else the
        // document model, and the fast readers after all when the model on the processor times out.
        internal async Task<SemanticExtractionResult> ReadSemanticAsync(CancellationToken token)
        {
            var routes = new ExtractionRoutes { token = token, Extraction = this };
            if (useFaster)
                return await routes.ReadFasterPrepared();
            try
            {
                return await routes.ExtractCore();
            }
            catch (Exception error) when (GroupScope.Cursor.RunScope.RunContext.Pipeline.ProcessorModelTimedOut(error, token))
            {
                // Setting useFaster makes every later read in this extraction skip the model. Only
                // errors that ProcessorModelTimedOut accepts reach here; any other error
                // propagates.
                useFaster = true;
                return await ReadWithFastReadersAfterTimeoutAsync(GroupScope.group.Pages.Count, error, routes.ReadFasterPrepared);
            }
        }
    }
}
