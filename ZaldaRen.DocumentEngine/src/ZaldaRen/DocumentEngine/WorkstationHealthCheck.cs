namespace ZaldaRen.DocumentEngine;

using System.Security.Cryptography;
using System.Text;

/// <summary>
/// Answers one question - what is running where on this computer - from the runtimes' own start-up
/// records and the graphics adapter survey, and builds the workstation health report from them.
/// </summary>
internal static class WorkstationHealthCheck
{
    private const string GraphicsCard = "Graphics card";
    private const string Processor = "Processor";

    internal const string IdleStatus = "Idle";
    internal const string StartingStatus = "Still starting";

    private const string ExtractionCost = "Expect roughly 10x to 100x slower document understanding until this is fixed.";
    private const string RecognitionCost = "Expect roughly 4x slower page reading until this is fixed.";

    /// <summary>
    /// The smallest dedicated memory, in MiB, of an NVIDIA card the AI review pass accepts.
    /// </summary>
    internal const int AiReviewMinimumCardMib = 11776;

    /// <summary>
    /// The least model weight, in MiB, that proves the model is resident on the card.
    /// </summary>
    private const double MinimumCardWeightsMib = 1024;

    /// <summary>
    /// The free graphics memory, in MiB, page reading needs when its plan is selected.
    /// </summary>
    private const int RecognitionMinimumFreeMib = 3072;

    /// <summary>
    /// Order matters: Build picks the first entry any component carries, so reordering changes the
    /// overall verdict. Every verdict string a component can produce must appear here.
    /// </summary>
    private static readonly string[] VerdictSeverity = ["running-on-cpu", "unavailable", "verified-gpu", "by-design-cpu"];

    /// <summary>
    /// Matched as substrings, case-insensitively, against device and provider names. "dml" and
    /// "hip" are short, so any name containing them counts as a graphics device.
    /// </summary>
    private static readonly string[] GraphicsDeviceNames =
        ["cuda", "tensorrt", "rocm", "migraphx", "hip", "directml", "dml", "vulkan", "metal", "musa", "cann", "sycl", "xpu"];

    /// <summary>
    /// A fingerprint of the provider and of each file's identity (full path, length and last write time),
    /// so that any change to the inputs behind a verdict changes the key.
    /// </summary>
    internal static string ConfigurationKey(string provider, IEnumerable<string> paths) =>
        Fingerprint(provider + "|" + string.Join("|", paths.Select(
            path =>
            {
                // One unreadable path must not make the whole key throw. An unreadable file is still a
                // changed identity: it names the path, so the key changes with the state.
                if (path is null)
                {
                    // A null path collapses to one marker string, so two null entries are
                    // indistinguishable apart from their position.
                    return "missing";
                }

                try
                {
                    var info = new FileInfo(path);

                    // Last write time is taken in UTC ticks, so a change of time zone does not
                    // change the key. A path that does not exist keeps its raw form and does not
                    // throw.
                    return info.Exists ? $"{info.FullName}|{info.Length}|{info.LastWriteTimeUtc.Ticks}" : path + "|missing";
                }
                catch (IOException)
                {
                    return path + "|unreadable";
                }
                catch (UnauthorizedAccessException)
                {
                    return path + "|unreadable";
                }
            })));

