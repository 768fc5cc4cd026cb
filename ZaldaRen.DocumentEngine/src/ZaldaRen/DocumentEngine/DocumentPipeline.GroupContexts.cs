/*
 * These nested context classes hold the state for one stream, one page group and one extraction
 * pass inside DocumentPipeline, and their instance methods serve as callbacks and predicates.
 * PreparedStreamCursor holds state for the whole stream: page results, groups, the wave journal,
 * the progress callback and timers. A GroupContext points at that cursor. ExtractionContext points
 * at its GroupContext, and the classification, discovery, route and dispatch contexts each hold an
 * ExtractionContext. These reach the pipeline through
 * GroupScope.Cursor.RunScope.RunContext.Pipeline. Every field a method reads must be assigned
 * before that method is invoked.
 */
using ZaldaRen.SemanticReader;
using System.Buffers;
using System.Diagnostics;
using System.IO;
using System.Security.Cryptography;

namespace ZaldaRen.DocumentEngine;

internal sealed partial class DocumentPipeline : IDisposable
{
    /// <summary>
    /// State for understanding one page group, identified by groupIndex, which indexes the cursor's
    /// understood array.
    /// </summary>
    private sealed class GroupContext
    {
        public int groupIndex;
        public CancellationToken cancellationToken;
        public Stopwatch extractionTimer;
        /// <summary>
        /// When trace is non-null, it collects each phase with the milliseconds spent since the
        /// previous recorded phase; traceMark holds the elapsed time of that previous phase.
        /// </summary>
        public List<(string, long)>? trace;
        public long traceMark;
        public string sourceName;
        public PageGroup group;
        public string? groupKey;
        /// <summary>
        /// Becomes true once this group has waited on the cursor's homogeneous assembly semaphore,
        /// so AcquireAssemblyLane never waits twice for the same group.
        /// </summary>
        public bool ownsHomogeneousAssemblyLane;
        public bool understandingFailed;
        public PreparedStreamCursor Cursor;

        /// <summary>
        /// Benchmark runs log the cumulative elapsed time, while the trace stores deltas. For
        /// example, phases recorded at 120 ms and 350 ms with traceMark starting at 0 give entries
        /// of 120 and 230.
        /// </summary>
        internal void RecordPhase(string phase)
        {
            if (Cursor.RunScope.semanticScope.Origin == SemanticExecutionOrigin.Benchmark)
                EngineLog.Write($"Performance document {groupIndex}: phase={EngineLogTerm.Word(phase)}, elapsed_ms={extractionTimer.ElapsedMilliseconds}.");
            if (trace == null)
                return;
            long elapsed = extractionTimer.ElapsedMilliseconds;
            trace.Add((phase, elapsed - traceMark));
            traceMark = elapsed;
        }

        /// <summary>
        /// Builds an "understanding" progress report for this group. The type list merges result
        /// types with the bootstrap-named types, drops blanks, de-duplicates case-insensitively and
        /// sorts. The field count leaves out each "Document type" field.
        /// </summary>
        internal void ReportUnderstandingProgress(UnderstandingProgressSnapshot snapshot)
        {
            IReadOnlyList<DocumentResult> documents = snapshot.Documents;
            Action<PipelineProgress>? progress = Cursor.progress;
            // The snapshot is ignored entirely when nobody listens for progress.
            if (progress == null)
                return;
            progress(new PipelineProgress(
                "understanding",
                snapshot.Completed,
                Cursor.groupsToUnderstand.Count,
                sourceName,
                Cursor.pageResults.Length,
                Cursor.pageResults.Sum(page => page.Barcodes.Count),
                Cursor.groups.Count,
                documents.Select(item => item.DocumentType)
                    .Concat(Cursor.namedBootstrapTypes)
                    .Where(item => !string.IsNullOrWhiteSpace(item))
                    .Distinct(StringComparer.OrdinalIgnoreCase)
                    .OrderBy(item => item, StringComparer.OrdinalIgnoreCase)
                    .ToList(),
                documents.Sum(item => item.Fields.Count(field => !field.Name.Equals("Document type", StringComparison.OrdinalIgnoreCase))),
                documents.Sum(item => item.LineItems.Count),
                Cursor.RunScope.totalTimer.ElapsedMilliseconds,
                Cursor.understandingTimer.ElapsedMilliseconds,
                new PipelineActivity(
                    $"document:{groupIndex}",
                    "document",
                    "started",
                    sourceName,
                    $"Understanding {group.Pages.Count} page{(group.Pages.Count == 1 ? "" : "s")}",
                    group.Pages[0].Number,
                    group.Pages[0].PreviewPath,
                    null, null, null, 0, 0, 0, null, 0, 0L, null, null, null),
                null,
                snapshot.CompletedPageCount,
                false, null, false, null, 0L, 0L));
        }

