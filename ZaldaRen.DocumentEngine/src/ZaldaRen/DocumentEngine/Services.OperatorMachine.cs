/*
 * Runs operator-machine commands against the document store, the processing pipeline and the
 * earlier-job reader, building a fresh Call for each request that copies the context's store,
 * pipeline, progress callback and cancellation token. Most commands map to a single call. The
 * legacy-import commands form a sequence: list earlier jobs, copy one job's examples into a
 * claimed work directory under a saved manifest, then read each copied example through the
 * pipeline. The manifest's State string carries an import between these steps, and a pause request
 * reaches the running read pass only through that saved state.
 */
using System.Collections.Concurrent;
using System.Text.Json;
using ZaldaRen.DocumentEngine.Core;
using Dravobex.Selmetec.BarVision;

namespace ZaldaRen.DocumentEngine;

internal sealed class EngineOperatorMachineCommands : IEngineOperatorMachineCommands
{
    /// <summary>
    /// Each request gets its own Call, so the fields captured from the context are not shared
    /// between requests.
    /// </summary>
    public Task<object?> HandleAsync(EngineRequest request, EngineOperatorMachineContext context) =>
        new Call(context).RunAsync(request);

    private sealed class Call(EngineOperatorMachineContext context)
    {
        private readonly DocumentStore store = context.Store;
        private readonly DocumentPipeline pipeline = context.Pipeline;
        private readonly Action<PipelineProgress> reportProgress = context.ReportProgress;
        private readonly CancellationToken requestCancellation = context.Cancellation;

        /// <summary>
        /// Forwards to the context; progress is optional so callers can run without reporting.
        /// </summary>
        private Task<ProcessResult> ProcessAndStoreAsync(
            EngineRequest request,
            CancellationToken cancellationToken,
            Action<PipelineProgress>? progress = null) =>
            context.ProcessAndStoreAsync(request, cancellationToken, progress);

        private SemanticWorkContext SemanticContextFor(EngineRequest request) =>
            context.SemanticContextFor(request);

        /// <summary>
        /// Dispatch is by exact command string, and any other string throws InvalidDataException.
        /// Several branches dereference request members with the null-forgiving operator, so each
        /// of those commands expects its member to be filled in.
        /// </summary>
        public async Task<object?> RunAsync(EngineRequest request) => request.Command switch
        {
            "tune-layout-reader" => await new LayoutReaderTuner(
                    store,
                    pipeline.ReadLayoutFieldsAsync,
                    () => false,
                    pipeline.LayoutFieldReaderWidth)
                .RunAsync(
                    request.JobId,
                    force: true,
                    cancellationToken: requestCancellation),
            "rasterize-page" => DocumentPipeline.Rasterize(request.Files[0], EnsureDirectory(request.Query!)).ToArray(),
            "workstation-health" => WithAffectedJobs(await pipeline.WorkstationHealthAsync(
                store.GetRecordedStageRates(),
                requestCancellation,
                waitForRuntimes: request.HealthObserveOnly ? TimeSpan.Zero : null)),
            "list-legacy-jobs" => await ListLegacyJobsAsync(requestCancellation, request.Query),
            "list-legacy-imports" => store.ListUnfinishedLegacyImports(),
            "import-legacy-job" => await ImportLegacyJobAsync(request.LegacyImport!, requestCancellation),
            "legacy-import-status" => store.GetLegacyImportStatus(request.JobId!),
            "analyze-legacy-import" => await AnalyzeLegacyImportAsync(request, reportProgress),
            "pause-legacy-import" => PauseLegacyImport(request.JobId!),
            _ => throw new InvalidDataException($"Unknown command: {request.Command}")
        };

        /// <summary>
        /// Adds job details to the health report only when a failing component is job-scoped, so
        /// plain system checks never touch the job store.
        /// </summary>
        private WorkstationHealthReport WithAffectedJobs(WorkstationHealthReport report)
        {
            var states = report.ComponentsNotWorking;
            // A null or empty list, or one with no job-scoped component, returns the report
            // unchanged.
            if (states is null || !states.Any(state => ComponentNeeds.IsJobScoped(state.Component))) return report;
            try
            {
                return report with
                {
                    ComponentsNotWorking = ComponentNeeds.WithJobs(
                        states, store.ListJobs(), store.ListEnabledExportSettings())
                };
            }
            catch (Exception error) when (error is not OperationCanceledException)
            {
                // The job store remains the authority; report the system state rather than failing the whole check.
                return report;
            }
        }

