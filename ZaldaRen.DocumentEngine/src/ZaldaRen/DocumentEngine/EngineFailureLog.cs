namespace ZaldaRen.DocumentEngine;

using System.Diagnostics;
using System.Globalization;
using System.Reflection;

/// <summary>
/// The engine's failure policy in one place: how each failure kind is
/// written to the engine log, and which repeats are collapsed.  The record a
/// person reads describes the failure the same way wherever it happened: the
/// exception kind and the site it was thrown from, never the throwing message.
///
/// Only the engine's own cancellation, a closed job operation, or a busy
/// refusal is recorded as a stop rather than a failure; see
/// <see cref="RequestStopped"/> and <see cref="RequestRefused"/>.
///
/// Writing a record is <see cref="EngineLog"/>'s job; this class only keeps
/// one sentence per failure, the throttling, and an <see cref="EngineLogLine"/>
/// per event.
/// </summary>
internal static class EngineFailureLog
{
    /// <summary>
    /// The first failures of each key are all kept; after that, repeats
    /// within the window are counted and the count is written with the next
    /// record of that key.
    /// </summary>
    private static readonly EngineFailureLimiter Limiter = new(
        perWindow: 5, windowMilliseconds: 600000);

    /// <summary>How many times the final learning report is tried before giving up.</summary>
    private const int FinalReportTries = 3;

    /// <summary>How many silent asks a suggestion name upgrade gets before it gives up.</summary>
    private const int SuggestionNamingAsks = 4;

    private static int _installed;

    /// <summary>The term for a failure with no source at all left in it.</summary>
    private static readonly EngineLogTerm MissingSource = EngineLogTerm.Kind(new FileNotFoundException());

    private static volatile HashSet<Assembly> OwnAssemblies = [typeof(EngineFailureLog).Assembly];

    /// <summary>
    /// Called once from the host's start. These two hooks record failures
    /// nothing else caught: a thread's unhandled exception and a task's
    /// unobserved one. Neither changes what happens to the failure apart
    /// from marking an unobserved task exception as observed.
    /// </summary>
    internal static void InstallLastChanceHandlers()
    {
        // Only the first call adds the hooks; a second call would attach them twice and write
        // every failure twice.
        if (Interlocked.Exchange(ref _installed, 1) != 0)
        {
            return;
        }

        // ExceptionObject need not be an Exception, so the cast may hand Unhandled a null.
        AppDomain.CurrentDomain.UnhandledException += (_, arguments) => Unhandled(
            arguments.ExceptionObject as Exception, arguments.IsTerminating);

        TaskScheduler.UnobservedTaskException += (_, arguments) =>
        {
            Unobserved(arguments.Exception);
            try
            {
                // Marking the exception observed keeps the runtime from treating it as unobserved
                // any further; the record above is already written.
                arguments.SetObserved();
            }
            catch
            {
                // Failing to mark it observed loses nothing, and throwing
                // from an event handler helps nobody.
            }
        };
    }

    /// <summary>
    /// A thread died on an exception nothing caught. The record says whether
    /// the process is ending with it.
    /// </summary>
    internal static void Unhandled(Exception? exception, bool terminating)
    {
        try
        {
            // A null exception goes through here and any resulting throw is swallowed below, so
            // nothing is written for it.
            var failure = Innermost(exception!);
            var site = ThrowSite(failure);
            EngineLog.Write(
                $"Engine unhandled exception: {EngineLogTerm.Kind(failure)} at {site.Item1}.{site.Item2}; the engine is stopping: {terminating}.");
        }
        catch
        {
            // The trace must never be what finishes the job.
        }
    }

    /// <summary>
    /// The host could not start because the disk is full: the one recorded
    /// start failure whose remedy needs no code change, freeing the drive.
    /// </summary>
    internal static void StartStoppedOnAFullDisk(Exception exception)
    {
        try
        {
            var failure = Innermost(exception);
            var site = ThrowSite(failure);
            EngineLog.Write(
                $"The engine could not start because the disk is full: {EngineLogTerm.Kind(failure)} at {site.Item1}.{site.Item2}.");
        }
        catch
        {
            // The trace must never be what finishes the job.
        }
    }

    /// <summary>
    /// A failure that a background task computed but nothing awaited.
    /// Repeats of an identical failure are collapsed so a task that fails
    /// over and over cannot fill the file by itself.
    /// </summary>
    internal static void Unobserved(Exception? exception)
    {
        try
        {
            var failure = Innermost(exception!);
            var kind = EngineLogTerm.Kind(failure);
            var site = ThrowSite(failure);
            // The key is the kind and throw site, so one failing task repeating the same fault
            // collapses into one line plus a count.
            if (!Limiter.Admit($"unobserved|{kind.Text}|{site.Item1.Text}.{site.Item2.Text}", out var collapsed))
            {
                return;
            }

            EngineLog.Write(
                $"Engine background task failed unobserved: {kind} at {site.Item1}.{site.Item2}; {collapsed} similar not logged.");
        }
        catch
        {
            // The trace must never be what finishes the job.
        }
    }

    /// <summary>
    /// The protocol loop ended on a failure; nothing else will be served
    /// until the engine restarts.
    /// </summary>
    internal static void ProtocolLoopEnded(Exception exception)
    {
        try
        {
            var failure = Innermost(exception);
            var site = ThrowSite(failure);
            EngineLog.Write(
                $"Engine protocol loop ended: {EngineLogTerm.Kind(failure)} at {site.Item1}.{site.Item2}.");
        }
        catch
        {
            // The trace must never be what finishes the job.
        }
    }

