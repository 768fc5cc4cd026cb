using System.Collections.Concurrent;
using System.Diagnostics;

namespace ZaldaRen.DocumentEngine;

internal sealed partial class DocumentPipeline : IDisposable
{
    /// <summary>
    /// Runs a bootstrap read and tells whether it completed. A truncated answer is handed to the
    /// truncation callback and reads as not completed; any other failure propagates.
    /// </summary>
    internal static async Task<bool> TryCompleteBootstrapReadAsync(
        Func<Task> read,
        CancellationToken token,
        Action<SemanticAnswerTruncatedException>? truncated = null)
    {
        try
        {
            await read();
            return true;
        }
        catch (SemanticAnswerTruncatedException ex) when (!token.IsCancellationRequested)
        {
            truncated?.Invoke(ex);
            return false;
        }
    }

    /// <summary>
    /// Runs a bootstrap read that says whether rows remain to be read, and tells whether it completed:
    /// finished with nothing left to read. A truncated answer is handed to the truncation callback
    /// and reads as not completed; any other failure propagates.
    /// </summary>
    internal static async Task<bool> TryCompleteBootstrapReadAsync(
        Func<Task<bool>> read,
        CancellationToken token,
        Action<SemanticAnswerTruncatedException>? truncated = null)
    {
        var more = true;
        return await TryCompleteBootstrapReadAsync(async () => { more = await read(); }, token, truncated) && !more;
    }

    /// <summary>
    /// One job's fast setup bootstrap (PrepareFastBootstrapDiscoveriesAsync): the job's arguments and
    /// every value its steps share, so the steps (type assignment, schema design, field and table
    /// reads, journaling) run as members of one run.
    /// </summary>
    private sealed partial class FastBootstrapRun
    {
        public readonly DocumentPipeline pipeline;
        public readonly IReadOnlyList<PageGroup> groups;
        public readonly SemanticWorkContext semanticScope;
        public readonly IReadOnlyList<string?> workItemKeys;
        public readonly Action<PipelineActivity>? reportActivity;
        public readonly CancellationToken cancellationToken;
        public readonly Action<SetupSchemaDecisionReceipt>? recordSchemaDecision;
        public readonly ISetupJournal? setupJournal;

        public Dictionary<string, List<SetupSchemaDecisionReceipt>> receiptsByType = null!;
        public bool useSetupReasoner;
        public int semanticConcurrency;
        public Stopwatch timer = null!;
        public string[] headers = null!;
        public string[] surveyHeaders = null!;
        public int classificationConcurrency;
        public SetupPlanEntry? savedPlan;
        public List<string> vocabulary = null!;
        public string[] assignments = null!;
        public ConcurrentDictionary<string, FastBootstrapSchema> schemas = null!;
        public int schemaCoverageCalls;
        public string[] assignedTypes = null!;
        public HashSet<string> restoredSchemaTypes = null!;
        public bool allTypesRestored;
        public BootstrapSchemaProgress schemaProgress = null!;
        public SetupStepTimes setupTimes = null!;
        public Dictionary<string, IReadOnlyList<int?>> setupEvidence = null!;
        public Dictionary<string, IReadOnlyList<IReadOnlyList<PageResult>>> setupDesignDocuments = null!;
        public int?[] wholeTokens = null!;
        public SetupSampleLedger samples = null!;
        public bool fasterQuestion;
        public string?[] tableDeferred = null!;
        public FilingAdvisorClient.SetupSchemaSession? setupReasoner;
        public int designsAtOnce;
        public bool sideBySide;
        public FilingAdvisorClient.SetupSchemaSession? sharedSetupReasoner;
        public SetupDesignProgress? design;
        public List<Func<ValueTask>> pendingSchemaFinalizers = null!;
        public bool overlapLocalSchemas;
        public AmdIntelSetupOnCard.DesignFirst? designFirst;
        public bool overlapSchemas;
        public int designsLeft;
        public bool overlapProcessorReads;
        public Dictionary<int, SemanticDiscoveryResult> overlappedResults = null!;
        public OverlappedSetupReads overlappedReads = null!;
        public IReadOnlyDictionary<string, string?>?[] scalarAnswers = null!;
        public bool[] scalarReadCompleted = null!;
        public bool[] tableReadCompleted = null!;
        public bool[] scalarTruncated = null!;
        public bool[] tableTruncated = null!;
        public int scalarDocumentsRead;
        public int tableDocumentsRead;
        public int[] tableIndexes = null!;
        public int[] restoredCounted = null!;
        public IReadOnlyList<SemanticLineItem>?[] tableAnswers = null!;
        public LineItemRecoveryEvidence?[] tableRecoveryEvidence = null!;
        public string?[] tableRecoveryIssues = null!;
        public IReadOnlyList<SemanticLineItem>?[] initialTableAnswers = null!;
        public string?[] tableReadIssue = null!;

