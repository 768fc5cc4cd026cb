using System.Globalization;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace ZaldaRen.DocumentEngine;

internal sealed partial class DocumentPipeline : IDisposable
{
    /// <summary>
    /// Learning now asks for exactly what an ordinary run asks for — the rendered
    /// page and a focused read of the saved page — so its candidates may rise from
    /// evidence the model itself saw, while cached geometry remains only a locator.
    /// A run's proposals depend on the reader actually behind this run, so that
    /// reader's identity is stamped into every candidate — the learning pass refuses
    /// any candidate whose run was not under the same reader the run it restores into
    /// uses.
    /// Timeout budgets are not part of it: two machines answering the same clear card
    /// at different speeds have agreed.
    /// </summary>
    internal string TableLearningReaderIdentity => string.Join("|", [
            EngineVersion,
            _semantic.ReaderIdentity,
            _ocr.RecognizerIdentity,
            "aaecfe45db1d828c963717054ccb868e8ad1f1d5",
            FastTableMapper.ReaderIdentity,
            SupplementalAvailable,
            "learning-job-ocr-v1",
            "embedded-rate-placement-v1",
            "SelmetecEnhancedOCR/selmetec-enhanced-reader-v5/selmetec-enhanced-layers-v1",
        ]);

    internal async Task<BoundaryImageEvidence> ReadBoundaryFingerprintsAsync(IReadOnlyList<PageResult> pages, CancellationToken token)
    {
        // The identity is read before the fingerprinting await and compared after it. A reader
        // that changes during the read makes the two strings differ, and the evidence is refused.
        var identity = TableLearningReaderIdentity;
        if (!_semantic.ReadsBoundaries)
            throw new InvalidOperationException("The boundary image reader is unavailable.");
        // Page numbers are 1..Count by position, not taken from PageResult.Number. The callback
        // ignores progress.
        var fingerprints = await _semantic.FingerprintPagesAsync(pages.Select(page => page.PreviewPath).ToArray(),
            Enumerable.Range(1, pages.Count).ToHashSet(), (_, _) => { }, token);
        token.ThrowIfCancellationRequested();
        // A republish must not assign its images under a newer identity. Refusing the
        // evidence keeps the fixture on the learning-data yield, where the next pass reads
        // it under the current identity.
        if (identity != TableLearningReaderIdentity)
            throw new DedicatedLearningYieldException();
        // Fingerprints are matched to pages by position. A result list of a different length would
        // pin fingerprints to the wrong page numbers, so it is rejected outright.
        if (fingerprints.Count != pages.Count)
            throw new InvalidDataException("Boundary image evidence lost its frame ownership.");
        // Pages whose fingerprint is null or Empty are left out of the map, so a page with no
        // usable fingerprint has no entry at all rather than an empty one.
        return new BoundaryImageEvidence(identity, pages
            .Select((page, index) => (page: page.Number, fingerprint: fingerprints[index]))
            .Where(pair => pair.fingerprint is not null && pair.fingerprint != BoundaryCascade.PageFingerprint.Empty)
            .ToDictionary(pair => pair.page, pair => pair.fingerprint));
    }

    /// <summary>
    /// A benchmark run reads without the configured helper pool; every other run keeps it.
    /// </summary>
    internal static HelperPool HelpersForExecution(HelperPool configured, SemanticWorkContext context) =>
        context?.Origin == SemanticExecutionOrigin.Benchmark ? null : configured;

    /// <summary>
    /// This run's reader, resolved per use: its own reader pair while it has one, otherwise
    /// the process's shared reader — so a reading turn's lane lend reaches whichever reader
    /// is ready.
    /// </summary>
    private IPageReader _ocr => _finiteOcr ?? _sharedOcr;

    private ILocalPageReader? LocalOcr => _ocr as ILocalPageReader;
    private ILocalPageReader? LocalSharedOcr => _sharedOcr as ILocalPageReader;

    private int LocalOcrRestarts => LocalOcr?.WorkerRestarts ?? 0;

    private int LocalOcrProcessorRescues => LocalOcr?.ProcessorRescues ?? 0;

    /// <summary>
    /// A non-local reader reports its own maximum concurrency as its lane count.
    /// </summary>
    private int LocalOcrLanes => LocalOcr?.Lanes ?? _ocr.MaxConcurrency;