    /// <summary>
    /// A request, or a piece of background work, failed and was handled at a
    /// known site. Repeats of one site, kind and throw site are collapsed so
    /// a storm in one spot cannot fill the log with the same sentence.
    /// </summary>
    internal static void Handled(EngineFailureSite site, Exception exception)
    {
        try
        {
            var kind = EngineLogTerm.Kind(exception);
            var throwSite = ThrowSite(exception);
            // The key starts with the site, so the same exception thrown at two different sites is
            // throttled separately.
            if (!Limiter.Admit($"{site}|{kind.Text}|{throwSite.Item1.Text}.{throwSite.Item2.Text}", out var collapsed))
            {
                return;
            }

            switch (site)
            {
                case EngineFailureSite.DocumentUnderstanding:
                    EngineLog.Write(
                        $"Document understanding failed and the document is Not read: {kind} at {throwSite.Item1}.{throwSite.Item2}; {collapsed} similar not logged.");
                    break;
                case EngineFailureSite.BoundaryAnalysis:
                    EngineLog.Write(
                        $"Boundary analysis failed; documents were split by page numbering and barcodes: {kind} at {throwSite.Item1}.{throwSite.Item2}; {collapsed} similar not logged.");
                    break;
                case EngineFailureSite.OpenClassification:
                    EngineLog.Write(
                        $"Open classification follow-up failed; the first answer was kept: {kind} at {throwSite.Item1}.{throwSite.Item2}; {collapsed} similar not logged.");
                    break;
                case EngineFailureSite.ResidualDiscovery:
                    EngineLog.Write(
                        $"Residual field discovery declined for one document; its first reading was kept: {kind} at {throwSite.Item1}.{throwSite.Item2}; {collapsed} similar not logged.");
                    break;
                case EngineFailureSite.SuggestionNameUpgrade:
                    EngineLog.Write(
                        $"Suggestion name upgrade failed; the names were left as they were: {kind} at {throwSite.Item1}.{throwSite.Item2}; {collapsed} similar not logged.");
                    break;
                case EngineFailureSite.OverlappedSetupRead:
                    EngineLog.Write(
                        $"A setup read started beside a type design failed: {kind} at {throwSite.Item1}.{throwSite.Item2}; {collapsed} similar not logged.");
                    break;
                case EngineFailureSite.LayoutRebuild:
                    EngineLog.Write(
                        $"Layout index background rebuild failed; learned layouts were not updated: {kind} at {throwSite.Item1}.{throwSite.Item2}; {collapsed} similar not logged.");
                    break;
                case EngineFailureSite.LayoutRebuildFailureRecord:
                    EngineLog.Write(
                        $"A failed layout index rebuild could not be recorded or queued again: {kind} at {throwSite.Item1}.{throwSite.Item2}; {collapsed} similar not logged.");
                    break;
                case EngineFailureSite.JournalPrune:
                    EngineLog.Write(
                        $"The change journal could not be pruned; the save it followed is unaffected: {kind} at {throwSite.Item1}.{throwSite.Item2}; {collapsed} similar not logged.");
                    break;
                case EngineFailureSite.LearningRound:
                    EngineLog.Write(
                        $"Learning round failed and the session carried on: {kind} at {throwSite.Item1}.{throwSite.Item2}; {collapsed} similar not logged.");
                    break;
                case EngineFailureSite.LearningCheckpoint:
                    EngineLog.Write(
                        $"Learning round report could not be saved and the session carried on: {kind} at {throwSite.Item1}.{throwSite.Item2}; {collapsed} similar not logged.");
                    break;
                case EngineFailureSite.LearningExperiment:
                    EngineLog.Write(
                        $"Learning experiment could not finish and the session carried on: {kind} at {throwSite.Item1}.{throwSite.Item2}; {collapsed} similar not logged.");
                    break;
                case EngineFailureSite.LearningAdoption:
                    EngineLog.Write(
                        $"Learning adoption failed and nothing was adopted: {kind} at {throwSite.Item1}.{throwSite.Item2}; {collapsed} similar not logged.");
                    break;
                case EngineFailureSite.LearningSessionEnded:
                    EngineLog.Write(
                        $"Learning session ended on a failure: {kind} at {throwSite.Item1}.{throwSite.Item2}; {collapsed} similar not logged.");
                    break;
                case EngineFailureSite.LearningSessionStart:
                    EngineLog.Write(
                        $"Learning session could not start: {kind} at {throwSite.Item1}.{throwSite.Item2}; {collapsed} similar not logged.");
                    break;
                case EngineFailureSite.LearningFinalCheckpoint:
                    EngineLog.Write(
                        $"Learning session final report could not be saved after {FinalReportTries} tries: {kind} at {throwSite.Item1}.{throwSite.Item2}; {collapsed} similar not logged.");
                    break;
                case EngineFailureSite.OcrPhaseStartCleanup:
                    EngineLog.Write(
                        $"OCR phase pool that failed to start could not be confirmed stopped; reading stays held until the engine restarts: {kind} at {throwSite.Item1}.{throwSite.Item2}; {collapsed} similar not logged.");
                    break;
                case EngineFailureSite.ScalarRecipeRecheck:
                    EngineLog.Write(
                        $"The learned-recipe re-check after a save failed; the save it followed is unaffected: {kind} at {throwSite.Item1}.{throwSite.Item2}; {collapsed} similar not logged.");
                    break;
                case EngineFailureSite.JobWorkCleanup:
                    EngineLog.Write(
                        $"A page-work directory that is no longer needed could not be removed and stays queued for the next start: {kind} at {throwSite.Item1}.{throwSite.Item2}; {collapsed} similar not logged.");
                    break;
                case EngineFailureSite.LayoutReaderModelCleanup:
                    EngineLog.Write(
                        $"A deleted job's layout reader weights could not be removed and are tried again at the next start: {kind} at {throwSite.Item1}.{throwSite.Item2}; {collapsed} similar not logged.");
                    break;
                case EngineFailureSite.CaseRouteFile:
                    EngineLog.Write(
                        $"A case route's file could not be written or removed; a route still owed removal is tried again at the next start: {kind} at {throwSite.Item1}.{throwSite.Item2}; {collapsed} similar not logged.");
                    break;
                case EngineFailureSite.CaseRouteTraining:
                    EngineLog.Write(
                        $"A case route could not be trained; the job's last route serves and the next read tries again: {kind} at {throwSite.Item1}.{throwSite.Item2}; {collapsed} similar not logged.");
                    break;
                case EngineFailureSite.TypeRemovalUnfiling:
                    EngineLog.Write(
                        $"Document type removal could not unfile one chunk of documents; they stay pending: {kind} at {throwSite.Item1}.{throwSite.Item2}; {collapsed} similar not logged.");
                    break;
                case EngineFailureSite.SuggestedTypeFieldDesign:
                    EngineLog.Write(
                        $"The field design for a suggested document type failed; its card offers no fields yet: {kind} at {throwSite.Item1}.{throwSite.Item2}; {collapsed} similar not logged.");
                    break;
                case EngineFailureSite.TypeProjectionReread:
                    EngineLog.Write(
                        $"Confirmed-type projection could not read one document again; it was kept as first read and its batch was still saved: {kind} at {throwSite.Item1}.{throwSite.Item2}; {collapsed} similar not logged.");
                    break;
                case EngineFailureSite.DocumentReread:
                    EngineLog.Write(
                        $"One document could not be read again and was left as it was; the others in its re-read are still saved: {kind} at {throwSite.Item1}.{throwSite.Item2}; {collapsed} similar not logged.");
                    break;
                case EngineFailureSite.HeldWorkRejudge:
                    EngineLog.Write(
                        $"Held work re-judging could not finish a pass and tries again later: {kind} at {throwSite.Item1}.{throwSite.Item2}; {collapsed} similar not logged.");
                    break;
                case EngineFailureSite.HeldWorkReleaseRecord:
                    EngineLog.Write(
                        $"Documents a failed held-work re-judge pass had already released could not be recorded as released: {kind} at {throwSite.Item1}.{throwSite.Item2}; {collapsed} similar not logged.");
                    break;
                case EngineFailureSite.HeldWorkPulledBackMark:
                    EngineLog.Write(
                        $"Documents a failed held-work re-judge pass had pulled back into review could not be marked; a later pass may release them again: {kind} at {throwSite.Item1}.{throwSite.Item2}; {collapsed} similar not logged.");
                    break;
                case EngineFailureSite.FieldRuleSearch:
                    EngineLog.Write(
                        $"Field rule search failed for one field; its rules in force stay and the other fields were still searched: {kind} at {throwSite.Item1}.{throwSite.Item2}; {collapsed} similar not logged.");
                    break;
                case EngineFailureSite.SchemaRefreshReread:
                    EngineLog.Write(
                        $"Field refresh could not read one document again and left it as it was; the others in its batch are still saved: {kind} at {throwSite.Item1}.{throwSite.Item2}; {collapsed} similar not logged.");
                    break;
                case EngineFailureSite.PageMarkerReread:
                    EngineLog.Write(
                        $"Page marker second look could not be taken for one page; its first reading was kept: {kind} at {throwSite.Item1}.{throwSite.Item2}; {collapsed} similar not logged.");
                    break;
                case EngineFailureSite.WaveRescore:
                    EngineLog.Write(
                        $"Wave saved; the type and peer re-scoring that follows it was skipped: {kind} at {throwSite.Item1}.{throwSite.Item2}; {collapsed} similar not logged.");
                    break;
                case EngineFailureSite.BootstrapTableRead:
                    EngineLog.Write(
                        $"Setup table read failed; the document keeps its fields with no table rows: {kind} at {throwSite.Item1}.{throwSite.Item2}; {collapsed} similar not logged.");
                    break;
                case EngineFailureSite.WaveCheckpoint:
                    EngineLog.Write(
                        $"A finished document's recovery checkpoint could not be written; its reading was kept and only an interrupted run would read it again: {kind} at {throwSite.Item1}.{throwSite.Item2}; {collapsed} similar not logged.");
                    break;
                case EngineFailureSite.HostFilingUse:
                    // This line has no repeat count, unlike the others.
                    EngineLog.Write(
                        $"The host's filing use threw; the job was read as filing by nothing, and this is logged once: {kind} at {throwSite.Item1}.{throwSite.Item2}.");
                    break;
                case EngineFailureSite.BoundaryLessonOpenWork:
                    EngineLog.Write(
                        $"A boundary lesson could not be applied to the open work; the lesson stands and the open work kept its grouping: {kind} at {throwSite.Item1}.{throwSite.Item2}; {collapsed} similar not logged.");
                    break;
                default:
                    // A site with no sentence of its own is still logged by its enum name, so a
                    // new member is never dropped silently.
                    EngineLog.Write(
                        $"Engine handled failure at {EngineLogTerm.Word(site.ToString())}: {kind} at {throwSite.Item1}.{throwSite.Item2}; {collapsed} similar not logged.");
                    break;
            }
        }
        catch
        {
            // The trace must never be what finishes the job.
        }
    }