    private static string Fingerprint(string value) =>
        Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(value)));

    /// <summary>
    /// True when reading on the processor is the intended outcome: the model and the processor runtime
    /// are installed, and either the processor was requested or the survey read the adapters and found
    /// no usable card and no supported card whose driver did not respond.
    /// </summary>
    internal static bool ProcessorOnlyByDesign(bool modelInstalled, bool processorRuntimeInstalled,
        string requestedProvider, GraphicsAdapterSurvey survey) =>
        modelInstalled && processorRuntimeInstalled && (requestedProvider == "cpu"
            || (survey.Enumerated && !survey.AnyUsableCard && survey.SupportedButUnreachable.Count == 0));

    /// <summary>
    /// The production entry: reads both conditions off the configured client and a fresh adapter survey.
    /// </summary>
    internal static bool ProcessorOnlyByDesign(SemanticExtractionClient semantic) =>
        ProcessorOnlyByDesign(semantic.ModelInstalled, semantic.ProcessorRuntimeInstalled,
            semantic.RequestedProvider, GraphicsAdapters.Detect(false));

    /// <summary>
    /// Waits for both the understanding and the reading runtimes' evidence before the report is built,
    /// unless reading on the processor is by design.
    /// </summary>
    internal static Task WaitForRuntimeEvidenceAsync(bool processorOnlyByDesign, Func<Task> semantic, Func<Task> ocr) =>
        processorOnlyByDesign ? Task.CompletedTask : Task.WhenAll(semantic(), ocr());

    /// <summary>
    /// Builds the whole report from the running clients, the two library probes and the graphics
    /// adapter survey.
    ///
    /// <paramref name="reachability" /> is the last batch's model reachability: when documents in it
    /// were never put to the model, the extraction row and the summary name them.
    /// </summary>
    public static WorkstationHealthReport Build(string engineVersion,
        SemanticExtractionClient semantic,
        ILocalPageReader ocr,
        AcceleratorReport barcode,
        AcceleratorReport rasterization,
        RecordedStageRates rates,
        ModelReachabilityReport reachability = null)
    {
        // One survey is taken for the whole report, so every row, the summary and the transcript
        // agree on the same adapter snapshot.
        var survey = GraphicsAdapters.Detect(false);
        var components = new List<AcceleratorReport>
        {
            // Each stamped with the speed-boost configuration key of its client at this read.
            Extraction(semantic, survey, rates, reachability) with { SpeedBoostConfigurationKey = semantic.SpeedBoostConfigurationKey },
            Recognition(ocr, survey, rates) with { SpeedBoostConfigurationKey = ocr.SpeedBoostConfigurationKey },
            barcode,
            rasterization
        };

        // VerdictSeverity is ordered worst first, so the report takes the worst verdict any
        // component holds. One component on the processor against expectation outranks everything
        // else, and "by-design-cpu" wins only when nothing worse is present. A component verdict
        // outside this list would make First throw, because no candidate would match.
        var verdict = VerdictSeverity.First(candidate => components.Any(component => component.Verdict == candidate));

        var report = new WorkstationHealthReport(
            DateTimeOffset.Now,
            engineVersion,
            verdict,
            Summarise(verdict, components, survey, reachability),
            components,
            string.Empty,
            reachability,
            ProcessorOnlyByDesign(semantic.ModelInstalled, semantic.ProcessorRuntimeInstalled,
                semantic.RequestedProvider, survey),
            survey.AnyUsableCard && ResourceBudget.EnhancedOcrCanUseCard,
            [.. survey.Adapters
                .Select(adapter => adapter.Name).Distinct()],
            survey.Enumerated
                ? Fingerprint(string.Join("|", survey.Adapters
                    .Select(adapter => $"{adapter.Name}:{adapter.DedicatedMemoryMegabytes}")
                    .Order(StringComparer.Ordinal)))
                : null,
            AiReviewCapable(survey) || ProcessorReviewer.Installed(),
            FilingAdvisorClient.AiReviewerInstalled(),
            ComponentHealth.Report(),
            FallbackRegister.Taken(),
            AiReviewCapable(survey) && !GraphicsPlacement.EveryCardDisallowed());
        // The transcript is built from the finished report, so it must be attached last, after
        // every other field is set.
        return report with { Diagnostic = Transcribe(report, survey) };
    }

    /// <summary>
    /// True when the hardware runs the AI review pass: a usable card is in hand and an NVIDIA adapter
    /// has at least <see cref="AiReviewMinimumCardMib" /> of dedicated memory.
    /// </summary>
    internal static bool AiReviewCapable(GraphicsAdapterSurvey survey) =>
        survey.AnyUsableCard && survey
            .Adapters
            .Any(adapter => adapter.IsNvidia && adapter.DedicatedMemoryMegabytes >= AiReviewMinimumCardMib);

    private static bool AnyUnreachable(ModelReachabilityReport reachability) =>
        reachability is not null && reachability.UnreachableDocuments > 0;

    /// <summary>
    /// The evidence row naming the unread-document count, in the same shape every other fact takes in
    /// the panel. <c>0 of 3</c> is the good news.
    /// </summary>
    private static AcceleratorEvidence ReachabilityFact(ModelReachabilityReport reachability) =>
        new(
            "Documents in the last batch the model was never reached for",
            $"{reachability.UnreachableDocuments} of {reachability.DocumentsAttempted}",
            reachability.UnreachableDocuments == 0
                ? "Every document in that batch was actually put to the model."
                : "Their empty values are unasked questions, not readings. " + (reachability.FirstReason ?? "The runtime could not be reached."));

    /// <summary>
    /// The document-understanding component: where the model runs, plus, when the last batch had
    /// documents the model was never reached for, a reason, cost and remedy that name them first.
    /// </summary>
    private static AcceleratorReport Extraction(SemanticExtractionClient semantic,
        GraphicsAdapterSurvey survey,
        RecordedStageRates rates,
        ModelReachabilityReport reachability)
    {
        var report = ExtractionDevice(semantic, survey, rates);
        if (reachability is null)
        {
            return report;
        }

        // The reachability fact goes in beside the runtime's own facts, whether the count is zero or not.
        report = report with { Evidence = [.. report.Evidence, ReachabilityFact(reachability)] };

        if (!AnyUnreachable(reachability))
        {
            return report;
        }

        // FirstReason is added as it stands and may be null, which leaves a trailing space. That
        // is why TrimEnd is applied when there is no prior reason.
        var reason = $"{reachability.UnreachableDocuments} of the {reachability.DocumentsAttempted} documents in the last batch were NOT READ: "
            + "the reading model could not be reached for them, so their fields are empty because nothing was asked, not because nothing was found. "
            + reachability.FirstReason;

        // The unread-document reason, cost and remedy go in front of the device's own, because
        // unread documents outweigh a slow device.
        return report with
        {
            Reason = string.IsNullOrEmpty(report.Reason) ? reason.TrimEnd() : $"{reason} {report.Reason}",
            Cost = string.IsNullOrEmpty(report.Cost)
                ? "Those documents carry no readings at all; anything scored, exported or learned from them is scored from silence."
                : $"Those documents carry no readings at all. {report.Cost}",
            Remedy = string.IsNullOrEmpty(report.Remedy)
                ? "Restart ZaldaRen, then read that batch again."
                : $"Read that batch again once the runtime answers. {report.Remedy}"
        };
    }

    /// <summary>
    /// Whether document understanding is on the card or the processor right now, and why.
    ///
    /// A running runtime says where its model weights went. At least
    /// <see cref="MinimumCardWeightsMib" /> of weights on a named device proves the card is in use;
    /// less than that means the reading is happening on the processor.
    /// </summary>
    internal static AcceleratorReport ExtractionDevice(SemanticExtractionClient semantic,
        GraphicsAdapterSurvey survey,
        RecordedStageRates rates)
    {
        var expected = semantic.RequestedProvider == "cpu" ? Processor : survey.AnyUsableCard ? GraphicsCard : Processor;
        var rate = rates?.Extraction?.ToMeasured("recent completed batches");
        if (!semantic.IsAvailable)
        {
            // Each missing pack is named by what it carries, so a machine with the model but no runtime
            // is not told that neither is installed.
            var (state, why, remedy) = !semantic.ModelInstalled && !semantic.AnyRuntimeInstalled
                ? ("Not installed",
                    "Neither the document understanding model nor the runtime that loads it is on this computer.",
                    "Install the document understanding model pack and the document understanding runtime pack.")
                : !semantic.ModelInstalled
                    ? ("Model missing",
                        "The document understanding runtime is on this computer, but the model it loads is not - so there is nothing for it to read with.",
                        "Install the document understanding MODEL pack. The runtime pack is already present; reinstalling it will not help.")
                    : ("Runtime missing",
                        "The document understanding model is on this computer, but the runtime that loads it is not - so the weights are here and nothing can run them.",
                        "Install the document understanding RUNTIME pack. The model pack is already present; reinstalling it will not help.");

            return new AcceleratorReport("extraction", "Reading documents", expected, state, "unavailable",
                new[]
                {
                    new AcceleratorEvidence("Document understanding model", semantic.ModelInstalled ? "installed" : "not found", null),
                    new AcceleratorEvidence("Document understanding runtime", semantic.AnyRuntimeInstalled ? "installed" : "not found", null)
                },
                rate, why, "Documents cannot be read at all until both are installed.", remedy);
        }

        var evidence = semantic.StartupEvidence;
        if (semantic.ActiveRuntimeName is null)
        {
            // Idle and not-yet-loaded are alike: the process is not here, and the next demand starts it.
            var idle = semantic.RuntimeIsIdle;
            var notLoaded = !idle && semantic.RuntimeNotLoaded;
            // Counts as ready on the card only when idle, not in processor mode, and the last
            // start-up record showed at least 1024 MiB of weights on a named device. The same
            // threshold applies to the live verdict further down.
            var readyOnCard = idle && semantic.RequestedProvider != "cpu" && evidence.DeviceId is not null
                && evidence.AcceleratorModelBufferMib >= MinimumCardWeightsMib;
            return new(
                "extraction", "Reading documents", expected,
                idle || notLoaded ? IdleStatus : StartingStatus, "unavailable",
                StartupFacts(semantic, evidence), rate,
                idle ? "Document reading released its resources while idle. It starts again when a document needs reading."
                    : notLoaded ? "Document reading is ready. The reader loads on the first document."
                        : "The reading runtime has not finished starting, so it cannot yet say what it loaded onto.",
                null, idle || notLoaded ? null : "Check again in a moment.",
                readyOnCard, null, semantic.RequestedProvider == "cpu" ? null : semantic.RefusedRuntimeReason);
        }

        var cardWeights = evidence.AcceleratorModelBufferMib;
        var facts = StartupFacts(semantic, evidence);

        // Processor mode is checked before the weight evidence, so a requested processor run is
        // always "by-design-cpu" whatever the start-up record shows.
        if (semantic.RequestedProvider == "cpu")
        {
            return new AcceleratorReport("extraction", "Reading documents", expected,
                Processor, "by-design-cpu", facts, rate,
                "Processor mode was requested for this run.",
                "Document understanding is supported, but it can take roughly 10x to 100x longer than on a supported graphics card.",
                null);
        }

        // Weights, not the named device or the offloaded-layer count, are the proof. For example,
        // 512 MiB on a named card is still reported as the processor.
        if (evidence.DeviceId is not null && cardWeights >= MinimumCardWeightsMib)
        {
            return new AcceleratorReport("extraction", "Reading documents", expected,
                evidence.DeviceName ?? evidence.DeviceId, "verified-gpu", facts, rate, null, null, null);
        }

        if (evidence.DeviceId is not null)
        {
            var device = evidence.DeviceName ?? evidence.DeviceId;
            // A null weight figure means no weights were placed. A figure under 1024 MiB names the
            // actual amount that reached the device.
            var shortfall = cardWeights is { } weights
                ? $"Only {Megabytes(weights)} of model weights reached {device}. "
                    + $"This model needs at least {Megabytes(MinimumCardWeightsMib)} resident on the card, so the reading is happening on the processor."
                : device + " was found, but no model weights were placed on it.";

            return new AcceleratorReport("extraction", "Reading documents", expected,
                "Processor (with " + device + " present)", "running-on-cpu", facts, rate,
                shortfall, ExtractionCost,
                "Close other programs using the card, then restart ZaldaRen. If it stays this way, reinstall the model runtime pack.");
        }

        // From here on no device was named by the runtime. The remaining checks go from the most
        // specific cause to the least, and the final return is the fallback when the runtime
        // loaded silently into system memory.
        if (!survey.AnyUsableCard)
        {
            return NoUsableCard("extraction", "Reading documents", expected, survey, facts, rate,
                "reading runs on the processor", "read documents roughly 10x to 100x faster");
        }

        var cards = string.Join(", ", survey.UsableCards);
        if (!semantic.GpuRuntimeInstalled)
        {
            var (missingEvidence, missingRemedy) = DescribeMissingGpuRuntime(cards, semantic.GpuRuntimeRepairPending);
            return new AcceleratorReport("extraction", "Reading documents", expected,
                Processor, "running-on-cpu", facts, rate, missingEvidence, ExtractionCost, missingRemedy);
        }

        if (semantic.StandsInForCard)
        {
            return new AcceleratorReport("extraction", "Reading documents", expected,
                Processor, "running-on-cpu", facts, rate,
                semantic.StandsInForCrowdedCard
                    ? "The graphics card's memory was too full for the reader, so the processor is reading for now."
                    : "The graphics card could not start the reader in time because this computer was busy, so the processor is reading for now.",
                ExtractionCost,
                "Nothing to do: reading moves back to the graphics card by itself as soon as the card can take it.");
        }

        var refusedReason = semantic.RefusedRuntimeReason;
        if (!string.IsNullOrEmpty(refusedReason))
        {
            return new AcceleratorReport("extraction", "Reading documents", expected,
                Processor, "running-on-cpu", facts, rate,
                "The graphics version of the reading runtime is installed but would not start, so ZaldaRen fell back to the processor. It reported: " + refusedReason,
                ExtractionCost,
                "Restart ZaldaRen once. If it still uses the processor, open Settings > Performance and choose Copy for support before reinstalling anything.");
        }

        // If the start-up record never settled whether an accelerator was present, the verdict
        // stays "unavailable" rather than blaming an incomplete pack.
        if (!evidence.AcceleratorPresenceSettled)
        {
            return new AcceleratorReport("extraction", "Reading documents", expected,
                "Not established", "unavailable", facts, rate,
                "The reading runtime is running, but its start-up record does not say which device it loaded onto, so this cannot be answered either way yet.",
                null, "Read a page, or check again after the next restart.");
        }

        return new AcceleratorReport("extraction", "Reading documents", expected,
            Processor, "running-on-cpu", facts, rate,
            cards + " is installed and the graphics version of the reading runtime is running, but it could not reach the card and loaded the whole model into system memory instead. "
            + "This happens when the runtime pack arrived incomplete - one of the files it needs is missing, and it falls back silently rather than reporting an error.",
            ExtractionCost, "Reinstall the model runtime pack.");
    }

    /// <summary>
    /// The graphics version of the reader is not installed, so the processor read is expected. There are
    /// two ways that can be true: the pack was never applied on this computer, or it was applied and
    /// part of it is missing and a repair is pending.
    /// </summary>
    internal static (string Evidence, string Remedy) DescribeMissingGpuRuntime(string cardNames, bool repairPending) =>
        repairPending
            ? ($"{cardNames} is available, but part of ZaldaRen's graphics reader is missing. "
                + "ZaldaRen is using the processor until it is repaired.",
                "Connect this computer to the internet and restart ZaldaRen so it can repair the graphics reader.")
            : ($"{cardNames} is available, but ZaldaRen's graphics reader has not been installed.",
                "Connect this computer to the internet and restart ZaldaRen so it can install the graphics reader.");

    /// <summary>
    /// The verdict for a stage when no usable card is in hand, phrased by which reason is the actual one
    /// on this computer.
    /// </summary>
    internal static AcceleratorReport NoUsableCard(string component,
        string title,
        string expected,
        GraphicsAdapterSurvey survey,
        IReadOnlyList<AcceleratorEvidence> facts,
        MeasuredRate rate,
        string work,
        string benefit)
    {
        (string evidence, string remedy) = survey switch
        {
            null => (
                $"ZaldaRen found no graphics card it can use on this computer, so {work}.",
                $"A supported graphics card would {benefit}."),
            { Enumerated: false } => (
                $"ZaldaRen could not read this computer's list of graphics adapters, so it cannot say what is fitted. For now {work}.",
                "If this computer has a graphics card, check that ZaldaRen is permitted to read the system device list."),
            { SupportedButUnreachable.Count: > 0 } s => (
                $"{Names(s.SupportedButUnreachable)} is fitted, but its display driver did not respond, so ZaldaRen cannot reach it and {work}.",
                "Install or repair the NVIDIA display driver, then restart ZaldaRen."),
            { MissingVendorDriver.Count: > 0 } s => (
                $"{Makers(s.MissingVendorDriver)} graphics hardware is fitted, but {NoDriver(s.MissingVendorDriver)}, "
                + $"so ZaldaRen cannot tell whether it can use it, and {work}.",
                $"Install the {Makers(s.MissingVendorDriver)} {DriverWord(s.MissingVendorDriver)}, then restart ZaldaRen so it can check it."),
            { Adapters: { Count: > 0 } } s => (
                $"This computer's graphics hardware is {Names(s.Adapters)}, which ZaldaRen does not use for this work - "
                + $"it runs on NVIDIA graphics cards, so {work}.",
                $"Fitting a supported graphics card would {benefit}."),
            _ => (
                $"No graphics adapter was found on this computer, so {work}.",
                $"A supported graphics card would {benefit}.")
        };

        // An unreadable adapter list is "unavailable" because the outcome cannot be judged. A card
        // whose driver did not respond is "running-on-cpu", and every other no-card case is by
        // design.
        return new(component, title, expected, Processor, !survey.Enumerated ? "unavailable" : survey.SupportedButUnreachable.Count > 0 ? "running-on-cpu" : "by-design-cpu",
            facts, rate, evidence, null, remedy);
    }

    private static string Names(IReadOnlyList<GraphicsAdapter> adapters) =>
        string.Join(", ", adapters.Select(adapter => adapter.Name).Distinct());

    /// <summary>
    /// Adapters with no maker are dropped, so an empty maker list yields an empty string here.
    /// </summary>
    private static string Makers(IReadOnlyList<GraphicsAdapter> adapters) =>
        string.Join(" and ", adapters.Select(adapter => adapter.Maker).OfType<string>().Distinct());

    private static string NoDriver(IReadOnlyList<GraphicsAdapter> adapters) =>
        $"it has no {Makers(adapters)} {DriverWord(adapters)} installed";

    private static string DriverWord(IReadOnlyList<GraphicsAdapter> adapters) =>
        adapters.Select(adapter => adapter.Maker).OfType<string>().Distinct().Count() > 1
            ? "display drivers"
            : "display driver";

    /// <summary>
    /// The page-recognition component, which is independent of document understanding.
    ///
    /// The worker's own start-up record and its recent pages are consulted, not the requested device:
    /// a worker that started on a graphics device but has since read its recent pages elsewhere is
    /// reported as running on the processor.
    ///
    /// A worker still inside its start-up (<see cref="ILocalPageReader.WorkerHealth" /> is null) is
    /// reported as still starting.
    /// </summary>
    private static AcceleratorReport Recognition(ILocalPageReader ocr, GraphicsAdapterSurvey survey, RecordedStageRates rates)
    {
        var expected = OcrContract.RequestedProvider == "cpu" ? Processor : survey.AnyUsableCard ? GraphicsCard : Processor;
        var rate = rates?.Recognition?.ToMeasured("recent completed batches");

        if (!ocr.IsAvailable)
        {
            return new("ocr", "Reading pages", expected, "Not installed", "unavailable", [],
                rate, "The page recognition runtime is not on this computer.", "Pages cannot be read at all until it is installed.", "Install the page recognition runtime pack.");
        }

        if (ocr.WorkerHealth is not { } health)
        {
            return new("ocr", "Reading pages", expected, StartingStatus, "unavailable", [],
                rate, "The page recogniser has not finished starting, so it cannot yet say what it loaded onto.", null, "Check again in a moment.");
        }

        var recent = ocr.RecentPages;
        var facts = RecognitionFacts(ocr, health, recent);

        var namesGraphicsDevice = NamesGraphicsDevice(health.Device);
        // Only true counts as on the card. The null case has already returned before this value is
        // used, as long as processor mode was not requested.
        var onGraphicsDevice = namesGraphicsDevice == true;
        // A worker with no recent pages is taken to have stayed put. Otherwise the device that
        // read most of its recent pages must equal the start-up device, ignoring case.
        var stayedOnDevice = recent.LeadingDevice is null
            || recent.LeadingDevice.Equals(health.Device, StringComparison.OrdinalIgnoreCase);

        if (OcrContract.RequestedProvider == "cpu")
        {
            return new("ocr", "Reading pages", expected, Processor, "by-design-cpu", facts,
                rate, "Processor mode was requested for this run.", "Page reading is supported, but a supported graphics card is normally several times faster.", null);
        }

        if (namesGraphicsDevice is null)
        {
            return new("ocr", "Reading pages", expected, health.Device, "unavailable", facts,
                rate, $"The page recogniser reported that it loaded onto \"{health.Device}\", which ZaldaRen cannot identify as either a graphics device or the processor.", null, "Send this report to support - the device name it gave is in the evidence above.");
        }

        // Names the single usable card when there is exactly one, because the worker's own device
        // string, for example "cuda:0", is less useful to support. With two or more cards the
        // worker's string is kept, since it says which one.
        if (onGraphicsDevice && stayedOnDevice)
        {
            return new("ocr", "Reading pages", expected,
                survey.UsableCards.Count == 1 ? survey.UsableCards[0] : health.Device, "verified-gpu", facts, rate,
                null, null, null);
        }

        // Reached when the worker started on a graphics device but its recent pages were mostly
        // read elsewhere.
        if (onGraphicsDevice)
        {
            return new("ocr", "Reading pages", expected, "Processor (started on the graphics card)", "running-on-cpu", facts, rate,
                $"Page reading started on the graphics card, but {recent.OnLeadingDevice} of the last {recent.Sampled} pages were read on the {recent.LeadingDevice}. "
                + "A recogniser that restarts while the card is busy comes back on the processor and stays there.",
                RecognitionCost, "Restart ZaldaRen when the batch finishes.");
        }

        if (!survey.AnyUsableCard)
        {
            return NoUsableCard("ocr", "Reading pages", expected, survey, facts, rate,
                "pages are read on the processor", "read pages several times faster");
        }

        var cards = string.Join(", ", survey.UsableCards);
        if (!health.GraphicsProviderInstalled)
        {
            return new("ocr", "Reading pages", expected, Processor, "running-on-cpu", facts, rate,
                $"{cards} is installed, but the page recognition runtime on this computer was built without graphics support - it offers only {ProviderList(health)}.", RecognitionCost, "Install the page recognition runtime pack for graphics cards.");
        }

        // The memory check must come before the kept-for-reader check. The two differ only by
        // whether the recorded free memory was under or at least 3072 MiB.
        var memoryShortage = RecognitionMemoryShortage(ocr.StartupLanePlan);
        if (memoryShortage is not null)
        {
            return new("ocr", "Reading pages", expected, Processor, "running-on-cpu", facts, rate,
                memoryShortage, RecognitionCost,
                "Close other programs using the graphics card, finish active work, then restart ZaldaRen.");
        }

        var cardKeptForReader = RecognitionCardKeptForReader(ocr.StartupLanePlan);
        if (cardKeptForReader is not null)
        {
            return new("ocr", "Reading pages", expected, Processor, "by-design-cpu", facts,
                rate, cardKeptForReader, null, null);
        }

        // Reaching here means: graphics support is installed, the processor is not what was
        // requested, the plan was not limited by memory, and the runtime still started on the processor.
        return new("ocr", "Reading pages", expected, Processor, "running-on-cpu", facts, rate,
            $"{cards} is installed and the recognition runtime offers graphics support, but page reading started on the processor. The cause has not been established.",
            RecognitionCost, "Finish active work and restart ZaldaRen. If Speed boost stays off, contact support.");
    }

    /// <summary>
    /// Why page reading was planned on the processor when too little graphics memory was free at the
    /// moment its plan was selected; null otherwise.
    /// </summary>
    internal static string RecognitionMemoryShortage(ResourceBudget.OcrLanePlan plan) =>
        !plan.UsesGpu && plan.FreeGraphicsMemoryAtPlanningMib is >= 0 and < RecognitionMinimumFreeMib
            ? $"Not enough available graphics memory at startup: {plan.FreeGraphicsMemoryAtPlanningMib} MiB was free when the page-reading plan was selected. This is not a current memory reading."
            : null;

    /// <summary>
    /// Why page reading was planned on the processor when the card had room for it but is kept for
    /// document understanding; null otherwise.
    /// </summary>
    internal static string RecognitionCardKeptForReader(ResourceBudget.OcrLanePlan plan) =>
        !plan.UsesGpu && plan.FreeGraphicsMemoryAtPlanningMib >= RecognitionMinimumFreeMib
            ? "The graphics card is kept for understanding documents, where it helps most, so pages are read on the processor."
            : null;

    /// <summary>
    /// The facts under the understanding runtime's placement claim, each taken from its start-up record
    /// or from the client that runs it.
    /// </summary>
    private static IReadOnlyList<AcceleratorEvidence> StartupFacts(SemanticExtractionClient semantic, RuntimeStartupEvidence evidence)
    {
        var facts = new List<AcceleratorEvidence>
        {
            new("Graphics device named by the runtime", evidence.DeviceId is null
                ? "none" : evidence.DeviceName is { Length: > 0 } name ? $"{evidence.DeviceId} · {name}" : evidence.DeviceId,
                evidence.WeightBearingDevices.Count > 0
                    ? "The device the weights were actually allocated on."
                    : null),
            new("Model weights on the card",
                evidence.AcceleratorModelBufferMib is { } cardWeights ? Megabytes(cardWeights) : "0 MiB",
                "A four-billion-parameter model at four bits cannot be on a card in under " + Megabytes(MinimumCardWeightsMib) + "."),
            new("Model weights in system memory",
                evidence.HostModelBufferMib is { } hostWeights ? Megabytes(hostWeights) : "0 MiB", null)
        };

        if (evidence.WeightBearingDevices.Count > 1)
        {
            facts.Add(new("Model weights by device",
                string.Join("; ", evidence.WeightBearingDevices.Select(device => (device.Name ?? device.Id) + " " + Megabytes(device.ModelBufferMib))),
                "The model is split across more than one device."));
        }

        if (evidence.DeviceWorkingBufferMib is { } workingMemory)
        {
            facts.Add(new("Working memory on the card", Megabytes(workingMemory), "Cache, recurrent state and scratch space."));
        }

        if (evidence.LayersOffloaded is { } offloaded && evidence.LayersTotal is { } totalLayers)
        {
            facts.Add(new("Layers the runtime says it offloaded", $"{offloaded} of {totalLayers}",
                "This line reads the same whether the card was reached or not, so it is context and never proof."));
        }

        if (evidence.DeviceTotalMemoryMib is { } cardMemory)
        {
            facts.Add(new("Memory on the card", Megabytes(cardMemory), null));
        }

        // "not established" is kept apart from "no", so a start-up log that stopped early is never
        // read as proof that no backend exists.
        facts.Add(evidence switch
        {
            { AcceleratorBackendActive: true } => new AcceleratorEvidence("Accelerator backend registered",
                evidence.AcceleratorBackendName is { Length: > 0 } backend ? "yes - " + backend : "yes",
                "The runtime enumerated a device on it, or named it among its own backends."),
            { AcceleratorBackendStated: true } => new AcceleratorEvidence("Accelerator backend registered", "no",
                "The runtime listed no graphics backend and enumerated no graphics device when it started."),
            _ => new AcceleratorEvidence("Accelerator backend registered", "not established",
                "The start-up log did not get far enough to settle this. It is not a finding that none registered.")
        });

        facts.Add(new("Backend in use", semantic.ActiveRuntimeName ?? "none", null));
        facts.Add(new("Documents read at once", semantic.MaxConcurrency.ToString(System.Globalization.CultureInfo.InvariantCulture), null));

        if (!string.IsNullOrEmpty(evidence.Build))
        {
            facts.Add(new("Runtime build", evidence.Build, null));
        }

        if (!string.IsNullOrEmpty(semantic.ActiveRuntimePath))
        {
            facts.Add(new("Runtime location", semantic.ActiveRuntimePath, null));
        }

        return facts;
    }

    private static IReadOnlyList<AcceleratorEvidence> RecognitionFacts(ILocalPageReader ocr, OcrWorkerHealth health, OcrRecentPages recent) =>
        [
            new("Device the recogniser loaded onto", health.Device, null),
            new("Graphics support in the installed runtime", health.GraphicsProviderInstalled ? "yes" : "no", ProviderList(health)),
            new("Device requested", OcrContract.RequestedProvider, null),
            new("Pages read at once", ocr.Lanes.ToString(System.Globalization.CultureInfo.InvariantCulture), null),
            // What the pool actually kept doing, not what it started as, drawn from its recent pages.
            recent.Sampled == 0 ? new AcceleratorEvidence("Most recent pages", "no pages read yet on this run", null) : new AcceleratorEvidence("Most recent pages", $"{recent.OnLeadingDevice} of the last {recent.Sampled} on {recent.LeadingDevice}", "What the recogniser kept doing, not only what it started as.")
        ];

    /// <summary>
    /// Whether the device a worker reported is a graphics device, or the processor, or a device this
    /// client was not built to recognise. <c>null</c> is the third case, deliberately: a device name
    /// this code has never heard of is not collapsed into "the processor".
    /// </summary>
    private static bool? NamesGraphicsDevice(string device)
    {
        if (device.Equals("cpu", StringComparison.OrdinalIgnoreCase)) return false;

        // Returns null rather than false for a name containing neither "cpu" exactly nor a listed
        // fragment, so an unknown device is reported as unidentified rather than as the processor.
        // Only the exact name "cpu" counts as the processor; "cpu:0" falls through to null.
        return GraphicsDeviceNames.Any(name => device.Contains(name, StringComparison.OrdinalIgnoreCase)) ? true : null;
    }

    private static string ProviderList(OcrWorkerHealth health) =>
        health.AvailableProviders is { Count: > 0 } providers
            ? providers.Any(provider => GraphicsDeviceNames.Any(name => provider.Contains(name, StringComparison.OrdinalIgnoreCase)))
                ? "a graphics card or the processor"
                : "the processor only"
            : "the runtime did not say what it can run on";

    internal static string Summarise(string verdict, IReadOnlyList<AcceleratorReport> components, GraphicsAdapterSurvey survey, ModelReachabilityReport reachability)
    {
        // Unread documents override every device verdict in the summary, even when every stage is
        // verified on the card.
        if (AnyUnreachable(reachability))
        {
            return $"{reachability.UnreachableDocuments} of the {reachability.DocumentsAttempted} documents in the last batch were not read at all - "
                + "the reading model could not be reached, and their empty fields are not readings.";
        }

        var confirmed = components.Where(component => component.Verdict == "running-on-cpu").ToList();

        if (confirmed.Count > 0)
        {
            var subject = string.Join(" and ", confirmed.Select(component => component.Title.ToLowerInvariant()));

            // Which sentence is used depends on the survey, not on the components' own reasons, so
            // the summary always names cards the survey found.
            return survey.AnyUsableCard
                ? $"{string.Join(", ", survey.UsableCards)} is installed, and {subject} {(confirmed.Count == 1 ? "is" : "are")} running on the processor instead."
                : survey.SupportedButUnreachable.Count > 0
                    ? $"{Names(survey.SupportedButUnreachable)} is fitted, but its display driver did not respond, so {subject} {(confirmed.Count == 1 ? "is" : "are")} running on the processor."
                    : $"{subject} {(confirmed.Count == 1 ? "is" : "are")} running on the processor instead of the graphics device the runtime reported.";
        }

        if (verdict == "unavailable")
        {
            var blocked = components.Where(component => component.Verdict == "unavailable").ToList();
            // Any unavailable component that is neither idle nor starting, such as "Not installed"
            // or "Not established", is named first as the blocking cause.
            var cause = blocked.FirstOrDefault(component => component.ActualDevice is not (IdleStatus or StartingStatus));
            if (cause is not null)
            {
                return $"{cause.Title} could not be checked yet.";
            }

            var notReady = blocked
                .Where(component => component.ActualDevice == StartingStatus)
                .Select((component, index) => index == 0 ? component.Title : component.Title.ToLowerInvariant())
                .ToList();
            if (notReady.Count > 0)
            {
                return $"{string.Join(" and ", notReady)} {(notReady.Count == 1 ? "is" : "are")} still starting.";
            }

            // The rest are idle; each component's own reason says why.
            return string.Join(" ", blocked.Select(component => component.Reason ?? $"{component.Title} is idle."));
        }

        var confirmedGpu = components.Where(component => component.Verdict == "verified-gpu").ToList();

        if (confirmedGpu.Count == 0)
        {
            // The cases are tried in order. A null survey is checked before any property is read,
            // and a usable card with nothing on it can only mean processor mode was requested.
            var reason = survey switch
            {
                null => "Every stage is running on the processor. ZaldaRen found no graphics card here that it can use.",
                { AnyUsableCard: true } => "Every stage is running on the processor because processor mode was requested.",
                { CardsTurnedOff: true } => "Every stage is running on the processor because every graphics card is turned off.",
                { Enumerated: false } => "Every stage is running on the processor. ZaldaRen could not read this computer's graphics adapters, so it cannot say whether that is correct.",
                { SupportedButUnreachable.Count: > 0 } s => $"Every stage is running on the processor. {Names(s.SupportedButUnreachable)} is fitted, but its display driver did not respond.",
                { MissingVendorDriver.Count: > 0 } s => $"Every stage is running on the processor. {Makers(s.MissingVendorDriver)} graphics hardware is fitted, but {NoDriver(s.MissingVendorDriver)}, so ZaldaRen cannot tell whether it can use it.",
                { Adapters.Count: > 0 } s => $"Every stage is running on the processor, which is correct for this computer - its graphics hardware is {Names(s.Adapters)}, which ZaldaRen does not use for this work.",
                _ => "Every stage is running on the processor, which is correct for this computer - no graphics adapter was found."
            };
            return reason;
        }

        // Ordinal distinct keeps two stages on the same card from naming it twice.
        var devices = confirmedGpu.Select(component => component.ActualDevice).Distinct(StringComparer.Ordinal).ToList();

        return $"{confirmedGpu.Count} of {components.Count} stages are on {string.Join(" and ", devices)}, confirmed by what the runtimes actually loaded.";
    }

    /// <summary>
    /// The same answers as the panel, as plain text for the person on a support call.
    /// </summary>
    private static string Transcribe(WorkstationHealthReport report, GraphicsAdapterSurvey survey)
    {
        var text = new System.Text.StringBuilder();
        text.AppendLine("ZaldaRen computer health");
        // The check time is local, with its offset written out, so support can line it up with
        // other logs.
        text.AppendLine($"Checked      {report.CheckedAt:yyyy-MM-dd HH:mm:ss zzz}");
        text.AppendLine($"ZaldaRen {report.EngineVersion}");
        text.AppendLine($"Verdict      {report.Verdict}");
        text.AppendLine($"Summary      {report.Summary}");
        text.AppendLine($"Graphics     {(!survey.Enumerated ? "could not be read from this computer" : survey.Adapters.Count == 0 ? "no display adapter found on the PCI bus" : string.Join("; ", survey.Adapters.Select(GraphicsAdapters.Describe)))}");
        text.AppendLine($"Usable       {(survey.AnyUsableCard ? string.Join("; ", survey.UsableCards) : "none ZaldaRen can run work on")}");

        if (report.ModelReachability is { } reachability)
        {
            text.AppendLine($"Not read     {reachability.UnreachableDocuments} of {reachability.DocumentsAttempted} documents in batch {reachability.BatchId} ({reachability.ObservedAt:yyyy-MM-dd HH:mm})");
            if (!string.IsNullOrEmpty(reachability.FirstReason))
            {
                text.AppendLine($"             why: {reachability.FirstReason}");
            }

            foreach (var name in reachability.UnreachableDocumentNames)
            {
                text.AppendLine($"             not read: {name}");
            }
        }

        foreach (var component in report.Components)
        {
            text.AppendLine();
            text.AppendLine($"[{component.Verdict}] {component.Title} ({component.Component})");
            text.AppendLine($"  expected {component.ExpectedDevice}, actual {component.ActualDevice}");
            if (component.LastMeasuredRate is { } rate)
            {
                text.AppendLine($"  last measured {rate.PagesPerMinute:0.0} pages/min over {rate.Pages} pages, {rate.MeasuredAt:yyyy-MM-dd HH:mm} ({rate.Source})");
            }
            foreach (var fact in component.Evidence)
            {
                text.AppendLine($"  {fact.Label}: {fact.Value}");
            }
            if (!string.IsNullOrEmpty(component.Reason))
            {
                text.AppendLine($"  why: {component.Reason}");
            }
            if (!string.IsNullOrEmpty(component.Cost))
            {
                text.AppendLine($"  cost: {component.Cost}");
            }
            if (!string.IsNullOrEmpty(component.Remedy))
            {
                text.AppendLine($"  do: {component.Remedy}");
            }
        }

        return text.ToString();
    }

    /// <summary>
    /// An amount of memory in a culture-neutral reading, so the figure does not change with the
    /// machine's culture.
    /// </summary>
    private static string Megabytes(double value) =>
        value.ToString("#,##0.#", System.Globalization.CultureInfo.InvariantCulture) + " MiB";
}
