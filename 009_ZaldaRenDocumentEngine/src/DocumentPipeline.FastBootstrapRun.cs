using System.Collections.Concurrent;
using System.Diagnostics;

namespace ZaldaRen.DocumentEngine;

internal sealed partial class DocumentPipeline : IDisposable
{
    /// <summary>
    /// The setup bootstrap's call: the pipeline and the arguments of the one job it sets up, shared by
    /// every piece of the run.
    /// </summary>
    private sealed class FastBootstrapSetup
    {
        public DocumentPipeline pipeline = null!;
        public IReadOnlyList<PageGroup> groups = null!;
        public IReadOnlyList<string> workItemKeys = null!;
        public SemanticWorkContext semanticScope = null!;
        public Action<PipelineActivity>? reportActivity;
        public Action<SetupSchemaDecisionReceipt>? recordSchemaDecision;
        public ISetupJournal? setupJournal;
        public CancellationToken cancellationToken;
    }

    /// <summary>
    /// One setup bootstrap: the document types found, their designed schemas, and the per-document
    /// answer slots that the type, design and reading steps fill, each step on its own tasks.
    /// </summary>
    private sealed partial class FastBootstrapRun
    {
        public FastBootstrapSetup setup = null!;

        private IReadOnlyList<PageGroup> groups => setup.groups;
        private IReadOnlyList<string> workItemKeys => setup.workItemKeys;
        private SemanticWorkContext semanticScope => setup.semanticScope;
        private Action<PipelineActivity>? reportActivity => setup.reportActivity;
        private Action<SetupSchemaDecisionReceipt>? recordSchemaDecision => setup.recordSchemaDecision;
        private ISetupJournal? setupJournal => setup.setupJournal;
        private CancellationToken cancellationToken => setup.cancellationToken;

        // The job's plan: its headers, type vocabulary and one assigned type per document.
        public bool useSetupReasoner;
        public bool fasterQuestion;
        public int semanticConcurrency;
        public int classificationConcurrency;
        public Stopwatch timer = null!;
        public string[] headers = null!;
        public string[] surveyHeaders = null!;
        public SetupPlanEntry? savedPlan;
        public List<string> vocabulary = null!;
        public string[] assignments = null!;
        public string[] assignedTypes = null!;

        // Schema design.
        public ConcurrentDictionary<string, FastBootstrapSchema> schemas = new(StringComparer.OrdinalIgnoreCase);
        public Dictionary<string, List<SetupSchemaDecisionReceipt>> receiptsByType = new(StringComparer.OrdinalIgnoreCase);
        public HashSet<string> restoredSchemaTypes = new(StringComparer.OrdinalIgnoreCase);
        public int schemaCoverageCalls;
        public BootstrapSchemaProgress schemaProgress = null!;
        public SetupStepTimes setupTimes = null!;
        public Dictionary<string, IReadOnlyList<int?>> setupEvidence = new(StringComparer.OrdinalIgnoreCase);
        public Dictionary<string, IReadOnlyList<IReadOnlyList<PageResult>>> setupDesignDocuments = new(StringComparer.OrdinalIgnoreCase);
        public int designsAtOnce;
        public bool sideBySide;
        public FilingAdvisorClient.SetupSchemaSession? setupReasoner;
        public FilingAdvisorClient.SetupSchemaSession? sharedSetupReasoner;
        public SetupDesignProgress? design;
        public List<Func<ValueTask>> pendingSchemaFinalizers = [];
        public AmdIntelSetupOnCard.DesignFirst? designFirst;
        public int designsLeft;

        // Reading overlapped with design.
        public bool overlapLocalSchemas;
        public bool overlapSchemas;
        public bool overlapProcessorReads;
        public Dictionary<int, SemanticDiscoveryResult> overlappedResults = [];
        public OverlappedSetupReads overlappedReads = null!;

        // Per-document answer slots, by document index.
        public SetupSampleLedger samples = null!;
        public int?[] wholeTokens = null!;
        public int[] tableIndexes = null!;
        public int[] restoredCounted = null!;
        public IReadOnlyDictionary<string, string?>?[] scalarAnswers = null!;
        public bool[] scalarReadCompleted = null!;
        public bool[] tableReadCompleted = null!;
        public bool[] scalarTruncated = null!;
        public bool[] tableTruncated = null!;
        public int scalarDocumentsRead;
        public int tableDocumentsRead;
        public IReadOnlyList<SemanticLineItem>?[] initialTableAnswers = null!;
        public IReadOnlyList<SemanticLineItem>?[] tableAnswers = null!;
        public LineItemRecoveryEvidence?[] tableRecoveryEvidence = null!;
        public string?[] tableRecoveryIssues = null!;
        public string?[] tableReadIssue = null!;
        public string?[] tableDeferred = null!;
    }
}
