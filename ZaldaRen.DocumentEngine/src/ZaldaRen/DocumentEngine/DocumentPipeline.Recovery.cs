/*
 * Reads each document's line-item table during setup, classifies documents into types, and holds
 * the per-document state that setup's parallel steps share through BootstrapState.
 * ExtractTableAsync reads the work pages, merges rows from continuation pages, and stores rows,
 * read issues and deferral reasons at the document's index. RecoverAsync then wraps those stored
 * rows as an extraction and runs line-item recovery over them, so a document's table read must
 * finish before its recovery starts. TypeClassification sends type discovery, consolidation and
 * assignment to a session pool, a reasoner, or the semantic client, in that order of preference.
 * The smaller classes each carry one index or value plus a method that a concurrent step calls.
 */
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using ZaldaRen.SemanticReader;

namespace ZaldaRen.DocumentEngine;

internal sealed partial class DocumentPipeline : IDisposable
{
    private sealed partial class TableExtraction
    {
        /// <summary>
        /// Position of this document in every per-document array on State: assignments, groups,
        /// initialTableAnswers, tableReadIssue and tableDeferred.
        /// </summary>
        public int index;
        public CancellationToken token;
        public BootstrapState State = null!;

        /// <summary>
        /// Makes a first read of the table from all work pages. It then reads, one page at a time,
        /// any later page that is marked as a continuation and that none of the first read's rows
        /// cite. The merged rows, the joined read issues and an optional deferral reason are
        /// written to State at this document's index.
        /// </summary>
        internal async Task ExtractTableAsync()
        {
            var documentType = State.assignments[index];
            var pages = State.WorkPages(index);
            // True when fewer pages are being worked than the group holds. For example, 2 work
            // pages of a 5-page group reads only the opening of the document, so completeness is
            // never claimed and a deferral reason is recorded.
            var opening = pages.Count < State.Owner.groups[index].Pages.Count;
            var context = State.Owner.semanticScope.ForDocument(pages);
            // A single page is sent as its plain spatial text. With three pages, each page's text
            // is headed "--- DOCUMENT PAGE 1 OF 3 ---" and so on, with blank lines between the
            // pages.
            var tableText = pages.Count == 1 ? BuildSpatialText(pages[0]) : string.Join("\n\n",
                pages.Select((page, pageIndex) =>
                    $"--- DOCUMENT PAGE {pageIndex + 1} OF {pages.Count} ---\n{BuildSpatialText(page)}"));
            // Set by the issue callback of whichever first-read path ran, whether the whole table
            // or its regions; a later report overwrites an earlier one.
            string? firstReadIssue = null;
            // Three strategies are passed in: the whole-table reader, an evidence builder using
            // this type's discovered line-item schema, and a region reader. The region reader
            // falls back to the whole-table read whenever the evidence is not complete.
            var first = await ReadBootstrapTableWithBoundedRegionsAsync(null, true, true,
                State.Owner.engine._helpers?.Count ?? 0, pages,
                ReadWholeTableAsync,
                readToken => BuildTableEvidenceAsync(pages,
                    [SemanticExtractionClient.DiscoveredLineItemSchema(documentType)],
                    State.Owner.engine._semantic, readToken),
                (evidence, readToken) => !evidence.IsComplete
                    ? ReadWholeTableAsync(readToken)
                    : State.Owner.engine._semantic.ExtractDiscoveredLineItemRegionsAsync(
                        documentType,
                        evidence.Regions,
                        readToken,
                        evidence.IsComplete,
                        State.Owner.semanticScope.ForDocument(pages),
                        pages.Select(page => page.PreviewPath).ToArray(),
                        pages.Select(page => EnhancedOcrEvidence.ReadingContext(page)).ToArray(),
                        issue => firstReadIssue = issue),
                token);
            // Continuation pages remain evidence for the same table, but their missing visible serial
            // column must not throw away every row read from page one or another page's rows.
            var continuationPages = pages.Skip(1)
                .Where(CarriesTableContinuationMarker)
                .Where(page => !FastBootstrapRowsCitePage(first, pages, page.Number))
                .ToArray();
            // Stays as the first read's rows unless some continuation page needs its own read.
            var tableRows = first;
            // One slot per continuation page, so each concurrent read writes its issue to its own
            // index instead of to a shared variable.
            var continuationReadIssues = new string?[continuationPages.Length];
            if (continuationPages.Length > 0)
            {
                // Continuation pages are read concurrently, each with only its own spatial text
                // and preview. False is passed in the argument position where ReadWholeTableAsync
                // passes its completeness test.
                var continuationRows = await Task.WhenAll(continuationPages.Select((page, at) =>
                    State.Owner.engine._semantic.ExtractDiscoveredLineItemsAsync(
                        documentType,
                        BuildSpatialText(page),
                        [page.PreviewPath],
                        token,
                        false,
                        context,
                        null,
                        issue => continuationReadIssues[at] = issue)));
                // Only runs when at least one continuation page was read, so `first` is returned
                // untouched otherwise.
                tableRows = MergeFastBootstrapContinuationRows(first, continuationRows);
            }
            // LineItemRecovery later builds its payload from this slot.
            State.initialTableAnswers[index] = tableRows;
            // The first read's issue goes first, then nulls are dropped and duplicates removed.
            // For example, "A" followed by [null, "A", "B"] gives "A B".
            var issues = continuationReadIssues
                .Prepend(firstReadIssue)
                .OfType<string>()
                .Distinct()
                .ToArray();
            State.tableReadIssue[index] = issues.Length == 0 ? null : string.Join(" ", issues);
            // A reason is recorded only for a partial read; a full read clears the slot to null.
            State.tableDeferred[index] = opening
                ? SetupTableDeferredReason(pages.Count, State.Owner.groups[index].Pages.Count)
                : null;

            // Reads the whole joined table text. The completeness flag is true only when the full
            // document was read and WholeTableTextEvidenceIsComplete accepts its pages.
            Task<IReadOnlyList<SemanticLineItem>> ReadWholeTableAsync(CancellationToken readToken) =>
                State.Owner.engine._semantic.ExtractDiscoveredLineItemsAsync(
                    documentType,
                    tableText,
                    pages.Select(page => page.PreviewPath).ToArray(),
                    readToken,
                    !opening && WholeTableTextEvidenceIsComplete(pages),
                    context,
                    pages.Select(page => EnhancedOcrEvidence.ReadingContext(page)).ToArray(),
                    issue => firstReadIssue = issue);
        }