    /// <summary>
    /// A background worker stopped on a failure that means the engine has to
    /// be replaced: either the store could not recover from a failed save, or
    /// an OCR process could not be confirmed stopped. The record says which.
    /// </summary>
    internal static void BackgroundResourceHandoff(string work, Exception exception)
    {
        try
        {
            var kind = EngineLogTerm.Kind(exception);
            var site = ThrowSite(exception);
            if (!Limiter.Admit($"background-resource-handoff|{work}|{kind.Text}|{site.Item1.Text}.{site.Item2.Text}",
                    out var collapsed))
            {
                return;
            }

            // Anything other than a store writer failure is written as the OCR case, so this check
            // has to stay ahead of that write.
            if (EngineRestartPolicy.ReplacementFailureIn(exception) is StoreWriterUnusableException)
            {
                EngineLog.Write(
                    $"Background work {EngineLogTerm.Word(work)} found the store could not recover from a failed save; the engine is replaced once no request is in flight: {kind} at {site.Item1}.{site.Item2}; {collapsed} similar not logged.");
                return;
            }

            EngineLog.Write(
                $"Background work {EngineLogTerm.Word(work)} met an OCR process that could not be confirmed stopped; the engine is replaced once no request is in flight: {kind} at {site.Item1}.{site.Item2}; {collapsed} similar not logged.");
        }
        catch
        {
            // The trace must never be what finishes the job.
        }
    }