        /// <summary>
        /// Writes this group's result to the wave journal as a checkpoint. Documents carrying a
        /// NotReadReason are not checkpointed.
        /// </summary>
        internal void RecordUnderstoodDocument()
        {
            // A null groupKey means there is no key to record under; BuildDocumentWaveKey returns
            // null whenever the cursor has no journal.
            if (groupKey == null || Cursor.understood[groupIndex]?.NotReadReason != null)
                return;
            try
            {
                // The null-forgiving access relies on groupKey being non-null only when a journal
                // exists.
                Cursor.journal!.RecordUnderstoodDocument(groupKey, Cursor.understood[groupIndex]);
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                EngineFailureLog.Handled(EngineFailureSite.WaveCheckpoint, ex);
            }
        }

        /// <summary>
        /// Nothing is throttled when the cursor has no lane semaphore. If the wait is cancelled,
        /// WaitAsync throws and the ownership flag stays false.
        /// </summary>
        internal async Task AcquireAssemblyLane()
        {
            if (Cursor.homogeneousAssemblyLanes == null || ownsHomogeneousAssemblyLane)
                return;
            await Cursor.homogeneousAssemblyLanes.WaitAsync(cancellationToken);
            ownsHomogeneousAssemblyLane = true;
        }

        /// <summary>
        /// True when exact numeric recovery evidence for the row can be found on this group's
        /// pages.
        /// </summary>
        internal bool HasExactNumericRecovery(SemanticLineItem row) =>
            ExactNumericRecoveryEvidence(row, group.Pages) is not null;
    }

    private sealed partial class ExtractionContext
    {
        /// <summary>
        /// Type name compared case-insensitively by MatchesKnownType.
        /// </summary>
        public string knownType;
        public IReadOnlyList<DocumentTypeSchema> groupTypes;
        public SemanticWorkContext configuredContext;
        public bool scalarsAllMapped;
        public IReadOnlyList<SemanticLineItem> mappedRows;
        public ExtractionEvidence evidence;
        public ExtractionEvidence tableEvidence;
        public LayoutMatch recognised;
        /// <summary>
        /// When true, ExtractRouted reads directly instead of going through the helper dispatch.
        /// </summary>
        public bool useFaster;
        public SemanticExtractionResult semantic;
        public string finalDocumentId;
        public string documentTypeName;
        public GroupContext GroupScope;