        /// <summary>
        /// Marks the same tableTruncated slot that LineItemRecovery marks, so a cut-off answer from
        /// either step flags this document.
        /// </summary>
        internal void RecordTruncation(SemanticAnswerTruncatedException truncated) =>
            MarkAnswerTruncated(State.tableTruncated, index, "table", truncated);
    }

    /// <summary>Marks one document's answer part as cut off at the answer ceiling, and logs what was cut.</summary>
    private static void MarkAnswerTruncated(bool[] truncated, int index, string part, SemanticAnswerTruncatedException exception)
    {
        // Sets a per-document flag, and the log message counts documents from 1 (index 0 is logged
        // as document 1).
        truncated[index] = true;
        EngineLog.Write($"Setup {EngineLogTerm.Word(part)} answer of document {index + 1} ran out of room ({EngineLogTerm.Word(exception.Kind)}, {exception.Pages} page(s), limit {exception.AnswerTokenLimit} tokens).");
    }

    /// <summary>
    /// Builds a SemanticExtractionResult around the initial table rows, with a fixed engine
    /// description, the assigned type and no fields. It passes this to
    /// RecoverGrosslyOffTaskLineItemsAsync and stores the recovered rows, the recovery evidence and
    /// the read issue at this document's index.
    /// </summary>
    private sealed class LineItemRecovery
    {
        public int index;
        public CancellationToken token;
        public BootstrapState State = null!;