    /// <summary>
    /// One finished unit of work could not be checkpointed after the work
    /// that produced it was kept. The finished work stands; only an
    /// interrupted run later would do that work again. Collapsed like any
    /// other mid-work failure.
    /// </summary>
    internal static void WaveCheckpointNotWritten(string unit, Exception exception)
    {
        try
        {
            var kind = EngineLogTerm.Kind(exception);
            var site = ThrowSite(exception);
            if (!Limiter.Admit($"wave-checkpoint|{unit}|{kind.Text}|{site.Item1.Text}.{site.Item2.Text}",
                    out var collapsed))
            {
                return;
            }

            EngineLog.Write(
                $"A recovery checkpoint could not be written for one {EngineLogTerm.Word(unit)}; the work was kept and only an interrupted run would do it again: {kind} at {site.Item1}.{site.Item2}; {collapsed} similar not logged.");
        }
        catch
        {
            // The trace must never be what finishes the job.
        }
    }

    /// <summary>
    /// A source could not be prepared for reading and is left out of the
    /// batch. With no exception at all the source file was missing. The kind
    /// and throw site survive for the operator; the throwing message, which
    /// can carry host paths or private document fragments, never reaches the
    /// trace.
    /// </summary>
    internal static void SourceDropped(Exception? exception, int dropped, int total)
    {
        try
        {
            // A null exception stands for a missing source file, so it is logged as a
            // file-not-found kind with a fixed File.Exists site instead of being dropped.
            var kind = exception is null ? MissingSource : EngineLogTerm.Kind(exception);
            var site = exception is null
                ? new(EngineLogTerm.Word("File"), EngineLogTerm.Word("Exists"))
                : ThrowSite(exception);
            // Throttled under the SourcePreparation site name so these repeats share the counting
            // used for that site.
            if (!Limiter.Admit($"{EngineFailureSite.SourcePreparation}|{kind.Text}|{site.Item1.Text}.{site.Item2.Text}",
                    out var collapsed))
            {
                return;
            }

            EngineLog.Write(
                $"A source could not be prepared and is not in the batch ({dropped} of {total} dropped so far): {kind} at {site.Item1}.{site.Item2}; {collapsed} similar not logged.");
        }
        catch
        {
            // The trace must never be what finishes the job.
        }
    }

    /// <summary>
    /// A prepared page image could not be opened for understanding, and the
    /// page carries on as Not Read. The kind and throw site survive for the
    /// operator; the throwing message, which can carry local paths or private
    /// document fragments, never reaches the trace. Collapsed like every other
    /// mid-understanding failure so an unreadable import cannot fill the log.
    /// </summary>
    internal static void PageImageUnreadable(Exception exception)
    {
        try
        {
            var kind = EngineLogTerm.Kind(exception);
            var site = ThrowSite(exception);
            if (!Limiter.Admit($"page-image-unreadable|{kind.Text}|{site.Item1.Text}.{site.Item2.Text}",
                    out var collapsed))
            {
                return;
            }

            EngineLog.Write(
                $"A prepared page image could not be opened and the page is Not read: {kind} at {site.Item1}.{site.Item2}; {collapsed} similar not logged.");
        }
        catch
        {
            // The trace must never be what finishes the job.
        }
    }

    /// <summary>
    /// A page's barcode decode kept failing with no verdict after its retries,
    /// so the page is left as a Not Read page. Collapsed per failure kind and
    /// decode exit code. The kind survives instead of the throwing message,
    /// which can surface local paths.
    /// </summary>
    internal static void PageBarcodesUndecodable(BarcodePageUndecodableException failure)
    {
        try
        {
            // The inner failure is logged when there is one because it names the real cause; the
            // wrapper is used only when nothing is inside.
            var kind = EngineLogTerm.Kind(failure.InnerException ?? failure);
            // A missing exit code becomes "none" so decodes that never produced an exit code share
            // one key.
            var exitCode = failure.LastExitCode?.ToString(CultureInfo.InvariantCulture) ?? "none";
            // No throw site is part of this key; repeats collapse by kind and exit code alone.
            if (!Limiter.Admit(
                    $"page-barcodes-undecodable|{kind.Text}|{exitCode}",
                    out var collapsed))
            {
                return;
            }

            EngineLog.Write(
                $"A page's barcodes could not be decoded after {failure.Attempts} attempts and the page is Not read: {kind}, decode exit code {EngineLogTerm.Word(exitCode)}; {collapsed} similar not logged.");
        }
        catch
        {
            // The trace must never be what finishes the job.
        }
    }

    /// <summary>
    /// Source preparation finished with some sources left out; one summary
    /// line, written only when at least one was dropped.
    /// </summary>
    internal static void SourcesDropped(int dropped, int total)
    {
        // Zero or a negative count writes nothing, so a clean preparation leaves no line.
        if (dropped <= 0)
        {
            return;
        }

        EngineLog.Write(
            $"Source preparation finished without {dropped} of {total} source(s); each could not be opened or turned into pages.");
    }

    /// <summary>
    /// Store startup could not process one batch in one phase and left it as
    /// it was stored.
    /// </summary>
    internal static void StartupBatchSkipped(string phase, string batchId, Exception exception)
    {
        try
        {
            var kind = EngineLogTerm.Kind(exception);
            var site = ThrowSite(exception);
            if (!Limiter.Admit($"startup|{phase}|{kind.Text}|{site.Item1.Text}.{site.Item2.Text}",
                    out var collapsed))
            {
                return;
            }

            EngineLog.Write(
                $"Store startup skipped one batch and left it as stored: phase={EngineLogTerm.Word(phase)} batch={EngineLogTerm.Word(batchId)}: {kind} at {site.Item1}.{site.Item2}; {collapsed} similar not logged.");
        }
        catch
        {
            // The trace must never be what finishes the job.
        }
    }