    public async Task<object> RetrySpeedBoostAsync(
        CancellationToken cancellationToken,
        bool operatorAsked = true)
    {
        var retry = await _semantic.RetrySpeedBoostAsync(
            cancellationToken,
            operatorAsked);
        return new
        {
            freeGraphicsMemain = retry.Measured ? retry.FreeGraphicsMemoryMegabytes : (int?)null,
            readerFits = retry.ReaderFits,
            outcome = retry.Outcome
        };
    }

    /// <summary>
    /// Checks the configured accelerator engines against a brand-new call rather than
    /// reporting past runs. Measured rates are noted beside the estimate they replace,
    /// never blended into it.
    /// </summary>
    public async Task<WorkstationHealthReport> WorkstationHealthAsync(
        RecordedStageRates rates,
        CancellationToken cancellationToken,
        TimeSpan? waitForRuntimes = null)
    {
        // With no wait given, the default is 20 seconds. A zero or negative wait skips the runtime
        // wait and reports the current state.
        var waitForRuntime = waitForRuntimes ?? TimeSpan.FromSeconds(20);
        cancellationToken.ThrowIfCancellationRequested();
        if (waitForRuntime > TimeSpan.Zero)
        {
            await WorkstationHealthCheck.WaitForRuntimeEvidenceAsync(
                WorkstationHealthCheck.ProcessorOnlyByDesign(_semantic),
                () => _semantic.WaitForRuntimeAsync(waitForRuntime, cancellationToken),
                () => _ocr.Ready
                    .WaitAsync(waitForRuntime, cancellationToken)
                    .ContinueWith(_ => true, TaskContinuationOptions.ExecuteSynchronously));
        }
        return WorkstationHealthCheck.Build(
            ProductVersion,
            _semantic,
            LocalOcr
                ?? throw new NotSupportedException("The workstation health report needs the local page recogniser."),
            BarcodeHealth(rates),
            RasterizationHealth(rates),
            rates,
            _reachability.Snapshot());
    }

    /// <summary>
    /// What finding the barcodes found: up to three decoded values, how many more
    /// hide behind them, and the symbologies seen. This reads the work's own results,
    /// so it describes the boxes cut, never a measured claim that some image contains
    /// a barcode.
    /// </summary>
    private static string BarcodeActivityDetail(
        IReadOnlyList<BarcodeResult> barcodes,
        IReadOnlyList<string> symbologies)
    {
        var names = symbologies.Count > 0
            ? " · " + string.Join(", ", symbologies)
            : string.Empty;
        var values = barcodes
            .Select(barcode => barcode.Value?.Trim() ?? string.Empty)
            .Where(value => value.Length > 0)
            .Take(3)
            .ToList();
        // With no readable values, only the count is shown. For example, 1 barcode gives "1
        // barcode found" and 2 give "2 barcodes found".
        if (values.Count == 0)
            return $"{barcodes.Count} barcode{(barcodes.Count == 1 ? "" : "s")} found{names}";
        // The extra count is measured against the values shown. For example, five barcodes with
        // three shown add " +2 more". Barcodes whose value is blank count as extra too.
        var extra = barcodes.Count > values.Count ? $" +{barcodes.Count - values.Count} more" : string.Empty;
        return string.Join(" · ", values) + extra + names;
    }

    private AcceleratorReport BarcodeHealth(RecordedStageRates rates)
    {
        return new AcceleratorReport(
            "barcode", "Finding barcodes", "Processor", "Processor", "by-design-cpu",
            [
                new AcceleratorEvidence(
                    "Decoders loaded",
                    _barcodes.Engines.Count == 0 ? "none" : string.Join(", ", _barcodes.Engines)),
                new AcceleratorEvidence(
                    "Pages decoded at once",
                    _barcodeConcurrency.ToString(CultureInfo.InvariantCulture)),
                new AcceleratorEvidence(
                    "Decode profile",
                    ThoroughBarcodeProfileName(),
                    "The setting that decides this stage's speed.")
            ],
            rates?.BarcodeAcrossLanes?.ToMeasured(
                "recent completed batches, decode time across lanes"),
            "Barcode decoding runs on the processor on every computer. A graphics card would not make it faster.");
    }

    /// <summary>
    /// The decode profile pages are read with: the quick scan for separator codes, and the slower
    /// thorough scan only where a read asks for it.
    /// </summary>
    private static string ThoroughBarcodeProfileName() => "quick scan; thorough scan on request";