        internal FastBootstrapRun(
            DocumentPipeline pipeline,
            IReadOnlyList<PageGroup> groups,
            SemanticWorkContext semanticScope,
            IReadOnlyList<string?> workItemKeys,
            Action<PipelineActivity>? reportActivity,
            CancellationToken cancellationToken,
            Action<SetupSchemaDecisionReceipt>? recordSchemaDecision,
            ISetupJournal? setupJournal)
        {
            this.pipeline = pipeline;
            this.groups = groups;
            this.semanticScope = semanticScope;
            this.workItemKeys = workItemKeys;
            this.reportActivity = reportActivity;
            this.cancellationToken = cancellationToken;
            this.recordSchemaDecision = recordSchemaDecision;
            this.setupJournal = setupJournal;
        }

        private BootstrapState? _tableState;

        /// <summary>The run as its table workers (TableExtraction, LineItemRecovery) see it: the same
        /// per-document slots, the pages a table is read from, and the run's progress report.</summary>
        private BootstrapState TableState => LazyInitializer.EnsureInitialized(ref _tableState, () => new BootstrapState
        {
            Owner = new BootstrapState.Job
            {
                engine = pipeline,
                groups = groups,
                semanticScope = semanticScope,
                reportActivity = reportActivity,
                setupJournal = setupJournal!,
            },
            assignments = assignments,
            headers = headers,
            surveyHeaders = surveyHeaders,
            initialTableAnswers = initialTableAnswers,
            tableAnswers = tableAnswers,
            tableRecoveryEvidence = tableRecoveryEvidence,
            tableRecoveryIssues = tableRecoveryIssues,
            tableReadIssue = tableReadIssue,
            tableDeferred = tableDeferred,
            tableTruncated = tableTruncated,
            allTypesRestored = allTypesRestored,
            samples = samples,
            timer = timer,
            WorkPages = TableReadPages,
            SamplePages = ReadingKeyFor,
            // The workers count a finished table on their own view; the run's count goes up with it.
            PublishProgress = index =>
            {
                Interlocked.Increment(ref tableDocumentsRead);
                ReportValuesProgress(index);
            },
        })!;

        /// <summary>Reads one document's table: the first read of its rows, then the recovery of
        /// rows the first read got grossly wrong.</summary>
        private async Task ReadTableAnswersAsync(int index, CancellationToken token)
        {
            await new TableExtraction { index = index, token = token, State = TableState }.ExtractTableAsync();
            await new LineItemRecovery { index = index, token = token, State = TableState }.RecoverAsync();
        }

        /// <summary>Starts the processor read of every document of a type whose fields are ready,
        /// beside the design of the next type.</summary>
        private void StartOverlappedReads(string documentType)
        {
            foreach (int index in Enumerable.Range(0, groups.Count).Where(index => IsAssignedTo(index, documentType)))
                overlappedReads.Start(token => ReadOverlappedAsync(index, token));
        }
    }
}
