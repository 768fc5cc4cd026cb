namespace ZaldaRen.DocumentEngine;

/// <summary>
/// Resolves the processing request for a document or review.
/// </summary>
/// <remarks>
/// The user chooses how a document is read in Settings, with one switch: Automatic or
/// Prioritize accuracy. The decision is binary - the document-understanding model
/// (<c>extraction.higher-accuracy</c>, richer OCR) or the fast readers (<c>extraction.faster</c>,
/// layout field reader + GLiNER + rules) - and the engine owns where that model runs: on the
/// processor when there is no usable graphics card to do it, otherwise the managed helper
/// process on the card when the solution shipped one, otherwise an idle GPU inside this host.
/// The old "CPU fallback" wording derived the same properties differently at every layer and
/// could resolve the prioritize-accuracy path to a CPU run nobody chose; the equivalence moved
/// here so the presentation layers stop carrying it and the rule is
/// one named predicate the backend also reads.
/// </remarks>
internal sealed class ProcessingModeResolver
{
    /// <summary>Host signals the resolver reads instead of the services behind them.</summary>
    /// <param name="Survey">
    /// How the pipeline surveyed the machine for this request: the same
    /// <see cref="GraphicsAdapterSurvey"/> the run asked once, so the resolver's answers
    /// agree with it. Null falls back to one survey here - and though that is a
    /// processor walk, the resolver runs a handful of times per document against one
    /// registry stamp, so the walk happens once and the rest read the cache.
    /// </param>
    /// <param name="ReaderPlannedOnProcessor">
    /// The host's execution-plan answer (engine-execution-plan.json): true when the
    /// document understanding model is running on the processor because no card has the
    /// memory to hold it, so the resolver holds fast readers by default - otherwise the
    /// memoized "no model" answer makes it request the most expensive reading there is.
    /// Native installs do not write the plan, and the resolver
    /// keeps the policy default there: the engine is processor-default.
    /// </param>
    /// <param name="HostReadsEnhanced">
    /// True when the running host will hold the enhanced reader this profile names: a
    /// backend inside this process and the managed helper is covered by
    /// worker.service.capability-check (finding 1a). Null - the default, and every host
    /// but the CLI - keeps the managed helper's answer, or "process not running" when
    /// nothing will hold the reader; the CLI holds it in this process.
    /// </param>
    internal sealed record Inputs(
        Func<string> ReaderProvider,
        Func<bool?> ReaderUsesGpu,
        Func<bool> ReaderAvailable,
        Func<GraphicsAdapterSurvey, string> ExtractionVerdict,
        Func<bool> ExtractHelperAdmitted,
        Action<bool?> RecordOwnBackend,
        Func<bool> SharedOcrAvailable,
        Func<string?> EnhancedOcrUnavailableReason,
        Func<GraphicsAdapterSurvey>? Survey = null,
        Func<bool>? ReaderPlannedOnProcessor = null,
        Func<bool>? HostReadsEnhanced = null);

    /// <summary>
    /// Set once at construction. Every answer comes from these delegates, so the resolver holds no
    /// service references of its own.
    /// </summary>
    private readonly Inputs inputs;

    /// <summary>Log the automatic-fast-on-processor decision once per process.</summary>
    private int automaticFastOnProcessorLogged;

    public ProcessingModeResolver(Inputs inputs)
    {
        this.inputs = inputs;
    }

    /// <summary>The hardware survey the pipeline asked for, or the card store's one behind a seam.</summary>
    private GraphicsAdapterSurvey Survey() => inputs.Survey?.Invoke() ?? GraphicsAdapters.Detect(false);