        /// <summary>
        /// CreateDirectory does nothing if the directory exists; returning the path lets the
        /// rasterize branch create and use it in one expression.
        /// </summary>
        private static string EnsureDirectory(string path)
        {
            Directory.CreateDirectory(path);
            return path;
        }

        private async Task<LegacyInstallation> ListLegacyJobsAsync(
            CancellationToken cancellationToken, string? selectedSource)
        {
            // With no source chosen and more than one discovered connection, this returns an empty
            // installation that carries the choices, so the caller can ask which one to use.
            // Otherwise the reader is opened with the given selection, which may be null.
            if (selectedSource is null && LegacyJobReader.DiscoverConnections() is { Count: > 1 } choices)
                return new("", Array.Empty<LegacyJobSummary>(), null, choices);
            await using var source = await LegacyJobReader.OpenAsync(cancellationToken, selectedSource);
            return await source.ListAsync(cancellationToken);
        }

        private async Task<LegacyImportStatus> ImportLegacyJobAsync(
            LegacyImportRequest request, CancellationToken cancellationToken)
        {
            // Both ids must parse as GUIDs, and RecentPages must fall between 0 and 1000
            // inclusive; 1001 or -1 is rejected before anything is read or written.
            if (!Guid.TryParse(request.SourceJobId, out var sourceId)
                || !Guid.TryParse(request.ImportId, out _)
                || request.RecentPages is < 0 or > 1000)
            {
                throw new InvalidDataException("Choose an earlier job and between zero and 1,000 recent pages.");
            }
            // A known import in any state other than copying or copy-failed returns its status
            // without reopening the source. This makes a repeated call harmless, while copying or
            // copy-failed falls through to retry the copy. No known import also falls through.
            if (store.FindLegacyImport(request) is { State: not ("copying" or "copy-failed") }) return store.GetLegacyImportStatus(request.ImportId);
            await using var source = await LegacyJobReader.OpenAsync(cancellationToken, request.ConnectionSource);
            var setup = await source.ReadSetupAsync(sourceId, request.ImportId, cancellationToken);
            // A job with no document types is rejected before a manifest exists, so nothing is
            // left behind.
            if (setup.Job.DocumentTypes.Count == 0)
                throw new InvalidOperationException("That earlier job has no document types to bring over. Choose another job, or create a new job here.");
            var manifest = store.BeginLegacyImport(request, setup);
            // The store may hand back a manifest that is already copied or complete, for example
            // when another request finished first.
            if (manifest.State is "copied" or "complete") return store.GetLegacyImportStatus(request.ImportId);
            // The work root is claimed before files are written into it, and the finally block
            // releases it on success and on failure alike.
            store.ClaimJobWorkRoot(request.ImportId, manifest.RootName);
            try
            {
                var directory = store.LegacyImportDirectory(request.ImportId);
                Directory.CreateDirectory(directory);
                var examples = await source.CopyExamplesAsync(sourceId, directory, request.RecentPages, cancellationToken);
                // Source type ids are mapped through manifest.TypeIds, and an id with no mapping
                // becomes null. Warnings from the setup and the copy are merged with duplicates
                // removed.
                manifest = manifest with
                {
                    State = "copied", Error = null,
                    Warnings = manifest.Warnings.Concat(source.CopyWarnings).Distinct().ToList(),
                    Examples = examples.Select(example => example with
                    {
                        TrainingTypeId = example.TrainingTypeId is not null &&
                            manifest.TypeIds.TryGetValue(example.TrainingTypeId, out var savedType)
                            ? savedType : null
                    }).ToList()
                };
                store.SaveLegacyManifest(request.ImportId, manifest);
                return store.GetLegacyImportStatus(request.ImportId);
            }
            catch
            {
                // Any failure is saved as copy-failed, which lets a retry get past the check
                // above, and the exception is rethrown.
                store.SaveLegacyManifest(request.ImportId, manifest with
                {
                    State = "copy-failed",
                    Error = "The example copy did not finish. Retry this import to continue; the earlier job has not been changed."
                });
                throw;
            }
            finally { store.ReleaseJobWorkRoot(request.ImportId, manifest.RootName); }
        }