    private static AcceleratorReport RasterizationHealth(RecordedStageRates rates)
    {
        return new AcceleratorReport(
            "rasterization", "Turning files into pages", "Processor", "Processor", "by-design-cpu",
            [
                new AcceleratorEvidence("Page renderer", "PDFium via Skia"),
                new AcceleratorEvidence(
                    "Render resolution",
                    "250 dpi",
                    "What the PDF raster path produces; a page larger than 12 x 18 in is drawn at that sheet's pixels, at least 100 dpi. Image files are read at their native size.")
            ],
            rates?.Rasterization?.ToMeasured("recent completed batches"),
            "Page rendering runs on the processor on every computer. A graphics card would not make it faster.");
    }

    internal DocumentPipeline(
        IUnderstandingReader understanding,
        IPageReader pages,
        IPageRaster raster,
        IBarcodeReader barcodes,
        PipelineOptions options)
        : this(null,
            SuppliedReaders(understanding, pages, raster, options),
            raster ?? throw new ArgumentNullException(nameof(raster)),
            _ => barcodes ?? throw new ArgumentNullException(nameof(barcodes)),
            Math.Max(1, (options ?? throw new ArgumentNullException(nameof(options))).BarcodeConcurrency),
            string.IsNullOrWhiteSpace(options.DataRoot) ? null : Path.GetFullPath(options.DataRoot),
            null, false,
            new FocusedRecoveryAdmissionGate(
                options.FocusedRecoveryReadmitsWhenChildIsGone,
                options.FocusedRecoveryWidth),
            options.Tables
                )
    {
        _hostEnhancedCloserReads = options.EnhancedCloserReads;
        _hostEnhancedProfileWaves = options.EnhancedProfileWaves;
        CompanyTimeZone = DocumentFacts.Zone(options.TimeZoneId);
        _freeCardMemory = options.FreeCardMemory ?? NotMeasured;
        OwnsLocalReaders = false;
        // This is clamped the same way: at least one document reread runs at once.
        DocumentRereadsAtOnce = Math.Max(1, options.DocumentRereadsAtOnce);
    }

    private static (int Free, bool Measured) NotMeasured() => (0, false);

    /// <summary>
    /// A real run's readers — the semantic client over the host's service, and the
    /// supplied page recogniser — built only when the run asks for them.
    /// </summary>
    private static Func<(SemanticExtractionClient Semantic, IPageReader Ocr)> SuppliedReaders(
        IUnderstandingReader understanding,
        IPageReader pages,
        IPageRaster raster,
        PipelineOptions options)
    {
        // Pin this process's trusted human zone into fact stability for its whole life.
        HostGlobalization.RequireFullIcu();
        // The zone is resolved here, before any reader exists, so an invalid time zone id fails
        // construction early.
        DocumentFacts.Zone(options?.TimeZoneId);
        if (options?.NoOperatorAtThisMachine == true)
            WorkstationCourtesy.DeclareNoOperatorHere();
        if (options?.PageImageDecodeBudgetBytes is { } imageBudget)
            PageImageBudget.BudgetBytes = imageBudget;
        // The argument checks run after the process-wide settings above, so a null argument still
        // leaves those settings applied.
        ArgumentNullException.ThrowIfNull(understanding);
        ArgumentNullException.ThrowIfNull(pages);
        ArgumentNullException.ThrowIfNull(raster);
        return () => (
            new SemanticExtractionClient(understanding)
            {
                PageRaster = raster,
                Boundaries = options?.Boundaries,
                Reasoner = options?.Reasoner,
                SetupDesign = options?.SetupDesign ?? SetupDesignMode.Default,
                SetupDesignsAtOnce = options?.SetupDesignsAtOnce ?? 1,
                SetupBudgets = options?.SetupBudgets ?? SetupAnswerBudgets.Default,
                CompactReaderReadsDescribedFields = options?.CompactReaderReadsDescribedFields ?? false,
                SetupReaderWaitLimit = options?.SetupReaderWaitLimit ?? SetupOutageWait.DefaultLimit
            },
            pages);
    }