        /// <summary>
        /// Case-insensitive name predicate, suitable as a method group when filtering schemas.
        /// </summary>
        internal bool MatchesKnownType(DocumentTypeSchema schema) =>
            schema.Name.Equals(knownType, StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// Each call builds a fresh dispatch context carrying the token, and times the routed
        /// extraction under the "document-read" stage.
        /// </summary>
        internal Task<SemanticExtractionResult> ReadDocumentTimed(CancellationToken token)
        {
            var dispatch = new ExtractionDispatchContext { Extraction = this, token = token };
            return DocumentStageClock.TimeAsync<SemanticExtractionResult>("document-read", dispatch.ExtractRouted);
        }

        /// <summary>
        /// Reads semantic.Extraction, so it must only run after semantic has been assigned.
        /// </summary>
        internal bool MatchesDocumentType(DocumentTypeSchema schema) =>
            schema.Name.Equals(semantic.Extraction.DocumentType.Value, StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// Asks the semantic client to pick one of the known types or name a new one. It sends
        /// classification text built from the group's pages together with their preview paths.
        /// </summary>
        internal Task<string> ClassifyKnownOrNew(IReadOnlyList<string> known, CancellationToken token) =>
            GroupScope.Cursor.RunScope.RunContext.Pipeline._semantic.ClassifyKnownOrNewOrThrowAsync(
                BuildClassificationText(GroupScope.group.Pages),
                known,
                token,
                configuredContext,
                GroupScope.group.Pages.Select(page => page.PreviewPath).ToArray());

        internal bool IsTableCovered(PageResult page) =>
            tableEvidence.CoveredPageNumbers.Contains(page.Number);

        internal FieldResult RebindLearnedRoute(FieldResult field) =>
            RebindLearnedScalarRouteUse(field, finalDocumentId);

        /// <summary>
        /// Only an unverified "Document type" field is rewritten. The comparison is ordinal, so
        /// "invoice" is replaced by "Invoice", while a verified field keeps its value whatever it
        /// holds.
        /// </summary>
        internal FieldResult ApplyDocumentTypeValue(FieldResult field)
        {
            if (!field.Name.Equals("Document type", StringComparison.OrdinalIgnoreCase) || field.Verified || field.Value.Equals(documentTypeName, StringComparison.Ordinal))
                return field;
            return field with { Value = documentTypeName };
        }
    }

    /// <summary>
    /// Classifies among a candidate list, using classification text that was computed once and
    /// stored here.
    /// </summary>
    private sealed class ClassificationContext
    {
        public string classificationText;
        public SemanticWorkContext classificationContext;
        public ExtractionContext Extraction;

        internal Task<string> ClassifyAmongUnreachable(IReadOnlyList<string> candidates, CancellationToken token) =>
            Extraction.GroupScope.Cursor.RunScope.RunContext.Pipeline._semantic.ClassifyAmongOrThrowUnreachableAsync(
                classificationText,
                candidates,
                token,
                classificationContext,
                Extraction.GroupScope.group.Pages.Select(page => page.PreviewPath).ToArray());
    }

    /// <summary>
    /// Unlike ClassificationContext, this rebuilds the classification text from the pages on every
    /// call and uses the follow-up work context.
    /// </summary>
    private sealed class FollowUpClassificationContext
    {
        public SemanticWorkContext followUpContext;
        public ExtractionContext Extraction;

        internal Task<string> ClassifyFollowUpKnownOrNew(IReadOnlyList<string> known, CancellationToken token) =>
            Extraction.GroupScope.Cursor.RunScope.RunContext.Pipeline._semantic.ClassifyKnownOrNewOrThrowAsync(
                BuildClassificationText(Extraction.GroupScope.group.Pages),
                known,
                token,
                followUpContext,
                Extraction.GroupScope.group.Pages.Select(page => page.PreviewPath).ToArray());
    }

    /// <summary>
    /// State for a discovery pass over a group. It converts discovered fields into field results
    /// and into semantic fields.
    /// </summary>
    private sealed class DiscoveryContext
    {
        public SemanticWorkContext discoveryContext;
        public IReadOnlyList<PageResult> discoveryPages;
        public SemanticDiscoveryResult discovery;
        public List<FieldResult> discoveredFields;
        public bool usedDiscoveryRecovery;
        public ExtractionContext Extraction;

        internal Task<SemanticDiscoveryResult> DiscoverPrepared(CancellationToken token) =>
            Extraction.GroupScope.Cursor.RunScope.RunContext.Pipeline.DiscoverPreparedDocumentAsync(Extraction.GroupScope.group.Pages, token, discoveryContext);

        /// <summary>
        /// Turns one discovered field into a FieldResult by working out its value, evidence pages,
        /// interpretation, confidence, source and review flag.
        /// </summary>
        internal FieldResult ToFieldResult(SemanticDiscoveryField field)
        {
            // A non-blank answer that SaysNothing rejects counts as a placeholder. Its value is
            // emptied and its interpretation gets a warning.
            bool placeholder = SaysNothing(field.Value, 1) && !string.IsNullOrWhiteSpace(field.Value);
            string value = placeholder ? string.Empty : field.Value ?? string.Empty;
            // The evidence search uses the value before date reconciliation, while the barcode
            // match below uses the reconciled value.
            var (pageNumber, evidencePages) = FindEvidenceWithFallback(discoveryPages, field.EvidenceText, new[] { value });
            // Reconciliation may rewrite the value and supplies the interpretation status.
            DateEvidenceResolution resolution = DateEvidenceReconciler.Reconcile(field.Kind, value, discoveryPages, pageNumber, evidencePages, null, null, null);
            value = resolution.Value;
            FieldInterpretation interpretation = resolution.Interpretation;
            if (placeholder)
                interpretation = interpretation with { Status = "warning", Message = "The reader answered with a placeholder instead of a value, so nothing was captured." };
            BarcodePageEvidence? barcode = MatchingBarcode(discoveryPages, value);
            // The confidence ladder is: a barcode match gives 0.9, an empty value gives 0, a
            // warning gives the doubted confidence, and anything else is graded from the grounding
            // evidence.
            double confidence = barcode is not null
                ? 0.9
                : string.IsNullOrWhiteSpace(value)
                    ? 0d
                    : interpretation.Status == "warning"
                        ? DoubtedValueConfidence
                        : GroundedConfidence(discoveryPages, pageNumber, evidencePages, value);
            string source = barcode is not null
                ? "barcode (" + barcode.Barcode.Symbology + ")"
                : placeholder ? NoValueReadSource : "Local document evidence";
            // Review is needed for faster-extraction output, for an empty value, for a value with
            // neither a barcode nor evidence pages, and for any warning.
            bool needsReview = discovery.Engine?.Provider == "ZaldaRen faster extraction"
                || string.IsNullOrWhiteSpace(value)
                || barcode is null && evidencePages.Count == 0
                || interpretation.Status == "warning";
            return new FieldResult(
                field.Name,
                value,
                confidence,
                source,
                needsReview,
                barcode?.PageNumber ?? pageNumber,
                evidencePages,
                interpretation.CanonicalValue,
                interpretation.Status,
                interpretation.Message,
                false,
                barcode?.Barcode,
                null,
                field.Kind,
                null, null, null, null, null, null, null, null, null);
        }

        /// <summary>
        /// Uses the value from discoveredFields only when discovery recovery ran and changed the
        /// value. In that case the evidence text becomes the recovered value itself. Confidence is
        /// fixed at 0.5 either way.
        /// </summary>
        internal SemanticField ToSemanticField(SemanticDiscoveryField field)
        {
            FieldResult? discovered = discoveredFields.FirstOrDefault(value => value.Name == field.Name);
            if (!usedDiscoveryRecovery || discovered is null || discovered.Value == (field.Value ?? string.Empty))
                return new SemanticField(field.Name, field.Value, 0.5, field.EvidenceText, null);
            return new SemanticField(field.Name, discovered.Value, 0.5, discovered.Value, null);
        }
    }

    /// <summary>
    /// Wraps the two extraction entry points so that each can be passed as a parameterless delegate
    /// using the stored token.
    /// </summary>
    private sealed class ExtractionRoutes
    {
        public CancellationToken token;
        public ExtractionContext Extraction;

        internal Task<SemanticExtractionResult> ReadFasterPrepared() =>
            Extraction.GroupScope.Cursor.RunScope.RunContext.Pipeline.ReadFasterPreparedAsync(
                Extraction.GroupScope.group.Pages,
                Extraction.groupTypes,
                Extraction.configuredContext,
                token,
                Extraction.scalarsAllMapped,
                Extraction.mappedRows,
                true,
                false);

        /// <summary>
        /// Sends previews, text and table evidence with regions and completeness, plus per-page
        /// reading context. The single-type flag holds when exactly one type is in play. The last
        /// argument additionally requires a layout source for that one type.
        /// </summary>
        internal Task<SemanticExtractionResult> ExtractCore() =>
            Extraction.GroupScope.Cursor.RunScope.RunContext.Pipeline._semantic.ExtractCoreAsync(
                Extraction.GroupScope.group.Pages.Select(page => page.PreviewPath).ToList(),
                Extraction.groupTypes,
                Extraction.evidence.Text,
                token,
                Extraction.evidence.IsComplete,
                Extraction.groupTypes.Count == 1,
                false,
                Extraction.tableEvidence.Text,
                Extraction.scalarsAllMapped,
                Extraction.mappedRows,
                Extraction.evidence.Regions,
                Extraction.tableEvidence.Regions,
                Extraction.tableEvidence.IsComplete,
                Extraction.configuredContext,
                Extraction.GroupScope.group.Pages.Select(page => EnhancedOcrEvidence.ReadingContext(page, null)).ToArray(),
                Extraction.groupTypes.Count == 1 && LayoutTypeSource(Extraction.recognised, Extraction.groupTypes[0].Name) != null);
    }

    private sealed class ExtractionDispatchContext
    {
        public CancellationToken token;
        public ExtractionContext Extraction;

        /// <summary>
        /// Reads directly when faster extraction is chosen, OCR is "enhanced", or the scalar
        /// partition needs owner execution. Otherwise it goes through HelperDispatch, passing
        /// ReadSemanticAsync as the delegate it receives.
        /// </summary>
        internal Task<SemanticExtractionResult> ExtractRouted() =>
            Extraction.useFaster
            || Extraction.GroupScope.Cursor.RunScope.semanticScope.OcrProfile == "enhanced"
            || SemanticExtractionClient.ConfiguredScalarPartitionRequiresOwnerExecution
                ? Extraction.ReadSemanticAsync(token)
                : Extraction.GroupScope.Cursor.dispatch.ExtractAsync(Extraction.GroupScope.group.Pages, Extraction.groupTypes, Extraction.ReadSemanticAsync, token);
    }

    /// <summary>
    /// Case-insensitive predicate matching schemas against a canonical type name.
    /// </summary>
    private sealed class SchemaMatchContext
    {
        public string canonical;

        internal bool MatchesCanonical(DocumentTypeSchema schema) =>
            schema.Name.Equals(canonical, StringComparison.OrdinalIgnoreCase);
    }

    private sealed class AuthoredOrderContext
    {
        public Dictionary<string, int> authoredOrder;

        /// <summary>
        /// Names missing from the authored order map get -1.
        /// </summary>
        internal int AuthoredIndex(FieldResult field) =>
            authoredOrder.TryGetValue(field.Name, out int index) ? index : -1;
    }

    private sealed partial class PreparedStreamCursor
    {
        /// <summary>
        /// Keyed by full file path. The tuple carries separation, source kind and arrival, which
        /// are copied onto each page.
        /// </summary>
        public IReadOnlyDictionary<string, (string, string, bool?)> sourceByFile;
        public IReadOnlyDictionary<string, string> separationPolicies;
        public Action<PipelineProgress>? progress;
        public PageResult[] pageResults;
        public CancellationToken cancellationToken;
        public IWaveJournal? journal;
        public string streamKey;
        public BoundaryCascadeOutcome cascadeOutcome;
        public Dictionary<string, PreparedPage> inputByPreview;
        public UnderstandingProgressCounter understandingProgress;
        public HashSet<string> namedBootstrapTypes;
        public IReadOnlyList<PageGroup> groupsToUnderstand;
        public IReadOnlyList<PageGroup> groups;
        public Stopwatch understandingTimer;
        public IReadOnlyList<int> bootstrapIndexes;
        public string[] semanticWorkItemKeys;
        public List<SetupSchemaDecisionReceipt> setupSchemaDecisions;
        public DocumentResult[] recoveredBootstrapDocuments;
        public IReadOnlyDictionary<int, string> progressiveTypeAssignments;
        /// <summary>
        /// One slot per group index, filled as groups are understood and read by GroupContext.
        /// </summary>
        public DocumentResult?[] understood;
        public SemaphoreSlim? homogeneousAssemblyLanes;
        public UnderstandingStageHostOptions understandingStages;
        public IReadOnlyDictionary<int, SemanticDiscoveryResult> fastBootstrapDiscoveries;
        public int homogeneousUnitsCompletedLocally;
        public HelperDispatch dispatch;
        public PreparedPageStream preparation;
        public DocumentSessionContext RunScope;
        /// <summary>
        /// These delegate fields are filled lazily with ??= on first use and reused on later calls.
        /// </summary>
        public Func<PageResult, string>? PageKeySelector;
        public Func<int, PageGroup>? GroupSelector;
        public Func<int, string>? WorkItemKeySelector;
        public Action<SetupSchemaDecisionReceipt>? SetupDecisionSink;
        public Action<SetupSchemaDecisionReceipt>? SetupDecisionLogSink;
        public Func<int, IEnumerable<PageResult>>? GroupPagesSelector;
        public Func<int, string>? GroupKeySelector;
        public Func<PageResult, string>? PageSourceSelector;
        public Func<PageResult, string>? PageLabelSelector;

        /// <summary>
        /// Applies source metadata and forces a document boundary at the start of certain sources.
        /// For example, page 1 of a PDF always starts a document, and page 1 of a TIFF does too
        /// when its policy keeps it whole and the separation mode leaves boundaries undecided. Page
        /// 2 of either is left unchanged.
        /// </summary>
        internal PageResult ToPageResult2(PreparedPage item)
        {
            // Looking up by full path lets relative and absolute spellings of the same file match.
            PageResult page = sourceByFile.TryGetValue(Path.GetFullPath(item.SourcePath), out var source)
                ? item.Page with { SourceSeparation = source.Item1, SourceKind = source.Item2, Arrival = source.Item3 }
                : item.Page;
            if (item.SourcePageNumber == 1
                && page.SourceSeparation != null
                && !SeparationMode.DecidesBoundaries(RunScope.RunContext.separationMode, RunScope.RunContext.separationBarcodeText)
                && SourceSeparationPolicy.KeepsWhole(page.SourceSeparation, page.SourceKind, separationPolicies)
                && !Path.GetExtension(item.SourcePath).Equals(".pdf", StringComparison.OrdinalIgnoreCase))
                return page with { StartsNewDocument = true, BoundaryConfidence = 1d, BoundaryReasons = ["Source file begins here"] };
            // Non-first pages, and first pages of non-PDF sources that did not qualify above, keep
            // their existing boundary data.
            if (item.SourcePageNumber != 1 || !Path.GetExtension(item.SourcePath).Equals(".pdf", StringComparison.OrdinalIgnoreCase))
                return page;
            return page with { StartsNewDocument = true, BoundaryConfidence = 1d, BoundaryReasons = ["Source PDF begins here"] };
        }

        /// <summary>
        /// File-per-document mode and PDF sources always keep the source whole. For other sources,
        /// the policy decides, and only when the separation mode does not decide boundaries itself.
        /// A null SourcePath is treated as having no extension.
        /// </summary>
        internal bool KeepsSourceWhole(PageResult first)
        {
            if (SeparationMode.IsFilePerDocument(RunScope.RunContext.separationMode))
                return true;
            if (Path.GetExtension(first.SourcePath ?? "").Equals(".pdf", StringComparison.OrdinalIgnoreCase))
                return true;
            return !SeparationMode.DecidesBoundaries(RunScope.RunContext.separationMode, RunScope.RunContext.separationBarcodeText)
                && SourceSeparationPolicy.KeepsWhole(first.SourceSeparation, first.SourceKind, separationPolicies);
        }

        internal void ReportOrganizing(PipelineActivity activity) =>
            progress?.Invoke(new PipelineProgress("organizing", 0, 1, null, pageResults.Length, 0, 0, null, 0, 0, RunScope.totalTimer.ElapsedMilliseconds, 0L, activity, null, 0, false, null, false, null, 0L, 0L));

        /// <summary>
        /// If the run has no continuation check yet, one is stored on the run context that adopts
        /// the delivered projector. The predicate is true while that adoption has not succeeded.
        /// </summary>
        internal Task<bool> AwaitReaderDownload() =>
            SetupOutageWait.UntilAnsweredAsync<bool>(
                "reader-download",
                RunScope.RunContext.CanContinueAsync ??= new Func<CancellationToken, Task<bool>>(_ => Task.FromResult(RunScope.RunContext.Pipeline._semantic.AdoptDeliveredProjector())),
                installed => !installed,
                cancellationToken);

        /// <summary>
        /// Without a journal no key is produced, so nothing is checkpointed or loaded. The key
        /// combines every page key with the schema signature, so a changed schema yields different
        /// keys.
        /// </summary>
        internal string? BuildDocumentWaveKey(PageGroup group)
        {
            if (journal != null)
                return WaveKeys.Document(group.Pages.Select(PageKeySelector ??= BuildPageWaveKey), RunScope.schemaSignature);
            return null;
        }

        /// <summary>
        /// Every page's PreviewPath must be present in inputByPreview, or the lookup throws.
        /// </summary>
        internal string BuildPageWaveKey(PageResult page)
        {
            PreparedPage prepared = inputByPreview[page.PreviewPath];
            return WaveKeys.Page(WaveKeys.Source(prepared.SourcePath), prepared.SourcePageNumber);
        }

        /// <summary>
        /// Registers a progress observer. Types the activity reports are folded into
        /// namedBootstrapTypes before the same summary that ReportUnderstandingProgress builds is
        /// sent, labelled from the activity.
        /// </summary>
        internal void ObserveUnderstandingProgress(PipelineActivity activity)
        {
            understandingProgress.Observe(snapshot =>
            {
                IReadOnlyList<string>? discoveredTypes = activity.DiscoveredDocumentTypes;
                if (discoveredTypes != null)
                    namedBootstrapTypes.UnionWith(discoveredTypes.Where(name => !string.IsNullOrWhiteSpace(name)));
                IReadOnlyList<DocumentResult> documents = snapshot.Documents;
                progress?.Invoke(new PipelineProgress(
                    "understanding",
                    snapshot.Completed,
                    groupsToUnderstand.Count,
                    activity.Label,
                    pageResults.Length,
                    pageResults.Sum(page => page.Barcodes.Count),
                    groups.Count,
                    documents.Select(item => item.DocumentType)
                        .Concat(namedBootstrapTypes)
                        .Where(item => !string.IsNullOrWhiteSpace(item))
                        .Distinct(StringComparer.OrdinalIgnoreCase)
                        .OrderBy(item => item, StringComparer.OrdinalIgnoreCase)
                        .ToList(),
                    documents.Sum(item => item.Fields.Count(field => !field.Name.Equals("Document type", StringComparison.OrdinalIgnoreCase))),
                    documents.Sum(item => item.LineItems.Count),
                    RunScope.totalTimer.ElapsedMilliseconds,
                    understandingTimer.ElapsedMilliseconds,
                    activity,
                    null,
                    snapshot.CompletedPageCount,
                    false, null, false, null, 0L, 0L));
            });
        }

        /// <summary>
        /// A null key or a missing journal yields null.
        /// </summary>
        internal DocumentResult? LoadUnderstoodDocument(string? key)
        {
            if (key != null)
                return journal?.UnderstoodDocument(key);
            return null;
        }

        /// <summary>
        /// Translates bootstrap positions into groups and work-item keys, and passes the journal
        /// only if it also implements ISetupJournal, otherwise null.
        /// </summary>
        internal Task<IReadOnlyDictionary<int, SemanticDiscoveryResult>> PrepareFastBootstrap() =>
            RunScope.RunContext.Pipeline.PrepareFastBootstrapDiscoveriesAsync(
                bootstrapIndexes.Select(GroupSelector ??= GetGroupToUnderstand).ToArray(),
                RunScope.semanticScope,
                bootstrapIndexes.Select(WorkItemKeySelector ??= GetWorkItemKey).ToArray(),
                ObserveUnderstandingProgress,
                cancellationToken,
                SetupDecisionSink ??= AddSetupDecision,
                journal as ISetupJournal);

        internal PageGroup GetGroupToUnderstand(int index) => groupsToUnderstand[index];

        internal string GetWorkItemKey(int index) => semanticWorkItemKeys[index];

        /// <summary>
        /// Receipts may arrive from concurrent callbacks, so each add holds the list's lock.
        /// </summary>
        internal void AddSetupDecision(SetupSchemaDecisionReceipt receipt)
        {
            lock (setupSchemaDecisions)
            {
                setupSchemaDecisions.Add(receipt);
            }
        }

        /// <summary>
        /// Maps a bootstrap position to a group index. For example, with bootstrapIndexes [4, 9],
        /// key 1 maps to 9.
        /// </summary>
        internal int MapBootstrapIndex(KeyValuePair<int, SemanticDiscoveryResult> pair) => bootstrapIndexes[pair.Key];

        /// <summary>
        /// Same locked add as AddSetupDecision.
        /// </summary>
        internal void AddSetupDecisionSynchronized(SetupSchemaDecisionReceipt receipt)
        {
            lock (setupSchemaDecisions)
            {
                setupSchemaDecisions.Add(receipt);
            }
        }

        internal IEnumerable<PageResult> GetGroupPages(int index) => groupsToUnderstand[index].Pages;

        /// <summary>
        /// Builds classification text from the pages of the group at that index in
        /// groupsToUnderstand.
        /// </summary>
        internal string BuildGroupClassificationText(int index) => BuildClassificationText(groupsToUnderstand[index].Pages);
    }
}