        /// <summary>
        /// Only a manifest in the reading state moves to pause-requested; in any other state the
        /// call just returns the status.
        /// </summary>
        private LegacyImportStatus PauseLegacyImport(string jobId)
        {
            var manifest = store.LegacyManifest(jobId);
            if (manifest.State == "reading") store.SaveLegacyManifest(jobId, manifest with { State = "pause-requested" });
            return store.GetLegacyImportStatus(jobId);
        }

        private async Task<LegacyImportStatus> AnalyzeLegacyImportAsync(EngineRequest request, Action<PipelineProgress>? progress)
        {
            var jobId = request.JobId!;
            var manifest = store.LegacyManifest(jobId);
            // Reading is refused until the example copy has succeeded.
            if (manifest.State is "copying" or "copy-failed") throw new InvalidOperationException("Finish copying the earlier examples before reading them.");
            // Single throws if no job, or more than one job, has this id.
            var job = store.ListJobs().Single(job => job.Id == jobId);
            var schemas = job.DocumentTypes.Select(DocumentStore.ToDocumentTypeSchema).ToArray();
            if (schemas.Length == 0) throw new InvalidOperationException("This job has no configured document types to learn.");
            // Holds the examples already read in this or an earlier session. Readings add to it,
            // and it drives both the pending list and the progress count.
            var read = store.AnalyzedLegacyExamples(jobId);
            var directory = store.LegacyImportDirectory(jobId);
            var skipped = new HashSet<string>(manifest.SkippedExamples ?? new List<string>(), StringComparer.Ordinal);
            // Marking reading first is what lets a pause request be accepted while the pass runs.
            // If anything below throws, the manifest is saved as read-failed and the exception is
            // rethrown.
            store.SaveLegacyManifest(jobId, manifest with { State = "reading", Error = null });
            // request.Limit caps how many examples this session reads; null means no cap.
            try
            {
                // A stop left an example in progress; it is not evidence. Saved readings are skipped below.
                var pending = manifest.Examples.Where(example => !read.Contains(example.Id) && !skipped.Contains(example.Id))
                    .Take(request.Limit ?? int.MaxValue).ToList();
                EngineLog.Write($"Legacy import: reading {pending.Count} example(s), {pipeline.IndependentReadingsAtOnce} at once to start");
                // The read pass gets the per-example reader plus callbacks that check the saved
                // manifest for a pause request, confirm the job still exists, and supply the read
                // count, the first read example and the concurrency. Its LeftOut result lists the
                // ids of examples it gave up on.
                var caughtUp = await LegacyImportReadPass.RunAsync(pending, async example =>
                {
                    // Files are resolved inside the import directory. When the taught type id
                    // matches no schema, the reading falls back to every schema.
                    var directFile = Path.Combine(directory, example.FileName);
                    // Each independent reading receives only the type it is taught.
                    var types = example.TrainingTypeId is { } typeId
                        ? schemas.Where(type => type.Id == typeId).ToArray() is { Length: > 0 } matches
                            ? matches : schemas
                        : schemas;
                    // One stopwatch splits the log line into pipeline time and storage time.
                    var readStarted = System.Diagnostics.Stopwatch.StartNew();
                    // JobId is cleared and the work is charged to WorkOwnerJobId under a
                    // per-example operation id. CancellationToken.None keeps request cancellation
                    // from stopping a reading in progress. A file-per-document job, or one whose
                    // mode cannot decide boundaries, is switched to the separator mode when the
                    // example has extra files. A single-file example keeps the job's mode.
                    // FileSources has one entry per file: two extra files give three entries.
                    var result = await ProcessAndStoreAsync(request with
                    {
                        JobId = null,
                        WorkOwnerJobId = jobId,
                        WorkOperationId = $"legacy-{example.Id}",
                        Files = new[] { directFile }
                            .Concat((example.AdditionalFileNames ?? Array.Empty<string>()).Select(name =>
                                Path.Combine(directory, name)))
                            .ToArray(),
                        DocumentTypes = types,
                        Fields = null,
                        SeparationMode = (SeparationMode.IsFilePerDocument(job.SeparationMode)
                            || !SeparationMode.DecidesBoundaries(job.SeparationMode, job.SeparationBarcodeText))
                                && example.AdditionalFileNames is { Count: > 0 }
                            ? "zaldaren-separator" : job.SeparationMode,
                        SeparationBarcodeText = job.SeparationBarcodeText,
                        FileSources = Enumerable.Repeat(new FileSource("whole", "legacy"),
                            1 + (example.AdditionalFileNames?.Count ?? 0)).ToArray(),
                        AcquisitionId = null,
                        Batch = null,
                        LegacyImport = null
                    }, CancellationToken.None, progress);
                    var readMs = readStarted.ElapsedMilliseconds;
                    // An example counts as read only after its reading is stored. The lock
                    // serialises additions from readings that finish at the same time.
                    store.SaveLegacyReading(jobId, example, result);
                    lock (read) read.Add(example.Id);
                    var timings = result.Timings;
                    // Missing timings are logged as zero.
                    EngineLog.Write(
                        $"Legacy import: example read in {readMs} ms, stored in {readStarted.ElapsedMilliseconds - readMs} ms (pages {result.Documents.Sum(document => document.Pages.Count)}, pipeline {(long)(timings?.TotalMilliseconds ?? 0)} ms: rasterize {(long)(timings?.RasterizationMilliseconds ?? 0)}, OCR wall {(long)(timings?.RecognitionWallMilliseconds ?? 0)}, OCR compute {(long)(timings?.OcrComputeMilliseconds ?? 0)}, boundary {(long)(timings?.BoundaryAnalysisMilliseconds ?? 0)}, extraction {(long)(timings?.ExtractionMilliseconds ?? 0)})");
                }, () => store.LegacyManifest(jobId).State == "pause-requested",
                    () => store.ListJobs().Any(item => item.Id == jobId),
                    // Everything now saved (this session plus any earlier one) is the pass's progress.
                    () => read.Count,
                    () => manifest.Examples.FirstOrDefault(example => read.Contains(example.Id)),
                    () => pipeline.IndependentReadingsAtOnce);
                // Left-out ids are merged into skipped. Any earlier left-out notice, singular or
                // plural, is removed before the new one is appended, so only one remains. For
                // example, one id gives "1 earlier example could not be read and was left out.",
                // and three give "3 earlier examples … were left out."
                if (caughtUp.LeftOut.Count > 0)
                {
                    // After two failed readings the example remains unread but no longer keeps the operator waiting.
                    foreach (var id in caughtUp.LeftOut) skipped.Add(id);
                    var notice = $"{skipped.Count} earlier example{(skipped.Count == 1 ? "" : "s")} could not be read and {(skipped.Count == 1 ? "was" : "were")} left out.";
                    manifest = manifest with
                    {
                        SkippedExamples = skipped.ToList(),
                        Warnings = manifest.Warnings.Where(warning => !warning.EndsWith("could not be read and was left out.", StringComparison.Ordinal)
                            && !warning.EndsWith("could not be read and were left out.", StringComparison.Ordinal)).Append(notice).ToList()
                    };
                    EngineLog.Write($"Legacy import: {skipped.Count} example(s) left out after two failed readings; {read.Count} read");
                    // Saving skipped here means the next session excludes these examples from its
                    // pending list.
                    store.SaveLegacyManifest(jobId, manifest with { State = "reading", Error = null });
                }
                // For example, 40 examples with 37 read and 3 skipped count as complete.
                var complete = read.Count + skipped.Count >= manifest.Examples.Count;
                // Type teaching is evaluated only once every example has been read or left out.
                if (complete) { manifest = store.EvaluateLegacyTypeTeaching(jobId); store.SaveLegacyManifest(jobId, manifest); }
                // Layout learning is queued even for an incomplete pass.
                store.QueueLegacyLayoutLearning(jobId);
                // The wait of up to 30 seconds happens only when the pass is complete; an
                // incomplete pass counts as learned so that it saves without an error.
                var learned = !complete || (await store.WaitForLayoutCatchUpAsync(
                    jobId, TimeSpan.FromSeconds(30))).CaughtUp;
                // An incomplete pass becomes paused, a complete one with caught-up learning
                // becomes complete, and otherwise it becomes learning-held with an error that asks
                // for a resume.
                store.SaveLegacyManifest(jobId, manifest with
                {
                    State = !complete ? "paused" : learned ? "complete" : "learning-held",
                    Error = learned ? null : "Example readings are saved, but layout learning has not finished. Resume to retry it."
                });
                return store.GetLegacyImportStatus(jobId);
            }
            catch { store.SaveLegacyManifest(jobId, manifest with { State = "read-failed", Error = "Reading stopped. Finished examples are saved; resume to read the remaining examples." }); throw; }
        }
    }
}