    /// <summary>
    /// Borrows the reasoning device for one turn: nothing when a connection seam serves the
    /// reasoner, a free card when one can be taken, otherwise the shared reader's exclusive
    /// lock with the local recogniser's workers retired. A device that cannot be had is
    /// reported as busy, naming whether any lanes were stopped on the way.
    /// </summary>
    private async Task<IDisposable> BorrowReasonerDeviceAsync(
        CancellationToken token,
        int requiredFreeMib = 11264,
        Func<bool> giveWay = null,
        Func<bool> keepOffSharedDevice = null)
    {
        // With a connection seam the reasoner runs elsewhere, so no local device is taken and none
        // is released.
        if (Reasoner is not null)
            return NoDeviceBorrowed.Instance;
        // giveWay is checked before any card is taken. Busy is reported with no lanes stopped,
        // because nothing has been stopped yet.
        if (giveWay?.Invoke() ?? false)
            throw new ReasonerDeviceBusyException(false);
        var lanesStopped = false;
        var card = await TakeReasonerCardAsync(
            requiredFreeMib,
            token,
            giveWay,
            lanes => lanesStopped = lanes is not null && (lanes.Lanes > 0 || lanes.ChildrenStopped > 0));
        if (card is not null)
            return card;
        // Yielding is checked again after the card attempt, because the wait may have been long
        // enough for the caller's situation to change.
        if ((giveWay?.Invoke() ?? false) || (keepOffSharedDevice?.Invoke() ?? false))
            throw new ReasonerDeviceBusyException(lanesStopped);
        // A finite read already placed beside the reader on its card rules out the shared
        // exclusive lock, whatever lanes were stopped.
        if (Volatile.Read(ref _finiteBesideReaderOnItsCard))
            throw new ReasonerDeviceBusyException(lanesStopped);
        var lease = await _semantic.TryBeginFiniteOcrExclusiveAsync(token)
            ?? throw new ReasonerDeviceBusyException(lanesStopped);
        // The flag is checked again after the lease is granted, because a finite read may have
        // claimed the card while the lease was being awaited. The barrier keeps that second read
        // from being satisfied by the earlier one.
        Interlocked.MemoryBarrier();
        if (Volatile.Read(ref _finiteBesideReaderOnItsCard))
        {
            // The lease is released before throwing, so a refused borrow never leaves the shared
            // reader locked.
            lease.Dispose();
            throw new ReasonerDeviceBusyException(lanesStopped);
        }
        try
        {
            // The local recogniser's workers retire only after the lease is held. If retirement
            // fails or is cancelled, the catch releases the lease so it is not held by nobody.
            if (LocalOcr is { } local)
                await local.RetireAllWorkersBeforeSemanticAsync(token, false);
            return lease;
        }
        catch
        {
            lease.Dispose();
            throw;
        }
    }

    /// <summary>
    /// The slow half of the yield: until the desktop lends its card, this owns nothing and
    /// releases the moment the desktop ends. Lending a full grant stops every live lane
    /// first, so nothing of this run's stays on the card.
    /// </summary>
    internal Task<GraphicsPlacement.ReasonerCardLease> TakeReasonerCardAsync(
        int requiredFreeMib,
        CancellationToken token,
        Func<bool> giveWay = null,
        Action<GraphicsPlacement.LentCardLanes> lent = null) =>
        GraphicsPlacement.TryTakeReasonerCardAsync(
            requiredFreeMib,
            giveWay is null && lent is null
                ? LendReasonerCardLanesAsync
                : async (card, cancel) =>
                {
                    if (giveWay is not null && giveWay())
                        throw new ReasonerDeviceBusyException(false);
                    var taken = await LendReasonerCardLanesAsync(card, cancel);
                    lent?.Invoke(taken);
                    return taken;
                },
            token);

    /// <summary>
    /// Which lanes a free-card grant stops, named while they are sealed: the connection's
    /// own, and every card reader bound to the given card. A reader on any other card keeps
    /// its lanes through the whole grant.
    /// </summary>
    private async Task<GraphicsPlacement.LentCardLanes> LendReasonerCardLanesAsync(string card, CancellationToken token)
    {
        var parts = new List<GraphicsPlacement.LentCardLanes>();
        try
        {
            var own = await _semantic.LendReplicaOnCardAsync(card, token);
            if (own is not null)
                parts.Add(own);
            // Distinct keeps a reader from lending twice when the run's own reader is also the
            // shared one.
            foreach (var reader in new[] { _finiteOcr, LocalSharedOcr }
                .OfType<ILocalPageReader>().Distinct())
            {
                var lent = await reader.LendCardLanesAsync(card, token);
                if (lent is not null)
                    parts.Add(lent);
            }
        }
        catch
        {
            foreach (var part in parts)
                part.Dispose();
            throw;
        }
        return GraphicsPlacement.LentCardLanes.Combine(card, parts);
    }