    /// <summary>
    /// One export delivery attempt failed, named by its code, exception kind,
    /// destination kind and what triggered it.
    /// </summary>
    internal static void ExportDeliveryFailed(
        string code,
        Exception exception,
        string destinationKind,
        int attempt,
        string trigger)
    {
        try
        {
            var codeTerm = EngineLogTerm.Word(code);
            var kind = EngineLogTerm.Kind(exception);
            var destination = EngineLogTerm.Word(destinationKind);
            var triggerTerm = EngineLogTerm.Word(trigger);
            if (!Limiter.Admit($"export|{codeTerm.Text}|{kind.Text}|{destination.Text}|{triggerTerm.Text}",
                    out var collapsed))
            {
                return;
            }

            EngineLog.Write(
                $"Export delivery failed code={codeTerm} type={kind} destination={destination} attempt={attempt} trigger={triggerTerm}; {collapsed} similar not logged.");
        }
        catch
        {
            // The trace must never be what finishes the job.
        }
    }

    /// <summary>
    /// The PDF/A validator ran but gave no verdict.
    /// </summary>
    internal static void PdfAValidatorGaveNoVerdict(int exitCode, string cause)
    {
        try
        {
            var causeTerm = EngineLogTerm.Word(cause);
            // The exit code is part of the key, so each distinct validator exit is logged at least
            // once.
            if (!Limiter.Admit($"export-pdfa-validator|{exitCode}|{causeTerm.Text}", out var collapsed))
            {
                return;
            }

            EngineLog.Write(
                $"Export PDF/A validator gave no verdict code=pdfa-validator-failed type=ZaldaRen.DocumentEngine.PdfAValidatorUnavailableException exit={exitCode} cause={causeTerm}; {collapsed} similar not logged.");
        }
        catch
        {
            // The trace must never be what finishes the job.
        }
    }

    /// <summary>
    /// The searchable text layer of an exported PDF could not carry every
    /// character of the reading; the counts say how many were left out or
    /// replaced.
    /// </summary>
    internal static void SearchableTextLeftOut(int leftOut, int asSpace, int asOther)
    {
        try
        {
            // One fixed key, so all pages share the throttle whatever their counts; the counts of
            // a throttled page are lost.
            if (!Limiter.Admit("export-searchable-text-left-out", out var collapsed))
            {
                return;
            }

            EngineLog.Write(
                $"Export searchable PDF text layer (builder /5) left out {leftOut} character(s), wrote {asSpace} as a plain space and {asOther} as the character it reads back as; the page image and the text file keep the whole reading; {collapsed} similar not logged.");
        }
        catch
        {
            // The trace must never be what finishes the job.
        }
    }

    /// <summary>
    /// An export delivery failure could not itself be recorded in the store.
    /// </summary>
    internal static void ExportFailureUnrecorded(Exception recordFailure, string destinationKind, int attempt)
    {
        try
        {
            var kind = EngineLogTerm.Kind(recordFailure);
            var destination = EngineLogTerm.Word(destinationKind);
            if (!Limiter.Admit($"export-unrecorded|{kind.Text}|{destination.Text}", out var collapsed))
            {
                return;
            }

            EngineLog.Write(
                $"Export delivery failure could not be recorded code=export-failure-unrecorded type={kind} destination={destination} attempt={attempt}; {collapsed} similar not logged.");
        }
        catch
        {
            // The trace must never be what finishes the job.
        }
    }

    /// <summary>
    /// The progress of a file-system export delivery could not be recorded.
    /// </summary>
    internal static void ExportDeliveryProgressUnrecorded(Exception recordFailure, int attempt)
    {
        try
        {
            var kind = EngineLogTerm.Kind(recordFailure);
            if (!Limiter.Admit($"export-progress-unrecorded|{kind.Text}", out var collapsed))
            {
                return;
            }

            EngineLog.Write(
                $"Export delivery progress could not be recorded code=export-progress-unrecorded type={kind} destination=filesystem attempt={attempt}; {collapsed} similar not logged.");
        }
        catch
        {
            // The trace must never be what finishes the job.
        }
    }

    /// <summary>
    /// The export freeze held back one document, by default because its size
    /// could not be measured.
    /// </summary>
    internal static void ExportFreezeDocumentHeld(
        Exception exception,
        string destinationKind,
        string code = "export-size-unmeasurable")
    {
        try
        {
            var codeTerm = EngineLogTerm.Word(code);
            var kind = EngineLogTerm.Kind(exception);
            var destination = EngineLogTerm.Word(destinationKind);
            if (!Limiter.Admit($"export-freeze-held|{codeTerm.Text}|{kind.Text}|{destination.Text}",
                    out var collapsed))
            {
                return;
            }

            EngineLog.Write(
                $"Export freeze held one document code={codeTerm} type={kind} destination={destination}; {collapsed} similar not logged.");
        }
        catch
        {
            // The trace must never be what finishes the job.
        }
    }

    /// <summary>
    /// A stored export snapshot was invalid and was quarantined.
    /// </summary>
    internal static void ExportSnapshotQuarantined(Exception exception, string priorState, int attempt)
    {
        try
        {
            var kind = EngineLogTerm.Kind(exception);
            var state = EngineLogTerm.Word(priorState);
            if (!Limiter.Admit($"export-snapshot-quarantined|{kind.Text}|{state.Text}", out var collapsed))
            {
                return;
            }

            EngineLog.Write(
                $"Export snapshot quarantined code=invalid-export-snapshot type={kind} state={state} attempt={attempt}; {collapsed} similar not logged.");
        }
        catch
        {
            // The trace must never be what finishes the job.
        }
    }

