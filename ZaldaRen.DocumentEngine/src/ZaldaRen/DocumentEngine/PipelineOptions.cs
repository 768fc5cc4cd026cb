using ZaldaRen.CloudSemanticProtocol;

namespace ZaldaRen.DocumentEngine;

/// <summary>
/// Options for one document pipeline. <see cref="BarcodeConcurrency"/> bounds the metadata stage:
/// the number of documents whose metadata - extraction, rule-pack barcode reading - is in flight at
/// once. <c>2</c> is <see cref="Default"/>.
/// </summary>
internal sealed record PipelineOptions(
    int BarcodeConcurrency,
    string? DataRoot = null,
    bool NoOperatorAtThisMachine = false)
{
    /// <summary>
    /// A test-only seam: overrides the boundary page reader this pipeline's semantic path
    /// resolves. Production leaves this null.
    /// </summary>
    internal IBoundaryReader? Boundaries { get; init; }

    /// <summary>
    /// A test-only seam for table recovery. Production leaves this null.
    /// </summary>
    internal ITableReader? Tables { get; init; }

    /// <summary>
    /// The free memory a profile card is measured against, in megabytes, and whether the figure
    /// was reported. Production leaves this null.
    /// </summary>
    internal Func<(int MegabytesFree, bool Reported)>? FreeCardMemory { get; init; }

    /// <summary>
    /// A test-only seam: the cloud connection the engine's reasoner uses. Production leaves this
    /// null.
    /// </summary>
    internal IReasonerConnection? Reasoner { get; init; }

    /// <summary>
    /// The setup design this run uses. Production leaves this null.
    /// </summary>
    internal SetupDesignMode? SetupDesign { get; init; }

    /// <summary>
    /// How many documents of this pipeline's setup wave design their rule documents at once. One,
    /// the default, designs the wave's documents one after another.
    /// </summary>
    internal int SetupDesignsAtOnce { get; init; } = 1;

    /// <summary>
    /// The shared owner of this host's answer ceilings. Defaults to
    /// <see cref="SetupAnswerBudgets.Default"/>.
    /// </summary>
    internal SetupAnswerBudgets SetupBudgets { get; init; } = SetupAnswerBudgets.Default;

    /// <summary>
    /// Internal trial switch for the "compact" transcription scope of the host reader's local
    /// extraction registry. Off by default.
    /// </summary>
    internal bool CompactReaderReadsDescribedFields { get; init; }

    /// <summary>
    /// Internal trial switch: whether a restricted host's focused recovery is readmitted when its
    /// running OCR child is already gone. False by default.
    /// </summary>
    internal bool FocusedRecoveryReadmitsWhenChildIsGone { get; init; }

    /// <summary>
    /// Internal trial switch for the enhanced closer reads on a focused-recovery candidate. False by
    /// default.
    /// </summary>
    internal bool EnhancedCloserReads { get; init; }

    /// <summary>
    /// Internal trial switch for enhanced profile waves. False by default.
    /// </summary>
    internal bool EnhancedProfileWaves { get; init; }

    /// <summary>
    /// Additional budget, in bytes, for one page's decoded rasterisations on top of what each
    /// attempt already reserves. Null, the default, adds nothing.
    /// </summary>
    internal long? PageImageDecodeBudgetBytes { get; init; }

    /// <summary>
    /// The longest the setup step waits for the reader channel to reconnect after that connection
    /// drops. Defaults to <see cref="SetupOutageWait.DefaultLimit"/>.
    /// </summary>
    internal TimeSpan SetupReaderWaitLimit { get; init; } = SetupOutageWait.DefaultLimit;

    /// <summary>
    /// How many documents are reread at once. One by default.
    /// </summary>
    internal int DocumentRereadsAtOnce { get; init; } = 1;

    /// <summary>
    /// The width of the focused recovery. One by default.
    /// </summary>
    internal int FocusedRecoveryWidth { get; init; } = 1;

    /// <summary>
    /// The time zone identifier this pipeline uses, or null.
    /// </summary>
    internal string? TimeZoneId { get; init; }

    /// <summary>
    /// This must stay consistent with the type summary, which names 2 as the default barcode
    /// concurrency. All the init-only members keep their own defaults, such as one rereader at a
    /// time, one setup design at a time and the shared answer budgets.
    /// </summary>
    internal static PipelineOptions Default { get; } = new(2, null, false);
}