    internal async Task<AiReviewLease> StartAiReviewAsync(
        CancellationToken token,
        Func<bool> keepOffSharedDevice = null)
    {
        // A processor-chosen reviewer with no seam needs no device. Every other case borrows one
        // before the session starts.
        IDisposable lease = Reasoner is null && ProcessorReviewer.Chosen()
            ? NoDeviceBorrowed.Instance
            : await BorrowReasonerDeviceAsync(token, keepOffSharedDevice: keepOffSharedDevice);
        try
        {
            // This dispose releases the lease if session creation fails. Once ownership
            // passes to the session below, the lease must remain open until the turn ends.
            var keepLease = lease;
            var session = await FilingAdvisorClient.StartAiReviewSessionAsync(
                token, _semantic.RecordDeviceBorrowerFailure, Reasoner);
            return new AiReviewLease(keepLease, session);
        }
        catch
        {
            lease.Dispose();
            throw;
        }
    }

    /// Whether a lease holds the host's runtime. The CPU-only constant and a granted card
    /// reservation stand aside from it; every other lease may own a software OCR lock.
    internal static bool HoldsSharedDevice(IDisposable lease) => lease is not (
        NoDeviceBorrowed or GraphicsPlacement.ReasonerCardLease);

    /// <summary>
    /// The reader client's seam, named once. Every lifecycle consequence branches on
    /// whether a seam exists at all.
    /// </summary>
    internal IReasonerConnection Reasoner => _semantic.Reasoner;

    /// <summary>
    /// Whether the reviewer model is installed. Through a seam the proof is the
    /// connection's own; through the owned service this remains the model pull.
    /// </summary>
    internal bool AiReviewerInstalled() => Reasoner is null
        ? FilingAdvisorClient.AiReviewerInstalled()
        : FilingAdvisorClient.AiReviewerInstalled(Reasoner);

    /// <summary>
    /// Whether this workstation can run the reviewer model — installed or not — so a
    /// surface can offer its preparation here.
    /// </summary>
    internal bool AiReviewCapable() => Reasoner is null
        ? AiReviewWorkstation.Capable()
        : FilingAdvisorClient.AiReviewerInstalled(Reasoner);

    /// <summary>
    /// Whether Ask AI may be offered here at all. Through a seam the connection's own tag
    /// list proves the model, so no card gate precedes it. The managed host asks through
    /// the card gate and the model pull.
    /// </summary>
    internal bool AskAiCapable() => Reasoner is null
        ? AiReviewWorkstation.CardCapable() && FilingAdvisorClient.BonsaiReviewerInstalled()
        : HostAsksAi && FilingAdvisorClient.AiReviewerInstalled(Reasoner);

    /// <summary>
    /// The hosts' declaration that this workstation will ask AI.
    /// </summary>
    internal bool HostAsksAi { get; set; }

    /// <summary>
    /// Proposes replacement rules for a learning job, borrowing the reasoning device for
    /// the turn like every other reasoning reader. A pass with reader-visible examples
    /// asks for the larger free-card amount; a text-only pass asks for less.
    /// </summary>
    internal async Task<LearningRuleProposals> ProposeLearningRulesAsync(
        LearningRuleRequest request,
        CancellationToken token)
    {
        var visualRules = request.Training.Any(example => example.SourcePages.Count > 0);
        // A text-only pass asks for 10240 MiB of free card memory; a pass whose examples carry
        // source pages asks for 11264 MiB.
        using (await BorrowReasonerDeviceAsync(
                token, visualRules ? 11264 : 10240))
        {
            var reasoner = await FilingAdvisorClient.StartSetupSchemaSessionAsync(
                token, _semantic.RecordDeviceBorrowerFailure, visualRules, Reasoner,
                ReasonerUse.LearningRules);
            try
            {
                return await reasoner.ProposeReadingRulesAsync(request, token);
            }
            finally
            {
                // The null check covers a session start that produced no reasoner. The device
                // borrow is still released by the enclosing using.
                if (reasoner is not null) await reasoner.DisposeAsync();
            }
        }
    }

    /// <summary>
    /// Why Enhanced OCR cannot run on this computer, once a failure has said so.
    /// </summary>
    internal string EnhancedOcrUnavailableReason => Volatile.Read(ref _enhancedOcrUnavailableReason);