    /// <summary>
    /// Table rule learning failed for one document type; its rules in force
    /// stay and the other types are still learned.
    /// </summary>
    internal static void TableRuleLearningFailed(string typeId, Exception exception)
    {
        try
        {
            var failure = Innermost(exception);
            var kind = EngineLogTerm.Kind(failure);
            var site = ThrowSite(failure);
            if (!Limiter.Admit($"table-rule-learning|{typeId}|{kind.Text}|{site.Item1.Text}.{site.Item2.Text}",
                    out var collapsed))
            {
                return;
            }

            EngineLog.Write(
                $"Table rule learning failed for type {EngineLogTerm.Word(typeId)}; its rules in force stay and the other types were still learned: {kind} at {site.Item1}.{site.Item2}; {collapsed} similar not logged.");
        }
        catch
        {
            // The trace must never be what finishes the job.
        }
    }

    /// <summary>
    /// Learning session records left open with no session running were
    /// closed as interrupted; written only when there was at least one.
    /// </summary>
    internal static void LearningSessionsClosedUnfinished(int sessions)
    {
        // Checked before the limiter so a zero count does not use up one of the key's kept
        // records.
        if (sessions <= 0)
        {
            return;
        }

        try
        {
            if (!Limiter.Admit("learning-sessions-closed-unfinished", out var collapsed))
            {
                return;
            }

            EngineLog.Write(
                $"Learning session records left open by this engine with no session running were closed as interrupted: {sessions}; {collapsed} similar not logged.");
        }
        catch
        {
            // The trace must never be what finishes the job.
        }
    }

    /// <summary>
    /// An ownership claim was kept because the process it records could not
    /// be queried.
    /// </summary>
    internal static void OwnerClaimUnverifiable(string claim, string reason)
    {
        try
        {
            if (!Limiter.Admit($"owner-claim-unverifiable|{claim}|{reason}", out var collapsed))
            {
                return;
            }

            EngineLog.Write(
                $"An ownership claim was kept because its recorded process could not be queried: claim={EngineLogTerm.Word(claim)} reason={EngineLogTerm.Word(reason)}; {collapsed} similar not logged.");
        }
        catch
        {
            // The trace must never be what finishes the job.
        }
    }

    /// <summary>
    /// The reading that checks a page turn failed; the page was put back as
    /// scanned.
    /// </summary>
    internal static void PageTurnUnverified(int attempts)
    {
        try
        {
            if (!Limiter.Admit("page-turn-unverified", out var collapsed))
            {
                return;
            }

            EngineLog.Write(
                $"Page turn check reading failed after {attempts} attempt(s); the page was put back as scanned and its first reading kept; {collapsed} similar not logged.");
        }
        catch
        {
            // The trace must never be what finishes the job.
        }
    }

    /// <summary>
    /// A page turn lesson could not write the turned image, so the image was
    /// left at the turn it had.
    /// </summary>
    internal static void PageTurnLessonNotWritten(int from, int to, int left)
    {
        try
        {
            if (!Limiter.Admit($"page-turn-lesson-not-written|{from}|{to}|{left}", out var collapsed))
            {
                return;
            }

            EngineLog.Write(
                $"Page turn lesson image write failed from {from} to {to} degrees; the image was left at {left} degrees and a reading taken at another turn is not kept; {collapsed} similar not logged.");
        }
        catch
        {
            // The trace must never be what finishes the job.
        }
    }

    /// <summary>
    /// A suggestion name upgrade got no verdict from the reader; the record
    /// says whether it is asked again later or given up until a restart.
    /// </summary>
    internal static void SuggestionNamingUnanswered(int silentAsks, bool gaveUp)
    {
        try
        {
            // Give-up and ask-again lines have separate keys, so a final give-up is not hidden
            // behind earlier retries.
            if (!Limiter.Admit($"suggestion-naming-unanswered|{gaveUp}", out var collapsed))
            {
                return;
            }

            if (gaveUp)
            {
                EngineLog.Write(
                    $"Suggestion name upgrade got no reader verdict on ask {silentAsks} of {SuggestionNamingAsks}; the suggestion stays unnamed and hidden until the engine restarts; {collapsed} similar not logged.");
                return;
            }

            EngineLog.Write(
                $"Suggestion name upgrade got no reader verdict on ask {silentAsks} of {SuggestionNamingAsks}; the suggestion stays unnamed and hidden and is asked again later; {collapsed} similar not logged.");
        }
        catch
        {
            // The trace must never be what finishes the job.
        }
    }

    /// <summary>
    /// One line for a failed request: which request failed, its exception
    /// kind, and where it threw, with the SQLite code when there is one.
    /// Nothing read from a document or host path enters these lines.
    /// </summary>
    internal static void RequestFailed(string command, Exception exception)
    {
        try
        {
            // The site is taken from the innermost failure but the kind from the outer exception,
            // so a wrapped fault is named by its wrapper and placed where the inner one threw.
            var site = ThrowSite(Innermost(exception));
            EngineLog.Write(
                $"Request {EngineLogTerm.Word(command)} failed: {EngineLogTerm.Kind(exception)} at {site.Item1}.{site.Item2}.");
        }
        catch
        {
            // The trace must never be what finishes the job.
        }
    }

    /// <summary>
    /// Whether a request ended on a stop rather than a fault, recording it as
    /// stopped when it did: a closed job operation, any failure other than
    /// running out of memory once the close token is cancelled, or a
    /// cancellation while one of the setup, job or caller tokens is
    /// cancelled. Anything else stays a failure.
    /// </summary>
    internal static bool RequestStopped(
        string command,
        Exception exception,
        CancellationToken setupStop,
        CancellationToken jobStop,
        CancellationToken callerStop = default,
        CancellationToken closeStop = default)
    {
        // A close is an operational condition, not an engine fault, so a
        // handler whose own body stopped on the closed exit is a stop the
        // owner chose, recognised regardless of when the handler observed it.
        if (exception is not JobOperationClosedException &&
            (!closeStop.IsCancellationRequested || exception is OutOfMemoryException) &&
            !((setupStop.IsCancellationRequested || jobStop.IsCancellationRequested ||
                callerStop.IsCancellationRequested) && IsCancellation(exception)))
        {
            // A cancellation that arrives with none of these tokens cancelled is returned as a
            // failure here, so it is logged as a fault.
            return false;
        }

        try
        {
            // Stop lines are not throttled.
            EngineLog.Write($"Request {EngineLogTerm.Word(command)} stopped before it finished.");
        }
        catch
        {
            // The trace must never be what finishes the job.
        }

        // True is returned even if the write threw, because the stop was decided before the write.
        return true;
    }

