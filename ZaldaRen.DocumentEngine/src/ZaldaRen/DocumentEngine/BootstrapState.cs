using System.Diagnostics;

namespace ZaldaRen.DocumentEngine;

internal sealed partial class DocumentPipeline : IDisposable
{
    /// <summary>
    /// The setup bootstrap's shared state for one job, handed to the per-document workers
    /// (type classification, table recovery, schema saving and restoring): the per-index answer
    /// slots, the type assignments and the job they belong to.
    /// </summary>
    private sealed class BootstrapState
    {
        public Job Owner = null!;
        public string[] assignments = null!;
        public string[] headers = null!;
        public string[] surveyHeaders = null!;
        public IReadOnlyList<SemanticLineItem>?[] initialTableAnswers = null!;
        public IReadOnlyList<SemanticLineItem>?[] tableAnswers = null!;
        public LineItemRecoveryEvidence?[] tableRecoveryEvidence = null!;
        public string?[] tableRecoveryIssues = null!;
        public string?[] tableReadIssue = null!;
        public string?[] tableDeferred = null!;
        public bool[] tableTruncated = null!;
        public int tableDocumentsRead;
        public bool allTypesRestored;
        public SetupSampleLedger samples = null!;
        public Stopwatch timer = null!;
        // The pages a document's table is read from, the reading key of a document's sample, and
        // the progress report after a document's results are stored.
        public Func<int, IReadOnlyList<PageResult>> WorkPages = null!;
        public Func<int, Func<string, string>> SamplePages = null!;
        public Action<int> PublishProgress = null!;

        /// <summary>The job the bootstrap runs for: the pipeline and the call's arguments.</summary>
        internal sealed class Job
        {
            public DocumentPipeline engine = null!;
            public IReadOnlyList<PageGroup> groups = null!;
            public SemanticWorkContext semanticScope = null!;
            public Action<PipelineActivity>? reportActivity;
            public ISetupJournal setupJournal = null!;
        }
    }
}