    internal void NoteEnhancedOcrFailure(Exception error)
    {
        var reason = EnhancedOcrUnavailability.ReasonOf(error);
        // An error that yields no unavailability reason is not treated as a machine limit, and it
        // changes nothing.
        if (reason is null)
            return;
        ComponentHealth.MarkNotWorking("enhanced-ocr", reason, null);
        // Only the first failure with a reason is stored and logged. Later failures still mark the
        // component, but they keep the first reason and write no log line.
        if (Interlocked.CompareExchange(ref _enhancedOcrUnavailableReason, reason, null) is null)
            EngineLog.Write($"Enhanced OCR is unavailable on this computer: {EngineLogTerm.Word(reason)}; pages keep Standard reading for the rest of this engine session.");
    }

    internal bool IsFiniteOcrCapacityActive => _finiteOcrGroup is not null;

    internal static bool IsRequestScopedFiniteOwner(string owner) =>
        owner is not null
        && (owner.StartsWith(RequestScopedEnhancedDirectOwner, StringComparison.Ordinal)
            || owner.StartsWith(RequestScopedEnhancedEscalationOwner, StringComparison.Ordinal));

    internal bool IsFolderPreparationCapacityActive
    {
        get
        {
            // The group is read with Volatile so the null check and the owner test use one
            // snapshot.
            var group = Volatile.Read(ref _finiteOcrGroup);
            return group is not null && !IsRequestScopedFiniteOwner(group);
        }
    }

    internal bool FiniteOcrExclusiveCapacity { get; private set; }

    /// <summary>
    /// Whether the local recogniser started on a card that no semantic runtime holds or is
    /// starting on.
    /// </summary>
    internal bool CardHoldsNoReader =>
        LocalOcr?.StartupLanePlan is { UsesGpu: true }
        && !_semantic.RuntimeResidentOrStarting;

    /// <summary>
    /// Whether a finite read should take the reader exclusively: never when a capture
    /// already has recovered pages or a file's page count is unknown, always on a card that
    /// holds no reader, and otherwise once the captures run past a hundred pages.
    /// </summary>
    internal static bool PreferExclusiveFiniteOcr(
        IReadOnlyList<FiniteOcrCapture> captures,
        Func<string, bool> hasRecoveredPages,
        Func<string, int?> countPages,
        bool cardHoldsNoReader = false)
    {
        // A null or empty capture list never asks for exclusive reading.
        if (captures is null || captures.Count == 0)
            return false;
        // On a card that holds no reader, size does not matter: the read is exclusive unless some
        // capture already has recovered pages.
        if (cardHoldsNoReader)
            return !captures.Any(capture => hasRecoveredPages(capture.CaptureId));
        var counted = 0;
        foreach (var capture in captures)
        {
            // Any capture that already has recovered pages settles the answer as non-exclusive,
            // even when an earlier file had counted many pages.
            if (hasRecoveredPages(capture.CaptureId))
                return false;
            foreach (var file in capture.Files)
            {
                var count = countPages(file);
                // A page count that is missing, zero or negative means the size cannot be trusted,
                // so the whole set reads non-exclusively.
                if (count is not > 0)
                    return false;
                // Adding this file's pages would carry the total past one hundred, so the answer
                // is decided without counting the rest. Comparing against 100 - counted avoids
                // adding first, so the sum never grows past the threshold.
                if (count > 100 - counted)
                    return true;
                counted += count.Value;
            }
        }
        return false;
    }

    /// <summary>
    /// Sizes the local reader's Enhanced lanes beside the readers live on each card.
    /// </summary>
    private static ResourceBudget.OcrLanePlan EnhancedLanesBesideReaders(bool oneDocument)
    {
        var tenants = GraphicsPlacement.LiveTenants();
        return ResourceBudget.Detect().PlanEnhancedLanesBesideReaders(
            GraphicsPlacement.PinnedPlacement,
            GraphicsCards.FreeByCard(false, out _),
            card => tenants.ContainsKey((card.ToUpperInvariant(), "reader")),
            oneDocument);
    }

    private static bool LanesOnReaderCard(ResourceBudget.OcrLanePlan plan)
    {
        var reader = GraphicsPlacement.PinnedPlacement?.ReaderUuid;
        // With no pinned reader card, every plan counts as sharing the reader's card. Card ids
        // compare without case.
        return reader is null || (plan.LaneCards?.Contains(
            reader, StringComparer.OrdinalIgnoreCase) ?? false);
    }