    /// <summary>
    /// The engine declined a request rather than seize the reader while
    /// folder preparation owns it. This is an ordinary operational decline,
    /// not an engine failure, but the same decline repeats for as long as a
    /// folder opens, so it is recorded through the limiter with the repeat
    /// count appended. Other refusals are not handled here.
    /// </summary>
    internal static bool RequestRefused(string command, Exception exception)
    {
        // Any exception of another kind is left to the caller, which goes on to treat it as a
        // failure.
        if (exception is not EngineBusyRefusalException)
        {
            return false;
        }

        try
        {
            var commandTerm = EngineLogTerm.Word(command);
            // The key is the command alone, so each command gets its own throttle while a folder
            // is being prepared.
            if (Limiter.Admit($"request-refused-folder-preparation|{commandTerm.Text}", out var collapsed))
            {
                EngineLog.Write(
                    $"Request {commandTerm} refused: folder preparation owns the reader; {collapsed} similar not logged.");
            }
        }
        catch
        {
            // The trace must never be what finishes the job.
        }

        // True is returned even when the line was throttled, because the refusal was still
        // recognised.
        return true;
    }

    /// <summary>
    /// Whether a failure is a cancellation: an
    /// <see cref="OperationCanceledException"/>, or an aggregate whose
    /// flattened inner exceptions are all cancellations.
    /// </summary>
    private static bool IsCancellation(Exception exception) => exception is OperationCanceledException ||
        (exception is AggregateException aggregate &&
            aggregate.Flatten().InnerExceptions is { Count: > 0 } inner &&
            inner.All(static item => item is OperationCanceledException));

    /// <summary>
    /// A response could not be turned into bytes; the caller was answered
    /// with an engine error instead.
    /// </summary>
    internal static void ResponseNotSerialized(string command, Exception exception)
    {
        try
        {
            var site = ThrowSite(exception);
            EngineLog.Write(
                $"Response to {EngineLogTerm.Word(command)} could not be serialized: {EngineLogTerm.Kind(exception)} at {site.Item1}.{site.Item2}; the caller was answered with an engine error instead.");
        }
        catch
        {
            // The trace must never be what finishes the job.
        }
    }

    /// <summary>
    /// A response could not be written to the caller at all; the engine has no
    /// way to reach that caller again, so recording is the whole of the
    /// response.
    /// </summary>
    internal static void ResponseNotWritten(string command, Exception exception)
    {
        try
        {
            EngineLog.Write(
                $"Response to {EngineLogTerm.Word(command)} could not be written to the caller: {EngineLogTerm.Kind(exception)}.");
        }
        catch
        {
            // The trace must never be what finishes the job.
        }
    }

    /// <summary>
    /// Descends only through AggregateException and only its first inner exception, at most eight
    /// layers; a non-aggregate is returned as given.
    /// </summary>
    private static Exception Innermost(Exception exception)
    {
        // Unwrap up to eight aggregate layers to the failure inside them.
        for (var depth = 0; depth < 8 && exception is AggregateException && exception.InnerException is { } inner; depth++)
        {
            exception = inner;
        }

        return exception;
    }

    /// <summary>
    /// Where a failure came from: the frame nearest the throw that belongs to
    /// one of the engine's own assemblies, named as the author wrote it.
    /// Compiler-generated wrappers are unwound to the method they were written
    /// for, so a failure inside an iterator, <c>await</c> or local function is
    /// named after that method rather than a mangled identifier. With no frame
    /// of the engine's own it is the first frame overall. The method term
    /// carries the SQLite code when the failure has one.
    /// </summary>
    internal static (EngineLogTerm Type, EngineLogTerm Method) ThrowSite(Exception? exception)
    {
        // The SQLite code is read before the frame walk so that even the "unknown" placeholder
        // returned after a failed walk still carries it.
        var code = SqliteCode(exception);
        try
        {
            if (exception is not null)
            {
                (string Type, string Method)? fallback = null;
                // Walk frames from the throw outward and keep the first one from an engine
                // assembly; a frame outside them is kept only as the first fallback, and every
                // later foreign frame is skipped without being shaped.
                foreach (var frame in new StackTrace(exception).GetFrames())
                {
                    var method = frame.GetMethod();
                    if (method is null)
                    {
                        continue;
                    }

                    var assembly = method.DeclaringType?.Assembly;
                    var own = assembly is not null && OwnAssemblies.Contains(assembly);
                    // Once a fallback exists, only an own frame can still change the answer, so
                    // foreign frames past the first cost nothing more.
                    if (!own && fallback is not null)
                    {
                        continue;
                    }

                    var name = method.Name;
                    var owner = method.DeclaringType;

                    // Walk out of generated owner types; an iterator or async
                    // state machine's MoveNext is named after its owner.
                    while (owner?.Name.Contains('<') == true)
                    {
                        // Only MoveNext is renamed from its state machine's owner; other methods
                        // of a generated type keep their own name while the owner is walked out.
                        if (name is "MoveNext")
                        {
                            name = Written(owner.Name);
                        }

                        // Nested generated types, such as a closure inside an async state machine,
                        // are unwound one level at a time until a type the author wrote is reached
                        // or none is left.
                        owner = owner.DeclaringType;
                    }

                    // A generated method name (closure, local function) is
                    // named after the method it was written for.
                    if (name.Contains('<'))
                    {
                        name = Written(name);
                    }

                    var ownerName = owner?.Name ?? "unknown";
                    // A generic type's name ends in a backtick and its arity, for example
                    // "Cache`2"; the suffix is cut so "Cache" is logged. An index of zero would
                    // leave an empty name, so only a positive index is cut.
                    var arity = ownerName.IndexOf('`');
                    if (arity > 0)
                    {
                        ownerName = ownerName[..arity];
                    }

                    // Both parts are cut to 64 characters so one odd frame cannot stretch the
                    // line.
                    var shaped = (Type: Shortened(ownerName), Method: Shortened(name));
                    if (own)
                    {
                        return (EngineLogTerm.Word(shaped.Type), EngineLogTerm.Method(shaped.Method, code));
                    }

                    // The first foreign frame seen is the fallback; later foreign frames never
                    // replace it because of the skip above.
                    fallback ??= shaped;
                }

                if (fallback is { } found)
                {
                    return (EngineLogTerm.Word(found.Type), EngineLogTerm.Method(found.Method, code));
                }
            }
        }
        catch
        {
            // The trace must never be what finishes the job; the placeholder
            // site below still carries the SQLite code.
        }

        // Reached with a null exception, with no frames at all, or when the walk threw.
        return (EngineLogTerm.Word("unknown"), EngineLogTerm.Method("unknown", code));
    }