        internal async Task RecoverAsync()
        {
            var type = State.assignments[index];
            var document = State.WorkPages(index);
            var context = State.Owner.semanticScope.ForDocument(document);
            var payload = new SemanticExtractionResult(
                new SemanticEngineInfo(
                    "NuExtract-3 local via llama.cpp",
                    "NuExtract-3", "Local", "llama.cpp"),
                new SemanticExtraction(
                    new SemanticValue(type, 0.50, type),
                    Array.Empty<SemanticField>(),
                    State.initialTableAnswers[index]),
                0,
                null);
            var recovery = await State.Owner.engine.RecoverGrosslyOffTaskLineItemsAsync(
                document,
                [SemanticExtractionClient.DiscoveredLineItemSchema(type)],
                payload,
                token,
                context);
            State.tableAnswers[index] = recovery.Extraction.LineItems;
            State.tableRecoveryEvidence[index] = recovery.LineItemRecovery;
            State.tableRecoveryIssues[index] = recovery.LineItemReadIssue;
            // The counter is shared by every document's recovery; Interlocked keeps concurrent
            // increments from being lost before progress is published.
            Interlocked.Increment(ref State.tableDocumentsRead);
            State.PublishProgress(index);
        }

        internal void RecordTruncation(SemanticAnswerTruncatedException truncated) =>
            MarkAnswerTruncated(State.tableTruncated, index, "table", truncated);
    }

    /// <summary>
    /// Holds the setup type-finding state. Each call prefers typeSessions, then typeReasoner, then
    /// the engine's semantic client, depending on which of these is set.
    /// </summary>
    private sealed class TypeClassification
    {
        public int typeAsksAtOnce;
        public bool shortClassify;
        public SetupTypeSessions? typeSessions;
        public FilingAdvisorClient.SetupSchemaSession? typeReasoner;
        public IReadOnlyList<int>? surveyed;
        public List<string> vocabulary = null!;
        public SetupTypeTally typeTally = null!;
        public string[] assignments = null!;
        public int assignedDocuments;
        public BootstrapState State = null!;
        public Func<int, string>? HeaderSelector;

        internal Task<FilingAdvisorClient.SetupSchemaSession> StartTypeSessionAsync(CancellationToken token) =>
            State.Owner.engine.StartSetupTypeQuestionSessionAsync(typeAsksAtOnce, token);

        // The survey crop for the size-bounded type-list call, the full header otherwise.
        internal string SurveyHeader(int index) =>
            shortClassify ? ProcessorOneShotSetup.SurveyHeader(State.headers[index]) : State.headers[index];

        /// <summary>
        /// A session pool lets any free session answer; without one, a single reasoner is used;
        /// with neither, the semantic client compares the batch directly.
        /// </summary>
        internal async Task<IReadOnlyList<LabDocumentTypeCandidate>> DiscoverTypesAsync(
            int startIndex,
            IReadOnlyList<string> batch,
            CancellationToken token)
        {
            if (typeSessions is not null)
            {
                return await typeSessions.AskAsync(
                    (session, askToken) => session.DiscoverTypesAsync(batch, askToken),
                    token);
            }

            if (typeReasoner is not null)
                return await typeReasoner.DiscoverTypesAsync(batch, token);

            return await State.Owner.engine._semantic.DiscoverDetailedDocumentTypesFromListAsync(batch, token);
        }

        /// <summary>
        /// The total is the number of survey headers. When only some documents were surveyed,
        /// previewIndex is mapped through `surveyed` to find the group whose first page is shown.
        /// </summary>
        internal void ReportTypeListProgress(int documentsRead, int previewIndex)
        {
            var total = State.surveyHeaders.Count();
            State.Owner.reportActivity?.Invoke(new PipelineActivity(
                "bootstrap:type-list",
                "learning",
                "started",
                "Finding document types",
                $"Compared {documentsRead} of {total} documents",
                0,
                State.Owner.groups[surveyed is null ? previewIndex : surveyed[previewIndex]].Pages[0].PreviewPath,
                null,
                null,
                null,
                documentsRead,
                total,
                0,
                null,
                0,
                0L,
                null,
                null,
                null));
        }