    /// <summary>
    /// What an Enhanced lane grant asks of a card with a resident one-card reader. When the
    /// first reading does not fit a lane, idle lanes are given back — compacted first, then
    /// stopped — and the card is re-measured once after each give-back that changed
    /// anything before the plan is read again.
    /// </summary>
    internal static async Task<ResourceBudget.OcrLanePlan> EnhancedLaneBesideOneCardReaderAsync(
        bool pinnedPlacement,
        bool readerResidentOnCard,
        Func<(int Free, bool Measured)> probe,
        Func<Task<int>> compactIdleLanes,
        bool? displayActive = null,
        Func<Task<int>> stopIdleLanes = null) =>
        (await PlanEnhancedLaneBesideOneCardReaderAsync(
            pinnedPlacement, readerResidentOnCard, probe, compactIdleLanes,
            displayActive, stopIdleLanes)).Plan;

    internal static async Task<(ResourceBudget.OcrLanePlan Plan, int FreeMb, bool Measured)>
        PlanEnhancedLaneBesideOneCardReaderAsync(
            bool pinnedPlacement,
            bool readerResidentOnCard,
            Func<(int Free, bool Measured)> probe,
            Func<Task<int>> compactIdleLanes,
            bool? displayActive = null,
            Func<Task<int>> stopIdleLanes = null)
    {
        // The one-card path applies only when placement is not pinned and a reader is resident on
        // the card. Otherwise no plan is made here and the caller plans another way.
        if (pinnedPlacement || !readerResidentOnCard)
            return (null, 0, false);
        var (free, measured) = probe();
        var plan = ResourceBudget.PlanEnhancedLaneBesideOneCardReader(
            free, measured, true, displayActive);
        if (plan is not null) return (plan, free, true);
        // An unmeasured first reading gives no basis for giving lanes back, so nothing is
        // compacted or stopped.
        if (!measured)
            return (null, free, false);
        // Two give-backs, in the order they may be spent: a compaction, then a stop of
        // every idle lane. Each that changed anything is re-measured once before the plan
        // is consulted again.
        foreach (Func<Task<int>> giveBack in new Func<Task<int>>[] { compactIdleLanes, stopIdleLanes })
        {
            // A give-back that is absent or changed nothing (returned 0) skips the re-measure,
            // since the card's free memory cannot have grown.
            if (giveBack is null || await giveBack() == 0)
                continue;
            // A stop frees its lanes' memory asynchronously, so its reading waits to settle.
            (free, measured) = giveBack == stopIdleLanes
                ? SettledReading(probe)
                : probe();
            if (!measured)
                return (null, free, false);
            plan = ResourceBudget.PlanEnhancedLaneBesideOneCardReader(
                free, measured, true, displayActive);
            // A plan is returned only with a measured reading, so Measured is reported as true.
            if (plan is not null) return (plan, free, true);
        }
        // Both give-backs are spent with no lane fitting. The last reading is returned so the
        // caller can report it.
        return (null, free, measured);
    }

    /// Give-back re-measures wait for the card's free reading to settle, pausing between
    /// observations; the reading counts as measured once any observation was.
    private static (int Free, bool Measured) SettledReading(
        Func<(int Free, bool Measured)> probe)
    {
        var readings = 0;
        int? read()
        {
            var (free, measured) = probe();
            if (!measured) return null;
            readings++;
            return free;
        }

        // This takes at most 12 observations with a 150 ms pause between them unless ProbePause
        // replaces it; 128 is the settling bound passed to the budget. Unmeasured observations
        // count as no reading.
        var free = ResourceBudget.WaitForSettledReading(
            read, ProbePause ?? (() => Thread.Sleep(150)), 12, 128);
        // The settled value counts as measured if even one observation was measured, not only the
        // last one.
        return (free, readings > 0);
    }

    /// <summary>
    /// The pause between settling observations; unset, a short sleep.
    /// </summary>
    internal static Action? ProbePause { get; set; }

    /// <summary>
    /// Whether the only known card drives a display, or null unless exactly one card is known.
    /// </summary>
    private static Nullable<bool> OneCardDisplayActive()
    {
        var cards = GraphicsPlacement.Known?.Cards;
        // With zero cards or several cards, no single display state applies, so null leaves the
        // decision to the planner.
        if (cards is null || cards.Count != 1)
            return null;
        return cards[0].Card.DisplayActive;
    }
}
