/*
 * Main picks one mode from the command line and runs it. A chain of one-shot modes comes first:
 * the first mode that matches sets the exit code and returns before any engine state exists.
 * Otherwise the engine opens the document store and recovers it, builds background coordinators
 * and hands them to a request router. Most coordinators share a "foreground is busy" test built
 * from the job admission and activity counters. The two health modes answer once and return. The
 * serving path reads one request per line from standard input on a dedicated thread, passes each
 * to the router, and at end of input waits for the lifecycle to stop with the still-pending
 * requests.
 */
using System.Text.Json;
using System.Diagnostics;
using ZaldaRen.CloudExport.Delivery;
using ZaldaRen.DocumentEngine;

internal class Program
{
    private static async Task Main(string[] args)
    {
        // These three calls run before any mode check, so whatever they set up also covers the
        // single-purpose modes below.
        EngineFailureLog.InstallLastChanceHandlers();
        DesktopEngineHost.Register();
        ProcessErrorMode.ReturnCriticalErrorsToCaller();
        // The modes are tested in this order and the first match wins. Its Run result becomes the
        // exit code, and Main returns before the owner-lock check, the process mark or the store
        // are touched.
        if (ArchiveUnpack.IsRequested(args))
        {
            Environment.ExitCode = ArchiveUnpack.Run(args);
            return;
        }
        if (ResponsivenessProbe.IsRequested(args))
        {
            Environment.ExitCode = ResponsivenessProbe.Run();
            return;
        }
        if (SecretProtect.IsRequested(args))
        {
            Environment.ExitCode = SecretProtect.Run(args);
            return;
        }
        if (PeerProcess.IsRequested(args))
        {
            Environment.ExitCode = PeerProcess.Run(args);
            return;
        }
        if (PeerQueryGrant.IsRequested(args))
        {
            Environment.ExitCode = PeerQueryGrant.Run(args);
            return;
        }
        if (StoreRelocation.IsRequested(args))
        {
            Environment.ExitCode = StoreRelocation.Run(args);
            return;
        }
        if (PipeServerProcess.IsRequested(args))
        {
            Environment.ExitCode = PipeServerProcess.Run(args);
            return;
        }
        if (EventLogWrite.IsRequested(args))
        {
            Environment.ExitCode = EventLogWrite.Run(args);
            return;
        }
        if (SupportCommandLine.IsRequested(args))
        {
            Environment.ExitCode = await SupportCommandLine.RunAsync(args);
            return;
        }

        // From here on the flags are matched directly and case-insensitively anywhere in args, not
        // through an IsRequested helper.
        if (args.Contains("--barcode-worker", StringComparer.OrdinalIgnoreCase))
        {
            await BarcodeWorkerMode.RunAsync();
            return;
        }
        if (args.Contains("--accelerators", StringComparer.OrdinalIgnoreCase))
        {
            // The && short-circuits: when the bias variable is non-empty, adapter is false and the
            // smi query never runs. When the variable is empty, adapter is true only if the query
            // printed something.
            var bias = Environment.GetEnvironmentVariable("ZALDAREN_ACCELERATOR_TEST_ADAPTER");
            // Only pay for the adapter query when it can change the answer.
            var adapter = string.IsNullOrEmpty(bias)
                && !string.IsNullOrEmpty(ResourceBudget.RunNvidiaSmiAtStartup("--query-gpu=name"));
            // The survey is written as JSON to standard output and nothing else starts, so no
            // store or pipeline is created for this mode.
            Console.WriteLine(AcceleratorSurvey.Detect().ToJson(adapter, bias));
            return;
        }
        if (args.Contains("--accelerator-self-test", StringComparer.OrdinalIgnoreCase))
        {
            EngineRun.MarkDiagnosticCommand();
            // Progress lines go to standard error, which keeps standard output for the single JSON
            // document written after the log loop. "--force" and "--stored-only" are plain
            // case-insensitive flags passed through as booleans.
            var stages = await AcceleratorSelfTest.RunAsync(
                AcceleratorSelfTest.ReadInputs(), args.Contains("--force", StringComparer.OrdinalIgnoreCase),
                line => Console.Error.WriteLine(line), CancellationToken.None,
                storedOnly: args.Contains("--stored-only", StringComparer.OrdinalIgnoreCase));
            // A missing rate is logged as 0, and present rates are rounded to whole numbers, so a
            // processor rate of 12.6 appears as 13.
            foreach (var stage in stages)
                EngineLog.Write($"Accelerator self-test {EngineLogTerm.Word(stage.Backend)}: "
                    + $"{EngineLogTerm.Word(stage.Passed ? "passed" : "not-used")}"
                    + $"; processor {(int)Math.Round(stage.ProcessorRate ?? 0)}"
                    + $" and card {(int)Math.Round(stage.AcceleratorRate ?? 0)}"
                    + $" {EngineLogTerm.Word(stage.RateUnit)}, "
                    + $"{stage.Differences} of {stage.Compared} compared answers differ.");
            Console.WriteLine(AcceleratorSelfTest.ToJson(stages));
            return;
        }
        // Retention maintenance deliberately runs in its own process. Deleting archives, Staging, and
        // finished work can be slow, and the JSON protocol below must not wait behind that cleanup.
        if (ExportMaintenanceProcess.IsWorkerRequest(args, out var maintenanceData, out var cleanupRoot,
            out var packageLogsRoot, out var maintenanceOwner, out var maintenanceStartedAt))
        {
            EngineRun.MarkDiagnosticCommand();
            try
            {
                // The exit code tells the caller how the worker ended: 0 when RunWorker returns
                // true, 3 when it returns false, and 2 when it throws. Only the exception's type
                // name reaches the log.
                Environment.ExitCode = ExportMaintenanceProcess.RunWorker(
                    maintenanceData, cleanupRoot, packageLogsRoot, maintenanceOwner, maintenanceStartedAt) ? 0 : 3;
            }
            catch (Exception exception)
            {
                EngineLog.Write($"Export maintenance worker stopped after {EngineLogTerm.Word(exception.GetType().Name)}.");
                Environment.ExitCode = 2;
            }
            return;
        }
        // Either flag counts as a health diagnostic. These runs skip the owner-lock refusal,
        // create none of the background workers, and never read requests.
        bool isHealthDiagnostic = args.Contains("--workstation-health", StringComparer.OrdinalIgnoreCase)
            || args.Contains("--health", StringComparer.OrdinalIgnoreCase);
        if (!isHealthDiagnostic)
        {
            // A null result passes the check, because the property pattern only matches a non-null
            // refusal with Allowed false. A refusal prints its text to standard error and exits
            // with 77.
            var refusal = OwnerLockCheck.FromEnvironment();
            if (refusal is { Allowed: false })
            {
                Console.Error.WriteLine(refusal.Refusal);
                Environment.ExitCode = 77;
                return;
            }
        }
        // Both health and serving runs claim the process mark, but only after the lock check, so a
        // refused start claims nothing.
        EngineProcessMark.Claim();
        if (isHealthDiagnostic)
            EngineRun.MarkDiagnosticCommand();
        else
        {
            // Only a serving engine reaps children left by ended engines and starts the
            // workstation ceiling.
            ChildProcessRegistry.ReapOrphansFromEndedEngines();
            WorkstationCeiling.Start();
        }
        CardKernelCache.Use();
        VcRuntimeDeployment.EnsureForRuntimePacks();

        // Web defaults give camelCase names and case-insensitive reading. The store, the router
        // and the health output all share this compact instance.
        var json = new JsonSerializerOptions(JsonSerializerDefaults.Web) { WriteIndented = false };

        // The provider override is written into this process's environment before the pipeline is
        // built below, so later reads of that variable in this process see "cpu".
        if (LabCpuOcrSemanticOverlap.IsRequested(
            Environment.GetEnvironmentVariable("ZALDAREN_LAB_STREAM_CPU_OCR_TO_SEMANTIC")))
            Environment.SetEnvironmentVariable("ZALDAREN_OCR_PROVIDER", "cpu");

        var jobOperations = new JobOperationAdmission();
        var activity = new EngineActivity();
        // The health diagnostics never admit client work, so their replacement leaves the process up.
        bool answersTheClient = !isHealthDiagnostic;
        // The busy test reads the two counters with Volatile.Read because request handling changes
        // them on other threads. A serving engine hands over Environment.Exit as the exit action,
        // while a health run hands over a no-op, so a required replacement cannot end a
        // diagnostic.
        var backgroundReplacement = new BackgroundEngineReplacement(
            () => Volatile.Read(in activity.RequestsInFlight) > 0
                || jobOperations.HasForegroundOperations
                || Volatile.Read(in activity.ForegroundRuntimeOperations) > 0,
            answersTheClient ? Environment.Exit : _ => { });

        DocumentStore store;
        EngineHostLifecycle lifecycle;
        try
        {
            // The wait-for-type-record switch only turns on when the variable is exactly "1".
            // Recovery runs inside the same try, so a full disk during recovery also reaches the
            // disk-full handler.
            store = new DocumentStore(json);
            if (Environment.GetEnvironmentVariable("ZALDAREN_MEASURE_NEW_JOB_WAITS_FOR_TYPE_RECORD") == "1")
                DocumentStore.NewJobWaitsForTypeRecord = true;
            lifecycle = new EngineHostLifecycle(store, jobOperations,
                new EngineHostLifecycleOptions { ServesRequests = answersTheClient });
            lifecycle.RecoverStore();
        }
        catch (Exception exception) when (DiskSpace.Caused(exception, ZaldaRenPaths.DataRoot))
        {
            // A full disk surfaces here because opening the state store has to write to it.
            EngineFailureLog.StartStoppedOnAFullDisk(exception);
            // The first line is a fixed marker that a parent process can match on. The return
            // after Environment.Exit lets the compiler treat store and lifecycle as assigned
            // below.
            Console.Error.WriteLine(
                "@@ENGINE-START-FAILED@@ cause=disk-full\nThe disk is full, so ZaldaRen could not start. Free some space, then open ZaldaRen again.");
            Environment.Exit(71);
            return;
        }
        // The using blocks dispose in reverse order, so every worker and the router are disposed
        // before the pipeline, and the store is disposed last.
        using (store)
        using (var pipeline = new DocumentPipeline())
        {
            // This hold is shared. The rule barrage, layout learning, the table rule learner and
            // parts warm-up each check it, and the router receives it as BackgroundLearningHold,
            // so requests can pause all of them at once.
            var startupReclassifierPause = new BackgroundLearningHold();
            var automaticReadingPause = new AutomaticReadingHold();
            // A null resource in a using statement is allowed and disposes nothing, which is how
            // health runs skip each worker here and below.
            using (var routeProposalWorker = isHealthDiagnostic ? null
                : new RuleBarrageCoordinator(store,
                    () => jobOperations.HasForegroundOperations
                        || Volatile.Read(in activity.ForegroundRuntimeOperations) > 0 || startupReclassifierPause.Held,
                    60,
                    jobs: () => store.ListJobs().Select(job => job.Id)))
            {
                // The layout reader yields to foreground work through the first test and
                // separately checks whether any learning session is working.
                var startupLayoutReader = LayoutReaderLearningCoordinator.YieldsWhen(
                    () => jobOperations.HasForegroundOperations
                        || Volatile.Read(in activity.ForegroundRuntimeOperations) > 0,
                    () => store.AnyLearningSessionWorking);
                // The tuner is built even for health runs; only the coordinator that drives it is
                // skipped.
                var layoutReaderTuner = new LayoutReaderTuner(
                    store, pipeline.ReadLayoutFieldsAsync, startupLayoutReader, pipeline.LayoutFieldReaderWidth,
                    paused: jobOperations.IsPaused);
                using (var layoutLearningWorker = isHealthDiagnostic ? null
                    : new LayoutReaderLearningCoordinator(
                        layoutReaderTuner, startupLayoutReader,
                        jobs: () => store.ListJobs().Select(job => job.Id),
                        hold: startupReclassifierPause))
                using (var tableRuleLearner = isHealthDiagnostic ? null : new TableRuleLearner(store,
                    () => jobOperations.HasForegroundOperations
                        || Volatile.Read(in activity.ForegroundRuntimeOperations) > 0 || startupReclassifierPause.Held))
                using (var heldRejudger = isHealthDiagnostic || !HeldWorkRejudger.Enabled ? null : new HeldWorkRejudger(
                    store,
                    () => jobOperations.HasForegroundOperations
                        || Volatile.Read(in activity.ForegroundRuntimeOperations) > 0))
                using (var partsWarmUp = isHealthDiagnostic || !LearningPartsWarmUp.Enabled ? null : new LearningPartsWarmUp(
                    store,
                    () => jobOperations.HasForegroundOperations
                        || Volatile.Read(in activity.ForegroundRuntimeOperations) > 0
                        || startupReclassifierPause.Held
                        || activity.OperatorActiveWithin(TimeSpan.FromMinutes(5)))
                    .Start())
                using (var layoutNaming = isHealthDiagnostic ? null : new LayoutNamingCoordinator(
                    store, pipeline.IdentifyDocumentPartiesAsync,
                    () => jobOperations.HasForegroundOperations
                        || Volatile.Read(in activity.ForegroundRuntimeOperations) > 0,
                    paused: jobOperations.IsPaused))
                {
                    // The router is built further down, after coordinators that need it, so this
                    // callback reads the variable when it is invoked. A call made before the
                    // assignment throws InvalidOperationException. Each call builds a reclassify
                    // request with a fresh id: a Guid in "N" form, which is 32 hex digits with no
                    // hyphens.
                    EngineRequestRouter? lateRouter = null;
                    using var notReadRetry = isHealthDiagnostic ? null : new NotReadRetryCoordinator(
                        store,
                        (jobId, batchId, ids, types, token) =>
                        {
                            var router = lateRouter ?? throw new InvalidOperationException(
                                "The request router is not built yet.");
                            return router.ReclassifyBoundaryDocumentsAsync(
                                new EngineRequest(Guid.NewGuid().ToString("N"),
                                    "reclassify-boundary-documents", jobId, DocumentTypes: types, BatchId: batchId,
                                    DocumentIds: ids),
                                token);
                        },
                        () => jobOperations.HasForegroundOperations
                            || Volatile.Read(in activity.ForegroundRuntimeOperations) > 0,
                        null,
                        pipeline.FieldReaderReadyAsync,
                        _ => backgroundReplacement.Require(),
                        () => automaticReadingPause.Held);
                    // A store that wants an automatic read wakes the retry coordinator; health
                    // runs leave the hook unset.
                    if (notReadRetry is not null)
                        store.AutomaticReadWanted = _ => notReadRetry.Wake();
                    using var vision = isHealthDiagnostic ? null : new AiReviewCoordinator(
                        store, pipeline,
                        () => jobOperations.HasForegroundOperations
                            || Volatile.Read(in activity.ForegroundRuntimeOperations) > 0,
                        null, null, null, null,
                        _ => backgroundReplacement.Require());
                    // Parallelism tuning yields to more than the shared test. It also yields to
                    // reading work, learning sessions, boundary learning and recent operator
                    // activity. The ?. with == true counts a router that is not built yet as not
                    // reading.
                    using var autoTuner = isHealthDiagnostic ? null : new ParallelismTuner(
                        () => jobOperations.HasForegroundOperations
                            || Volatile.Read(in activity.ForegroundRuntimeOperations) > 0
                            || lateRouter?.ReadingWorkRunning() == true
                            || store.AnyLearningSessionWorking || store.BoundaryLearningSoonRunning
                            || activity.OperatorActiveWithin(TimeSpan.FromMinutes(5)));
                    // One credential store is shared by the integration manager and the exporter.
                    var credentials = new ContentCentralCredentialStore(ZaldaRenPaths.DataRoot);
                    using var ic = new ContentCentralIntegrationManager(store, credentials);
                    var exporter = new ExportCoordinator(store, ZaldaRenPaths.DataRoot, credentials,
                        jobOperations: jobOperations);
                    // Cleanup and retention purge run in-process here through the scheduler,
                    // unlike the separate maintenance worker handled earlier. The scheduler only
                    // starts for a serving engine.
                    using var exportScheduler = new ExportScheduler(store, exporter,
                        jobOperations: jobOperations,
                        drainCleanup: token =>
                            ExportMaintenanceProcess.DrainCleanupQueue(store, ZaldaRenPaths.DataRoot, token),
                        purgeRetention: token => ExportMaintenanceProcess.PurgeRetainedPackages(
                            store, ZaldaRenPaths.DataRoot, DateTimeOffset.UtcNow, token));
                    using var filingAdvisor = new FilingAdvisorClient();
                    if (answersTheClient)
                        exportScheduler.Start();
                    // Open may return no cloud exporter. The using alias disposes it when there is
                    // one, and it only starts for a serving engine, with a 15-second TimeSpan.
                    var (cloudExports, cloudExportCommands) = CloudExportCommands.Open(
                        store, ZaldaRenPaths.DataRoot, answersTheClient);
                    using var cloudExportsForCleanup = cloudExports;
                    if (answersTheClient)
                        cloudExports?.Start(TimeSpan.FromSeconds(15));
                    if (cloudExports is not null)
                    {
                        // Route deliveries are looked up per export id and turned from a nullable
                        // pair into a CloudRouteDelivery, or null when there is none.
                        store.CloudRouteDeliveries = exportId =>
                        {
                            var delivery = cloudExports.RouteDelivery(exportId);
                            return delivery is null ? null : new CloudRouteDelivery(delivery.Value.Item1, delivery.Value.Item2);
                        };
                        exporter.CloudRouteCheck = cloudExports.CheckRoute;
                    }

                    // The background workers passed to the lifecycle are null for health runs.
                    lifecycle.Start(pipeline, new EngineHostBackgroundParts { RuleBarrage = routeProposalWorker,
                        LayoutReaderLearning = layoutLearningWorker,
                        LayoutNaming = layoutNaming });
                    using var router = new EngineRequestRouter(new EngineRequestRouterParts
                    {
                        Json = json, Store = store, Pipeline = pipeline,
                        JobOperations = jobOperations, Activity = activity,
                        Output = Console.Out,
                        ExitProcess = Environment.Exit,
                        DiagnosticLine = Console.Error.WriteLine,
                        OperatorMachineCommands = new EngineOperatorMachineCommands(),
                        BackgroundReplacement = backgroundReplacement,
                        BackgroundLearningHold = startupReclassifierPause,
                        AutomaticReadingHold = automaticReadingPause,
                        TableRuleLearner = tableRuleLearner, HeldWorkRejudger = heldRejudger,
                        LayoutNaming = layoutNaming,
                        AiReviewCoordinator = vision, ParallelismTuner = autoTuner, ContentCentral = ic,
                        Exporter = exporter, ExportScheduler = exportScheduler, FilingAdvisor = filingAdvisor,
                        CloudExports = cloudExportCommands
                    });
                    // Assigning the router here makes the earlier retry callback and the tuner's
                    // reading test live.
                    lateRouter = router;
                    EngineLog.Write($"Engine started: ZaldaRen {EngineLogTerm.Word(DocumentPipeline.ProductVersion)}"
                        + $", assembly {EngineLogTerm.Word(DocumentPipeline.EngineVersion)}"
                        + $", {router.WorkerSlotCount} worker slot(s), installed at "
                        + $"{EngineLogTerm.Path(AppContext.BaseDirectory)}.");
                    EngineLog.Write($"Cluster semantic admission has {router.SemanticReaderSlotCount}"
                        + $" reader slot(s); the semantic runtime keeps the authoritative execution gate.");
                    EngineLog.Write($"Command line switches: health {args.Contains("--health", StringComparer.OrdinalIgnoreCase)}"
                        + $", workstation-health {args.Contains("--workstation-health", StringComparer.OrdinalIgnoreCase)}.");

                    // Both health modes return from inside the using blocks, so every worker, the
                    // pipeline and the store are disposed before Main ends.
                    if (args.Contains("--health", StringComparer.OrdinalIgnoreCase))
                    {
                        Console.WriteLine(JsonSerializer.Serialize(pipeline.Health(), json));
                        return;
                    }
                    if (args.Contains("--workstation-health", StringComparer.OrdinalIgnoreCase))
                    {
                        // Recorded stage rates feed the check together with a four-minute
                        // TimeSpan. The report is printed indented, unlike the compact protocol
                        // options.
                        var report = await pipeline.WorkstationHealthAsync(
                            store.GetRecordedStageRates(), CancellationToken.None, TimeSpan.FromMinutes(4));
                        EngineLog.Write($"--workstation-health answered {EngineLogTerm.Word(report.Verdict)}"
                            + $" across {report.Components.Count} component(s).");
                        Console.WriteLine(JsonSerializer.Serialize(report, new JsonSerializerOptions(JsonSerializerDefaults.Web) { WriteIndented = true }));
                        Console.WriteLine();
                        Console.WriteLine("Engine log:              " + (EngineLog.FilePath ?? "(could not be written)"));
                        Console.WriteLine("Runtime start-up log:    " + Path.Combine(ZaldaRenPaths.LogsDirectory, "semantic-runtime-startup.log"));
                        Console.WriteLine("  (this command's own):  " + Path.Combine(ZaldaRenPaths.LogsDirectory, "semantic-runtime-startup.diagnostic.log"));
                        Console.WriteLine("Application log:         " + Path.Combine(ZaldaRenPaths.LogsDirectory, "zaldaren-main.log"));
                        Console.WriteLine();
                        Console.WriteLine("The engine log and the start-up logs carry no document content by construction.");
                        Console.WriteLine("The application log is NOT constrained that way and can contain text off a page (issue #111);");
                        Console.WriteLine("review it before sending it outside the organisation.");
                        return;
                    }

                    // Interrupted learning resumes only when the engine serves requests, and only
                    // after the router exists.
                    if (answersTheClient)
                        router.ResumeInterruptedLearningSoon();

                    using var requests = new StreamReader(Console.OpenStandardInput(), new System.Text.UTF8Encoding(false));
                    // Only the protocol thread touches this list, until its finally block copies
                    // it into an array for StopAsync.
                    var pending = new List<Task>();
                    var inputEnded = new TaskCompletionSource<(Task Completion, Exception? Failure)>(
                        TaskCreationOptions.RunContinuationsAsynchronously);
                    // A dedicated background thread owns the blocking ReadLine, so no pool thread
                    // waits on input and the thread cannot keep the process alive. Requests are
                    // started without being awaited, so several run at once, and finished tasks
                    // are pruned after each new one is added.
                    var protocolLoop = new Thread(() =>
                    {
                        Exception? failure = null;
                        try
                        {
                            string? line;
                            while ((line = requests.ReadLine()) != null)
                            {
                                pending.Add(router.HandleRequestAsync(line));
                                pending.RemoveAll(task => task.IsCompleted);
                            }
                        }
                        catch (Exception exception)
                        {
                            failure = exception;
                        }
                        finally
                        {
                            // The finally block runs on normal end of input and when reading
                            // throws, so StopAsync always receives the unfinished requests.
                            // Without RunContinuationsAsynchronously, Main's continuation could
                            // run inline here, and its Join on this same thread would never
                            // return.
                            inputEnded.TrySetResult((lifecycle.StopAsync(pending.ToArray()), failure));
                        }
                    })
                    {
                        IsBackground = true,
                        Name = "ZaldaRen protocol input"
                    };
                    protocolLoop.Start();
                    var ending = await inputEnded.Task;
                    protocolLoop.Join();
                    try
                    {
                        // The stop is awaited before any read failure is rethrown.
                        // ExceptionDispatchInfo keeps the original stack trace, and either failure
                        // is recorded before it propagates out of Main.
                        await ending.Completion;
                        if (ending.Failure is { } failure)
                            System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(failure).Throw();
                    }
                    catch (Exception exception) { EngineFailureLog.ProtocolLoopEnded(exception); throw; }
                }
            }
        }
    }
}