        /// <summary>
        /// Merges discovered candidates into a vocabulary through the reasoner when one exists, and
        /// through the semantic client otherwise.
        /// </summary>
        internal Task<IReadOnlyList<string>> ConsolidateVocabularyAsync(
            IReadOnlyList<LabDocumentTypeCandidate> batch,
            CancellationToken token)
        {
            if (typeReasoner is null)
            {
                return State.Owner.engine._semantic.ConsolidateDocumentTypeVocabularyAsync(batch, token);
            }
            return typeReasoner.ConsolidateTypesAsync(batch, token);
        }

        /// <summary>
        /// Creates a TypeClassifier bound to this index and lets AskReasonerTypeAsync run its
        /// classify call together with typeTally.
        /// </summary>
        internal Task<string> ClassifyWithReasonerAsync(int index, CancellationToken token)
        {
            var classifier = new TypeClassifier { Owner = this, index = index };
            return AskReasonerTypeAsync(classifier.ClassifyTypeAsync, typeTally, token);
        }

        /// <summary>
        /// With a reasoner, classification goes through ClassifyWithReasonerAsync. Otherwise
        /// ClassifyAmongAsync tries to pick from the vocabulary, and only a null result falls
        /// through to ClassifyKnownOrNewAsync, which may name a new type. The result is stored and
        /// progress is reported.
        /// </summary>
        internal async ValueTask AssignTypeAsync(int index, CancellationToken token)
        {
            var pages = State.Owner.groups[index].Pages;
            var context = State.Owner.semanticScope.ForDocument(pages);
            string type;
            if (typeReasoner is not null)
            {
                type = await ClassifyWithReasonerAsync(index, token);
            }
            else
            {
                var previewPaths = pages.Select(page => page.PreviewPath).ToArray();
                type = await State.Owner.engine._semantic.ClassifyAmongAsync(State.headers[index], vocabulary, token,
                    context, previewPaths)
                    ?? await State.Owner.engine._semantic.ClassifyKnownOrNewAsync(State.headers[index], vocabulary, token,
                        context, previewPaths);
            }
            assignments[index] = type;
            // Shared across concurrent assignments, so the value reported is this call's own
            // count; for example, the third document to finish reports "Matched 3 of N".
            var matched = Interlocked.Increment(ref assignedDocuments);
            State.Owner.reportActivity?.Invoke(new PipelineActivity(
                "bootstrap:type-assignment",
                "learning",
                "started",
                "Matching documents to types",
                $"Matched {matched} of {State.Owner.groups.Count} documents",
                0,
                pages[0].PreviewPath,
                null,
                null,
                null,
                matched,
                State.Owner.groups.Count,
                0,
                null,
                0,
                0L,
                null,
                null,
                null));
        }

        internal string GetAssignment(int index) => assignments[index];

        /// <summary>
        /// Stores the reasoner's answer without incrementing assignedDocuments or reporting
        /// progress, unlike AssignTypeAsync.
        /// </summary>
        internal async ValueTask AssignReasonerTypeAsync(int index, CancellationToken token)
        {
            assignments[index] = await ClassifyWithReasonerAsync(index, token);
        }

        /// <summary>
        /// Always goes to the semantic client with the full header, whatever sessions or reasoner
        /// are set.
        /// </summary>
        internal Task<string> ClassifyOrThrowAsync(int index, CancellationToken token)
        {
            var pages = State.Owner.groups[index].Pages;
            return State.Owner.engine._semantic.ClassifyKnownOrNewOrThrowAsync(
                State.headers[index],
                vocabulary,
                token,
                State.Owner.semanticScope.ForDocument(pages),
                pages.Select(page => page.PreviewPath).ToArray());
        }
    }

    /// <summary>
    /// Classifies one document's type. Without a session pool it asks typeReasoner with the survey
    /// header crop, which needs typeReasoner to be set. With a pool, a free session is asked with
    /// the full header.
    /// </summary>
    private sealed class TypeClassifier
    {
        public int index;
        public TypeClassification Owner = null!;
        public Func<FilingAdvisorClient.SetupSchemaSession, CancellationToken, Task<string>>? ClassifyDelegate;