    /// <summary>
    /// Applies the user's mode choice to the request: the OCR profile the document profile means
    /// (which switch the OCR lanes between richer and standard reading), the extraction profile
    /// to run (the downstream pipeline reads this - the mode is materialised here, never per
    /// sub-pipeline), and whether the choice was automatic.
    /// </summary>
    internal SemanticWorkContext Resolve(SemanticWorkContext context)
    {
        // A context that was already resolved only gets the processor hold re-checked. This time
        // the hardware survey may be consulted, because the first pass skipped it.
        if (context.ProcessingModeResolved)
        {
            return KeepAutomaticReadingFastOnProcessor(context, surveyHardware: true);
        }

        // Historical replay dispatch is a CLI/runtime concern. The subprocess recipient is not
        // entitled to touch learning storage, so the shared engine sees ordinary review work.
        if (context.Origin == SemanticExecutionOrigin.LearningReplay)
        {
            // For replays the stored preference is read again, so the rest of this method treats
            // the request as ordinary review work.
            context = context with
            {
                ExtractionPreference = ProcessingModePreference.Read(context.ExtractionPreference),
            };
        }

        // The backend outcome is recorded first, so the OCR capability check reads it.
        string extractionProfile = ResolveExtractionProfile(context);

        // Enhanced OCR needs no unavailability reason. Without a host answer, the pipeline
        // decides, and it is given the survey lazily so the survey only runs if that check needs a
        // card. With a host answer, enhanced OCR needs the literal "higher-accuracy" preference,
        // shared OCR, and the host holding the reader.
        bool enhancedOcr = inputs.EnhancedOcrUnavailableReason() is null
            && (inputs.HostReadsEnhanced is null
                ? DocumentPipeline.EnhancedProfileSupported(
                    context.ExtractionPreference,
                    inputs.SharedOcrAvailable(),
                    () => Survey().AnyUsableCard)
                : context.ExtractionPreference == "higher-accuracy"
                    && inputs.SharedOcrAvailable()
                    && inputs.HostReadsEnhanced());
        // This is computed from the raw preference before ResolveExtractionProfile replaces it.
        // After that, "auto" no longer appears and the flag could not be recovered.
        bool extractionModeAutomatic = ExtractionProfilePolicy.ValidatePreference(context.ExtractionPreference) == "auto";

        // The first pass does not survey hardware for the hold. The hold still applies through the
        // provider, the reader's own GPU answer, or the plan.
        return KeepAutomaticReadingFastOnProcessor(context with
        {
            OcrProfile = ProcessingModePreference.OcrProfile(context.ExtractionPreference, enhancedOcr),
            ExtractionPreference = extractionProfile,
            ExtractionPreferenceAutomatic = extractionModeAutomatic,
            ProcessingModeResolved = true,
        }, surveyHardware: false);
    }

    /// <summary>
    /// Holds automatic document understanding on fast readers when it would run on the
    /// processor: the verdict alone picks the model from CPU capacity
    /// alone, and on a processor-only host the model is the single most expensive reading
    /// there is. The processor is survey-fast - the evidence is the hardware survey, this
    /// host's "no model" answer, or the engine execution plan - and most importantly
    /// TYPE-INDEPENDENT: on such a host the filename-primed model answers every pool
    /// document with its own type, so every per-document check sampled against any type
    /// says "acceptable" while the model named by a different type still guesses every
    /// field. The configured provider file plus the shared cpu identifier is the strongest
    /// CPU signal; an acceptable probe on a processor run means a heavy model really
    /// reads here, and picking it is then the user's deliberate act, not a hopeful guess.
    /// Explicit modes and settings-configured providers are never overridden; the managed
    /// helper keeps its own admission for direct API callers.
    /// The decision logs once per process: with the pool the model becomes available
    /// part-way through, and the per-document records plus the summary already say which
    /// profile ran each document.
    /// </summary>
    internal SemanticWorkContext KeepAutomaticReadingFastOnProcessor(
        SemanticWorkContext context,
        bool surveyHardware)
    {
        // Only an automatic choice that landed on the model is eligible. Explicit modes and the
        // fast result pass through unchanged.
        if (context.ExtractionPreference != "higher-accuracy"
            || !context.ExtractionPreferenceAutomatic)
        {
            return context;
        }

        if (!HeavyReaderOnProcessor(surveyHardware))
        {
            return context;
        }

        // CLI lab runs: the document understanding model admits the managed helper
        // exactly as it admits any other direct caller, so automatic resolves the way an
        // API client's request would.
        bool helperAdmitted = context.Origin != SemanticExecutionOrigin.Benchmark
            && inputs.ExtractHelperAdmitted();
        // The policy may still keep the model, for instance when the helper admitted a card. An
        // unchanged result means nothing is logged or rewritten.
        string resolved = ExtractionProfilePolicy.ForHeavyReaderOnProcessor(
            context.ExtractionPreference,
            context.ExtractionPreferenceAutomatic,
            heavyReaderOnProcessor: true,
            hasCompatibleSemanticHelper: helperAdmitted);
        if (resolved == context.ExtractionPreference)
        {
            return context;
        }

        // Machine state, not corpus state: logged once per process.
        if (Interlocked.Exchange(ref automaticFastOnProcessorLogged, 1) == 0)
        {
            // The exchange lets only the first caller in the process write this, even under
            // concurrent documents.
            EngineLog.Write($"Automatic processing mode: the document understanding model runs on the processor here, so documents are read with the fast readers (layout field reader, GLiNER, rules). Choose Prioritize accuracy in Settings to read them with the model.");
        }

        // Only the extraction profile changes. The OCR profile and the automatic flag stay as
        // resolved.
        return context with { ExtractionPreference = resolved };
    }