    /// <summary>
    /// What the engine tells about a failure: its kind, the throw site, the
    /// line of the engine's own frame where there is one (zero otherwise),
    /// and the offending argument of an <see cref="ArgumentException"/>.
    /// </summary>
    internal static (EngineLogTerm Type, EngineLogTerm Method, EngineLogTerm Line, int Number, EngineLogTerm Parameter)
        Described(Exception exception)
    {
        var site = ThrowSite(exception);
        // The line is zero when no own frame has line information.
        return (
            EngineLogTerm.Kind(exception),
            site.Type,
            site.Method,
            ThrowLine(exception) ?? 0,
            EngineLogTerm.Word((exception as ArgumentException)?.ParamName));
    }

    /// <summary>
    /// The source line of the first frame that belongs to the engine's own
    /// assemblies, and only when that frame has one: a position is never
    /// invented.
    /// </summary>
    private static int? ThrowLine(Exception? exception)
    {
        try
        {
            if (exception is null)
            {
                return null;
            }

            // File information is asked for because the line number is only filled in when it is
            // requested.
            foreach (var frame in new StackTrace(exception, fNeedFileInfo: true).GetFrames())
            {
                var assembly = frame.GetMethod()?.DeclaringType?.Assembly;
                // Foreign frames are skipped here too, so the line always comes from the same kind
                // of frame that ThrowSite prefers.
                if (assembly is null || !OwnAssemblies.Contains(assembly))
                {
                    continue;
                }

                var number = frame.GetFileLineNumber();
                // Zero means the frame has no line information, which is returned as null rather
                // than a made-up position.
                return number > 0 ? number : null;
            }
        }
        catch
        {
            // The trace must never be what finishes the job.
        }

        return null;
    }

    /// <summary>
    /// Adds a host assembly to the engine's own set, so a failure in the
    /// host's code is named as it was written rather than attributed to
    /// system code underneath it.
    /// </summary>
    internal static void AlsoOwn(Assembly hostAssembly)
    {
        ArgumentNullException.ThrowIfNull(hostAssembly);
        // The set is copied, extended and swapped in whole, so a reader walking frames never sees
        // a set being changed. Two calls racing can still lose one add, since each copies the set
        // it read.
        var owned = new HashSet<Assembly>(OwnAssemblies);
        owned.Add(hostAssembly);
        // The field is volatile so the new set is seen by threads that read it afterwards.
        OwnAssemblies = owned;
    }

    /// <summary>
    /// The SQLite error code of a failure, found anywhere in the first eight
    /// links of its chain, so the cause beneath a wrapper is not invisible in
    /// the log.
    /// </summary>
    private static int? SqliteCode(Exception? exception)
    {
        try
        {
            // At most eight links are walked so a long or looping chain cannot hold the logger;
            // the first SQLite exception found wins.
            for (var depth = 0; depth < 8 && exception is not null; depth++, exception = exception.InnerException)
            {
                if (exception is Microsoft.Data.Sqlite.SqliteException sqlite)
                {
                    return sqlite.SqliteErrorCode;
                }
            }
        }
        catch
        {
            // A chain that cannot be walked is no cause, never a second failure.
        }

        return null;
    }

    /// <summary>
    /// The method a compiler-generated wrapper name stands for. A local
    /// function's name is the part after <c>g__</c>; otherwise it is the text
    /// inside the leading angle brackets, or "unknown" when there is none.
    /// </summary>
    private static string Written(string generated)
    {
        // The last "g__" is used because the outer method's part can itself hold generated text;
        // for "<Outer>g__Name|1_0" the name is "Name".
        var key = generated.LastIndexOf("g__", StringComparison.Ordinal);
        if (key >= 0)
        {
            var end = generated.IndexOf('|', key);
            var free = end > key
                ? generated[(key + 3)..end] // "<Outer>g__Name|1_0" names Name
                : generated[(key + 3)..];   // "<Outer>g__Name" names Name
            // A candidate still holding angle brackets is not a written name, so it falls through
            // to the bracket rule below.
            if (free.Length > 0 && !free.Contains('<') && !free.Contains('>'))
            {
                return free;
            }
        }

        // "<Name>d__12" is Name; "<>c" and "<>n__0" name nothing.
        int start;
        // Skips every leading '<', so "<<Name>b__0" still yields "Name" rather than an empty
        // string.
        for (start = 0; start < generated.Length && generated[start] == '<'; start++) { }

        var finish = generated.IndexOf('>', start);
        var shaped = finish > start ? generated[start..finish] : string.Empty;
        // An empty result, as in "<>c", becomes "unknown" so a term is never blank.
        return shaped.Length > 0 ? shaped : "unknown";
    }

    /// <summary>
    /// Names up to 64 characters pass unchanged; a 70-character name keeps its first 64.
    /// </summary>
    private static string Shortened(string name) => name.Length <= 64 ? name : name[..64];
}