        internal Task<string> ClassifyTypeAsync(CancellationToken askToken)
        {
            if (Owner.typeSessions is null)
                return Owner.typeReasoner!.ClassifyTypeAsync(Owner.SurveyHeader(index), Owner.vocabulary, askToken);
            // The session delegate is created once per classifier and reused on later calls.
            return Owner.typeSessions.AskAsync(ClassifyDelegate ??= ClassifyInSessionAsync, askToken);
        }

        internal Task<string> ClassifyInSessionAsync(
            FilingAdvisorClient.SetupSchemaSession session,
            CancellationToken sessionToken) =>
            session.ClassifyTypeAsync(Owner.State.headers[index], Owner.vocabulary, sessionToken);
    }

    private sealed class SchemaSaver
    {
        public string type = null!;
        public SetupSchemaEntry? saved;
        public BootstrapState State = null!;

        /// <summary>
        /// Keeps the journal's schema entry for `type` in `saved`, where later steps can read it.
        /// </summary>
        internal void SaveSchema()
        {
            saved = State.Owner.setupJournal.SetupSchema(type);
        }
    }

    private sealed class TypeRestorer
    {
        public string type = null!;
        public BootstrapState State = null!;

        /// <summary>
        /// A document needs restoring only if it is assigned this type, compared ignoring case.
        /// Until all types are restored that is enough; after that, it needs restoring only if
        /// samples.Restore returns null for its sample pages.
        /// </summary>
        internal bool NeedsRestore(int index)
        {
            if (!State.assignments[index].Equals(type, StringComparison.OrdinalIgnoreCase))
                return false;
            if (!State.allTypesRestored)
                return true;
            return State.samples.Restore(index, State.SamplePages(index),
                State.timer.Elapsed.TotalMilliseconds, out _) is null;
        }
    }

    private sealed class BatchCounter
    {
        public Func<IReadOnlyList<string>, CancellationToken, Task<IReadOnlyList<int?>>> count = null!;

        /// <summary>
        /// Always reports true alongside the counts returned by the `count` delegate.
        /// </summary>
        internal async Task<(IReadOnlyList<int?>, bool)> CountAsync(
            IReadOnlyList<string> items,
            CancellationToken token)
        {
            return (await count(items, token), true);
        }
    }

    /// <summary>
    /// Shared state for reading and then recovering tables at several positions, with one `stop`
    /// source that cancels every recovery once one of them fails.
    /// </summary>
    private sealed class BootstrapTableWorkState
    {
        public CancellationTokenSource stop = null!;
        public Func<int, CancellationToken, Task> recover = null!;
        public Func<int, CancellationToken, Task<bool>> read = null!;
        public IReadOnlyList<int> indexes = null!;
        public Task[] pending = null!;
        public int concurrency;

        /// <summary>
        /// Checks `stop` before starting. Any failure, including cancellation, cancels `stop` so
        /// recoveries that have not started yet give up, and the exception is then rethrown.
        /// </summary>
        internal async Task RecoverPositionAsync(int index)
        {
            try
            {
                stop.Token.ThrowIfCancellationRequested();
                await recover(index, stop.Token);
            }
            catch
            {
                stop.Cancel();
                throw;
            }
        }

        /// <summary>
        /// When `read` returns false, no recovery task is stored for this position. Otherwise
        /// recovery starts and its task is kept in `pending`; at a concurrency of 1 or less it is
        /// awaited here, which makes positions run one after another.
        /// </summary>
        internal async ValueTask ReadPositionAsync(int position, CancellationToken token)
        {
            if (!await read(indexes[position], token))
                return;
            pending[position] = RecoverPositionAsync(indexes[position]);
            if (concurrency <= 1)
                await pending[position];
        }
    }

    // Recovery transport failures, schema diagnostics, and answer-size watchdogs are engine
    // incidents. Operator-facing text is composed from the redacted log term, not the message.
    private sealed class FailureLabel
    {
        public Exception exception = null!;