    /// <summary>Whether document understanding would reach the model on the processor.</summary>
    private bool HeavyReaderOnProcessor(bool surveyHardware)
    {
        // The checks run from strongest to weakest signal: a configured cpu provider, then the
        // reader's own GPU answer, then the execution plan, and only then the survey.
        if (inputs.ReaderProvider() == "cpu")
        {
            return true;
        }

        // A known GPU answer is final either way. A true answer stops the plan and the survey from
        // forcing a processor run.
        if (inputs.ReaderUsesGpu() is { } usesGpu)
        {
            return !usesGpu;
        }

        // A null delegate, as on hosts without a plan, counts as "not planned on processor".
        if (inputs.ReaderPlannedOnProcessor?.Invoke() == true)
        {
            return true;
        }

        // Without surveyHardware this always returns false here. An unknown survey result also
        // does not count as processor-only.
        return surveyHardware && Survey() is { KnownNoUsableCard: true };
    }

    /// <summary>Which reader the automatic verdict selected, as diagnostics reporting vocabulary.</summary>
    internal (string Choice, string Reason) ReaderChoice(SemanticWorkContext context)
    {
        var fast = context.ExtractionPreference == "faster";
        var onProcessor = HeavyReaderOnProcessor(surveyHardware: false);
        // Any profile other than "faster" is reported as the model, placed on the processor or the
        // card by the same predicate the hold uses.
        var choice = fast ? "fast-readers" : onProcessor ? "processor-model" : "card-model";
        // Reasons split first on whether the user chose the mode, then on which profile resulted.
        // An automatic fast result explains itself by processor, then installed model, then plain
        // fast.
        var reason = !context.ExtractionPreferenceAutomatic
            ? fast ? "settings-faster" : "settings-prioritize-accuracy"
            : fast
                ? onProcessor ? "automatic-model-on-processor" : inputs.ReaderAvailable() ? "automatic-fast-here" : "automatic-no-model-installed"
                : context.Origin != SemanticExecutionOrigin.Benchmark && inputs.ExtractHelperAdmitted() ? "automatic-helper-reads-model" : "automatic-model-on-card";

        return (choice, reason);
    }

    /// <summary>
    /// Materialises the mode into the extraction profile the request already carries, once, so
    /// host capability resolution (which reads the profile) and the pipeline see one settled
    /// truth. The verdict comes from the host's one hardware survey (<see
    /// cref="GraphicsAdapters.Detect"/>), and the model-host outcome is recorded first so the
    /// backend resolver that runs for the actual processing cannot contradict the automatic
    /// decision: automatic reaches the document understanding model only when the model
    /// measures acceptable on the card here or the managed helper admitted its card for this
    /// review (a direct API caller's request resolves against the helper the same way, so
    /// automatic matches the slice the layout model would release); when the verdict says the
    /// card cannot hold the model, the user's choice settles it - Settings or the launching
    /// command - and the host
    /// answers the "no model" way, which memoizes (decisions.service.must-memoize-expensive-
    /// failures). The OCR profile decision reads the capability this method already recorded -
    /// calling it first would put a crash-recovery model-host spawn inside an OCR capability
    /// check (which logs and degrades) instead of where it belongs.
    /// </summary>
    internal string ResolveExtractionProfile(SemanticWorkContext context)
    {
        // Explicit modes return as validated. No survey runs and no backend is recorded for them.
        var preference = ExtractionProfilePolicy.ValidatePreference(context.ExtractionPreference);
        if (preference != "auto")
        {
            return preference;
        }

        var survey = Survey();
        // && binds tighter than ||. The verdict is forced to by-design-cpu when the provider is
        // cpu, or when no usable card is known and none is supported-but-unreachable. Anything
        // else asks the host verdict.
        var verdict = inputs.ReaderProvider() == "cpu"
            || survey.KnownNoUsableCard && survey.SupportedButUnreachable.Count == 0
                ? "by-design-cpu"
                : inputs.ExtractionVerdict(survey);
        // This is recorded before resolving, so the later backend resolver agrees. The reader's
        // own GPU answer wins; otherwise by-design-cpu records false, and any other verdict
        // records null (unknown).
        inputs.RecordOwnBackend(inputs.ReaderUsesGpu() ?? (verdict == "by-design-cpu" ? false : null));
        // Benchmark runs never count the helper, so their result depends only on the local
        // verdict.
        var helperAdmitted = context.Origin != SemanticExecutionOrigin.Benchmark && inputs.ExtractHelperAdmitted();
        return ExtractionProfilePolicy.Resolve(context.ExtractionPreference, verdict, helperAdmitted, inputs.ReaderAvailable());
    }
}