        /// <summary>
        /// For example, page 3 gives "page 3: " followed by the log term for the exception's kind.
        /// </summary>
        internal string PageLabel(int pageNumber) =>
            $"page {pageNumber}: {EngineLogTerm.Kind(exception).Text}";
    }

    private sealed class FieldKindResolver
    {
        public FilingAdvisorClient.SetupSchemaSession.DesignedType designed = null!;
        public SetupSchemaLibrary.Family? family;

        /// <summary>
        /// Looks for a kind the designed type declares for this field first. Failing that, it uses
        /// the kind of the family role whose name matches ignoring case, and falls back to "text"
        /// when there is neither.
        /// </summary>
        internal string FieldKind(string field)
        {
            if (designed.Kinds.TryGetValue(field, out var kind))
                return kind;
            var role = family?.Roles.FirstOrDefault(candidate =>
                candidate.Name.Equals(field, StringComparison.OrdinalIgnoreCase));
            return role is null ? "text" : SetupRoleKinds.KindOf(role);
        }
    }

    private sealed class RoleNameMatcher
    {
        public string field = null!;

        /// <summary>
        /// Uses the same case-insensitive name match as FieldKind's role lookup.
        /// </summary>
        internal bool MatchesRole(SetupSchemaLibrary.Role role) =>
            role.Name.Equals(field, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Positional access to page texts and document page lists; AsPages, GetDocument and
    /// GetDocumentPages all return the same list for a position.
    /// </summary>
    private sealed class DocumentSource
    {
        public string[] pageTexts = null!;
        public IReadOnlyList<IReadOnlyList<PageResult>> documents = null!;

        internal string GetPageText(int position) => pageTexts[position];

        internal IEnumerable<PageResult> AsPages(int position) => documents[position];

        internal IReadOnlyList<PageResult> GetDocument(int position) => documents[position];

        internal IReadOnlyList<PageResult> GetDocumentPages(int position) => documents[position];
    }

    private sealed class GroupIndex
    {
        public IReadOnlyList<PageGroup> groups = null!;
        public IReadOnlyList<DocumentResult?> recovered = null!;
        public IReadOnlyList<string> workItemKeys = null!;
        public Func<int, IReadOnlyList<PageResult>>? PagesSelector;
        public Func<int, string>? KeySelector;

        /// <summary>
        /// Documents with no recovered result or no type are never matched; the type is compared
        /// ignoring case.
        /// </summary>
        internal int[] FindTypeIndexes(string type) =>
            Enumerable.Range(0, groups.Count)
                .Where(index => recovered[index]?.DocumentType?.Equals(type, StringComparison.OrdinalIgnoreCase) ?? false)
                .ToArray();

        internal IReadOnlyList<PageResult> GetGroupPages(int index) => groups[index].Pages;

        internal string GetWorkItemKey(int index) => workItemKeys[index];
    }

    private sealed class FieldSuggester
    {
        public IReadOnlyDictionary<string, string> kinds = null!;
        public SetupTypeDesign design = null!;

        /// <summary>
        /// The kind defaults to "text", and the description is null when the design has no
        /// descriptions or none for this name.
        /// </summary>
        internal SuggestedTypeField BuildSuggestedField(string name) =>
            new SuggestedTypeField(
                name,
                kinds.GetValueOrDefault(name, "text"),
                design.FieldDescriptions?.GetValueOrDefault(name));
    }

    private sealed class SettledFieldFilter
    {
        public HashSet<string> settledFieldNames = null!;

        /// <summary>
        /// A field counts as settled only when its name is in the set and its value is not blank;
        /// name case follows the set's comparer.
        /// </summary>
        internal bool IsSettled(SemanticField field) =>
            settledFieldNames.Contains(field.Name) && !string.IsNullOrWhiteSpace(field.Value);
    }

    // TitleLineFinder's captured values and its top-line test stand as the locals of the printed-title match in
    // DocumentPipeline.Setup.cs, the method it was the closure of.
}
