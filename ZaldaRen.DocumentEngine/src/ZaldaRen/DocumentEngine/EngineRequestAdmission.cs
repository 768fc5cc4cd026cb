
namespace ZaldaRen.DocumentEngine;

/// <summary>
/// Admission and response contracts shared by the engine host and its tests.
/// Keeping them in Core prevents the served path from drifting away from the
/// guarded path as provider stewardship and durable export dispatch evolve.
/// </summary>
internal static class EngineRequestAdmission
{
    /// <summary>
    /// Rolling waves adopt already-read pages; they do not spawn multiple
    /// renderer/OCR extraction operations for the same bounded page range.
    /// </summary>
    internal const int RollingWavesAtOnce = 3;

    /// <summary>
    /// Command ownership classes are closed contracts. System.Text.Json can
    /// deserialize a custom StringComparer, so lookup construction must pin
    /// the deterministic ordinal comparer rather than inherit the comparer
    /// property from an arbitrary HashSet instance.
    /// </summary>
    static readonly HashSet<string> HeavyCommands = new(StringComparer.Ordinal)
    {
        "process", "append-to-batch", "prepare-pages", "analyze-boundaries", "classify-prepared-document",
        "reclassify-boundary-documents", "reprocess-reviewed", "refresh-batch-schema", "measure-job-now",
        "try-field-instruction", "apply-confirmed-type-examples", "rasterize-page", "continue-bootstrap", "import-data-table",
        "learn-field-faults", "learn-sender-rules", "measure-recent-readings", "repair-accounting-signs", "revalidate-field-values",
        "batch-reprocess-impact", "rebuild-layout-index", "layout-scorecard", "boundary-scorecard", "teaching-scorecard",
        // Legacy migration and retrospective export are long, resource-owning
        // work.
        "import-legacy-job", "analyze-legacy-import", "run-export", "recover-exports",
        // Explicit reasoning searches are long in-process proofs. They do not
        // require a page-model child, but a foreground learning command must
        // still pause them before using their time budget.
        "search-rules", "offline-replay", "learn-table-rules", "table-rules-replay", "table-rule-try",
        // Table reading is explicit foreground work once its admission has
        // completed. It may retain a host identity/receipt after a client read
        // timeout, but it uses the same surface that page-model child processing owns.
        "tune-layout-reader", "ai-review-now"
    };
    /// <summary>
    /// Foreground page-output consumers. Allocating page-model transport here
    /// must still let the named reader child exit; otherwise host admission
    /// waits forever for process exit while the child waits for stdout EOF.
    /// </summary>
    static readonly HashSet<string> SemanticReaderCommands = new(StringComparer.Ordinal)
    {
        // Re-read can launch the page-model child for first-use OCR/ink data.
        "reextract-prepared-document", "reclassify-prepared-document", "find-document-table",
        // Thumbnails request a first visible page range and need semantic
        // page ownership even when source pixels are already decoded.
        "turn-page", "analyze-page-stream",
        // Continuous capture must retain true finite handling for a single
        // uninterrupted folder. Sliding-window continuation and single-page
        // recovery share this class without changing the host process model.
        "extract-prepared-document",
        // Lab bench instruments enter no export or learning path. They share
        // the host's page-model ownership with their independent pipeline,
        // exactly like the description studio and reading comparison.
        "classify-lab-header-groups", "classify-lab-document-list",
        "discover-lab-document-type-vocabulary", "classify-lab-header-groups-detailed",
        "discover-lab-document-type-vocabulary-batches",
        "consolidate-lab-document-type-vocabulary", "classify-lab-known-or-new-type",
        "count-lab-tokens",
        // The lab's field-value extraction instruments.
        "discover-lab-useful-fields", "discover-lab-field-candidates",
        "curate-lab-useful-fields", "reconcile-lab-useful-fields"
    };
    /// <summary>All mutable commands using the one-process SQLite store.</summary>
    internal static IReadOnlySet<string> JobScopedWriterCommands { get; } = new HashSet<string>(StringComparer.Ordinal)
    {
        "prepare-pages", "begin-finite-ocr", "save-job", "apply-job-template", "reset-learning", "set-calibration", "remove-document-type",
        "rename-layout", "propose-content-central-binding", "propose-content-central-catalog", "cancel-content-central-proposal-intent",
        "discard-content-central-proposal", "apply-content-central-catalog", "save-export-settings", "save-export-configuration",
        "assign-exceptions-folder", "run-export", "retry-export", "retry-content-central-export", "return-export-to-work",
        "cancel-content-central-export", "apply-confirmed-type-examples", "list-job-suggestions",
        "auto-tune-review-bars", "forget-inherited-layout", "rebuild-layout-index", "start-learning", "stop-learning",
        "apply-learning-to-waiting-work", "reopen-held-work-release", "repair-accounting-signs", "revalidate-field-values", "decide-job-suggestion", "apply-job-suggestion",
        "undo-job-suggestion", "dismiss-batch-warning", "import-data-table", "save-lookup-rule", "delete-lookup-rule",
        "delete-data-table", "rename-data-table", "save-correction", "hold-document", "release-document-hold",
        "save-document-correction", "save-document-corrections", "apply-ground-truth-set", "apply-truth-rows", "withdraw-field-confirmation", "withdraw-row-confirmation", "withdraw-type-confirmation", "retire-document-truth", "recover-moved-confirmations", "undo-field-edit", "delete-documents",
        "restore-documents", "mark-training-documents", "find-document-table", "wait-layout-catch-up",
        "save-boundary-mutation", "remove-page", "restore-page", "turn-page",
        "reclassify-boundary-documents", "refresh-batch-schema", "reprocess-reviewed", "append-to-batch", "process"
    };
    /// <summary>
    /// Ordinary long-running operations. The complete setting configuration
    /// and one-job template export share the configuration command's atomic
    /// write lane. Neither has any resume path that would make a soft
    /// timeout successful work.
    /// </summary>
    static readonly HashSet<string> JobScopedLongOperations = new(StringComparer.Ordinal)
    {
        "analyze-legacy-import", "preview-content-central-filing", "suggest-filing-plan", "boundary-scorecard", "layout-scorecard", "junk-shape-scorecard",
        "type-evidence-scorecard", "own-name-scorecard", "list-on-page-scorecard",
        "teaching-scorecard", "measure-job-now", "evaluate-type-learner", "try-field-instruction",
        "read-job-layouts", "layout-recognition-report", "read-job-ink-grids", "learn-field-faults", "learn-sender-rules",
        "search-rules", "offline-replay", "replay-field-rules", "week-one-field-rules", "tune-layout-reader", "roll-back-layout-reader",
        "learn-table-rules", "table-rules-replay", "table-rule-try", "ai-review-now",
        "read-job-table-layouts", "read-job-tables", "job-accuracy", "batch-reprocess-impact",
        "test-lookup", "validate-lookup-rule", "field-can-match-column", "measure-recent-readings",
        "export-job-template", "reextract-prepared-document", "reclassify-prepared-document",
        "continue-bootstrap"
    };
    /// <summary>
    /// Recovery names the export it judges. Retry, return, and terminal
    /// cancellation all prepare operator setup, so they retain their shared job
    /// lease. The durable phase guards make stale commands fail before work changes.
    /// </summary>
    static readonly HashSet<string> ExportIdentityCommands = new(StringComparer.Ordinal)
    {
        "retry-export", "retry-content-central-export", "return-export-to-work", "cancel-content-central-export"
    };
    /// <summary>
    /// Classified dispatch cases for a JobId-bearing command. Server intent is
    /// explicit: a client-selected job can never become a global mutation lane.
    /// </summary>
    static readonly HashSet<string> CommandsWithoutDispatchJobLease = new(StringComparer.Ordinal)
    {
        // A finite scan start requests a discrete phase. The durable phase owns
        // the subsequent audit and is explicitly settled before acceptance.
        "end-finite-ocr", "cancel-finite-ocr", "stop-setup-attempt",
        "pause-job-work", "stop-reread", "resume-job-work",
        "health", "wait-ocr-ready", "page-turn-protocol", "page-turn-operation", "support-database-snapshot", "support-database-snapshot-stop",
        "prepare-update", "cancel-prepared-update", "export-activity",
        "hold-background-learning", "hold-automatic-reading", "resume-interrupted-learning", "reader-memory-plan", "page-ledger-pending", "page-ledger-settle", "page-ledger-budget", "workstation-health",
        "requests-in-flight", "parallelism-profile", "retune-parallelism", "graphics-placement", "release-cards", "retry-speed-boost", "prepare-performance-test", "rasterize-page", "set-helpers",
        "list-jobs", "host-holds",
        "cloud-export-providers", "cloud-export-sign-in", "cloud-export-sign-in-status", "cloud-export-sign-in-cancel", "cloud-export-sign-out", "cloud-export-browse", "cloud-export-new-folder", "cloud-export-destination", "cloud-export-save-destination",
        "cloud-export-remove-destination", "cloud-export-test", "cloud-export-send-earlier", "cloud-export-send-unsent", "cloud-export-retry",
        "cloud-export-connect-key", "cloud-export-fields",
        // Intent re-evaluation may replace one intent only after its current
        // proof is unchanged. Current-state reads share the provider commands'
        // non-mutating lane with no particular job lease.
        "cloud-export-resend-unconfirmed", "cloud-export-delivery-paused",
        "cloud-export-save-route-destination", "cloud-export-route-destinations",
        "export-settings", "export-capabilities", "destination-connections",
        // Account credentials are workstation secrets, not job work. The
        // per-credential commands are serialized independently below.
        // Every Content Central account command is non-mutating on the job:
        // connect/check/replace/remove touch only the workstation's credential
        // store (under their per-fingerprint serializer), and the catalog is a
        // read. The routing and publish that follow a connect are job commands.
        "connect-content-central",
        "retire-unadopted-content-central-credential",
        "recheck-content-central", "replace-content-central-key",
        "remove-content-central", "content-central-catalogs", "content-central-catalog",
        "create-content-central-job", "find-content-central-job",
        "job-destination-binding", "pending-content-central-proposal",
        "content-central-proposal-proof", "content-central-apply-proof",
        "starter-filing-plan", "preview-filing-plan", "preview-export",
        "recover-exports", "exported-documents", "export-document", "latest-batch", "latest-batch-overview", "job-work-summary", "acquisition-export-state",
        "review-outcomes", "review-week", "ai-review-status", "wave-recovery", "batch-document-window",
        "ground-truth-documents", "batch-document-index", "batch-document", "search-pages",
        "boundary-examples", "boundary-pages-like", "document-type-examples", "field-value-examples", "suggest-document-type",
        "learning-scorecard", "source-separation-scorecard", "acceptance-scorecard", "read-content-central-export", "case-route",
        "document-start-pattern",
        "score-fresh-reads", "export-page-text", "export-truth-disagreements", "job-batch-ids", "deleted-documents", "learning-progress", "learning-effort",
        "job-speed-history", "list-job-suggestion-history",
        "list-operator-corrections", "document-type-names", "review-impact-profile",
        "review-release-preview", "list-self-applied-suggestions", "list-held-work-releases", "note-open-document", "learning-status", "learning-run-state", "table-rules-status",
        // These listings are read-only: they open no setup file and
        // write nothing. Two of them are polled several times a second.
        "layout-reader-models", "layout-reader-progress", "layout-reader-held-back",
        "shape-cuts",
        // The improvement receipts are manual, explicit, and produced behind
        // the same shared lease as the learning work they prepare or measure.
        // The status command is polled and remains deliberately non-mutating.
        // Field-name adoption is an explicit separate setup-file write, but it
        // exchanges no page media and depends solely on the durable model
        // whose acceptance that sweep already established.
        "adopt-pending-layout-reader-models",
        "learning-confirmation-key", "learning-eligibility", "teaching-recommendations", "learning-history",
        "field-rule-decisions", "field-page-evidence", "learning-field-results", "learning-table-results",
        "learning-acceleration", "learning-capability", "document-type-removal-impact",
        "batch-has-corrections", "interpret-field", "interpret-fields", "same-answer",
        "list-data-tables", "preview-data-table",
        "import-job-template", "import-legacy-job", "list-legacy-jobs", "list-legacy-imports", "legacy-import-status", "pause-legacy-import", "convert-legacy-setup",
        // Boundary analysis is in-core and writes no job state. Its host route
        // shares the page-cache renderer, whose use remains under the shared
        // SoftwareBitmap interop guard rather than the per-job store guard.
        "analyze-boundaries",
        "analyze-page-stream", "recognize-page", "extract-prepared-document", "classify-prepared-document",
        "classify-lab-header-groups", "classify-lab-document-list",
        "discover-lab-document-type-vocabulary", "classify-lab-header-groups-detailed",
        "discover-lab-document-type-vocabulary-batches",
        "consolidate-lab-document-type-vocabulary", "classify-lab-known-or-new-type",
        "count-lab-tokens",
        "discover-lab-useful-fields", "extract-lab-batched-scalars",
        "extract-lab-parallel-scalars",
        "extract-lab-parallel-line-items",
        "discover-lab-field-candidates", "curate-lab-useful-fields",
        "reconcile-lab-useful-fields"
    };
    /// <summary>
    /// Commands that take a command's machine scope regardless of the JobId
    /// they carry.
    /// </summary>
    static readonly HashSet<string> MachineScopedCommands = new(StringComparer.Ordinal)
    {
        "end-finite-ocr", "cancel-finite-ocr", "health", "wait-ocr-ready",
        "support-database-snapshot", "support-database-snapshot-stop", "requests-in-flight",
        "prepare-update", "cancel-prepared-update",
        "export-activity", "hold-background-learning", "hold-automatic-reading",
        "resume-interrupted-learning", "reader-memory-plan", "workstation-health",
        "page-ledger-pending", "page-ledger-settle", "page-ledger-budget", "page-turn-protocol", "parallelism-profile", "retune-parallelism",
        "graphics-placement", "release-cards", "retry-speed-boost",
        "prepare-performance-test", "rasterize-page", "set-helpers", "list-jobs", "host-holds",
        "cloud-export-providers", "cloud-export-sign-in", "cloud-export-sign-in-status", "cloud-export-sign-in-cancel", "cloud-export-sign-out", "cloud-export-browse", "cloud-export-new-folder",
        "cloud-export-connect-key", "cloud-export-fields", "export-capabilities", "destination-connections",
        // Content Central account management is workstation-scoped; nothing
        // here touches any one job's store. The per-credential serializer
        // keyed on the derived fingerprint still protects each account.
        "connect-content-central",
        "retire-unadopted-content-central-credential",
        "recheck-content-central", "replace-content-central-key",
        "remove-content-central", "content-central-catalogs", "content-central-catalog",
        "create-content-central-job", "find-content-central-job",
        "recover-exports", "adopt-pending-layout-reader-models",
        // Re-interpretation is stateless: the field descriptor decides once,
        // and every job reaches it through this command rather than through
        // a copy of the logic that could drift from the engine's.
        // Same-answer is the same arithmetic behind assistant-sourced
        // learning, and is as stateless as the interpretation it recomputes.
        "interpret-field", "interpret-fields", "same-answer",
        // Legacy preparation is filesystem and SQLite work in a read-only
        // source folder. Only the durable method command crosses the trusted
        // job-folder boundary.
        "import-job-template",
        // Authenticated legacy migration opens the operator's source folder
        // and writes a scratch copy. It is a bounded host command and is
        // explicitly cancellable, but its kernel reads are separate from the
        // destination job's mutation lane.
        "import-legacy-job", "list-legacy-jobs", "list-legacy-imports", "legacy-import-status", "pause-legacy-import", "analyze-legacy-import", "convert-legacy-setup",
        "analyze-page-stream", "recognize-page", "extract-prepared-document", "classify-prepared-document",
        "tune-layout-reader",
        "classify-lab-header-groups", "classify-lab-document-list",
        "discover-lab-document-type-vocabulary", "classify-lab-header-groups-detailed",
        "discover-lab-document-type-vocabulary-batches",
        "consolidate-lab-document-type-vocabulary", "classify-lab-known-or-new-type",
        "count-lab-tokens",
        "discover-lab-useful-fields", "extract-lab-batched-scalars",
        "extract-lab-parallel-scalars",
        "extract-lab-parallel-line-items",
        "discover-lab-field-candidates", "curate-lab-useful-fields",
        "reconcile-lab-useful-fields"
    };
    /// <summary>Retained job-scoped exceptions that deliberately own no store.</summary>
    static readonly HashSet<string> JobScopedCommandsWithoutLease = new(StringComparer.Ordinal)
    {
        "stop-setup-attempt", "pause-job-work", "stop-reread", "resume-job-work", "page-turn-operation",
        "cloud-export-destination", "cloud-export-save-destination",
        "cloud-export-save-route-destination", "cloud-export-route-destinations",
        "cloud-export-remove-destination", "cloud-export-test",
        "cloud-export-send-earlier", "cloud-export-send-unsent", "cloud-export-retry",
        "cloud-export-resend-unconfirmed", "cloud-export-delivery-paused",
        "export-settings", "job-destination-binding", "pending-content-central-proposal",
        "content-central-proposal-proof", "content-central-apply-proof",
        "starter-filing-plan", "preview-filing-plan", "preview-export", "exported-documents",
        "export-document", "latest-batch", "latest-batch-overview", "job-work-summary", "acquisition-export-state",
        "review-outcomes", "review-week", "ai-review-status", "wave-recovery", "batch-document-window",
        "ground-truth-documents", "batch-document-index", "batch-document", "search-pages",
        "boundary-examples", "boundary-pages-like", "document-type-examples", "field-value-examples", "suggest-document-type",
        "learning-scorecard", "source-separation-scorecard", "acceptance-scorecard", "case-route", "document-start-pattern",
        "score-fresh-reads", "export-page-text", "export-truth-disagreements", "job-batch-ids", "deleted-documents", "learning-progress", "learning-effort",
        "job-speed-history", "list-job-suggestion-history",
        "list-operator-corrections", "document-type-names", "review-impact-profile",
        "review-release-preview", "list-self-applied-suggestions", "list-held-work-releases", "note-open-document", "learning-status", "learning-run-state", "table-rules-status",
        "layout-reader-models", "layout-reader-progress", "layout-reader-held-back", "shape-cuts",
        "learning-confirmation-key", "learning-eligibility", "teaching-recommendations", "learning-history",
        "field-rule-decisions", "field-page-evidence", "learning-field-results", "learning-table-results", "document-type-removal-impact", "batch-has-corrections",
        "read-content-central-export", "list-data-tables", "preview-data-table", "learning-capability", "learning-acceleration",
        "analyze-boundaries"
    };
    /// <summary>
    /// Job-scoped store reads that hold the job lease but do not count as
    /// foreground work.
    /// </summary>
    static readonly HashSet<string> LeasedStoreReads = new(StringComparer.Ordinal)
    {
        "list-job-suggestions", "job-accuracy", "read-job-layouts",
        "read-job-table-layouts", "read-job-tables", "read-job-ink-grids"
    };

    /// <summary>Heavy commands that occupy a process-wide worker slot.</summary>
    internal static bool RequiresWorkerSlot(string command) =>
        HeavyCommands.Contains(command);

    /// <summary>
    /// Worker slots for the host. With reader replicas present, at least as many
    /// slots as rolling waves run at once.
    /// </summary>
    internal static int WorkerSlots(int processorWorkers, int readerReplicas) =>
        readerReplicas <= 0 ? processorWorkers : Math.Max(processorWorkers, RollingWavesAtOnce);

    /// <summary>
    /// True for commands whose host handling enters the JobScopedStores
    /// critical section: the mutating commands, and the reads that touch
    /// store-bound runtime state. Admission uses this to keep a process-wide
    /// worker slot while such work runs, so a long per-job read or mutation
    /// and a foreground command can never queue on the same lock at once.
    /// </summary>
    public static bool IsJobScoped(string command) =>
        command.Equals("delete-job", StringComparison.Ordinal)
        || RequiresJobOperation(command)
        || RequiresExportJobLookup(command);

    /// <summary>Closed scope for a request, independent of nested JobId payloads.</summary>
    public static EngineRequestScope ScopeOf(string command) =>
        command is null || MachineScopedCommands.Contains(command)
            ? EngineRequestScope.Machine
            : IsJobScoped(command) || JobScopedCommandsWithoutLease.Contains(command)
                ? EngineRequestScope.Job
                : EngineRequestScope.Machine;

    /// <summary>
    /// A command listed as machine-scoped counts as explicitly scoped only when it is not also a
    /// lease-less job exception, so a name in both sets is reported as unscoped. Otherwise a name
    /// is explicit when it is job-scoped by lease or listed as a lease-less job command. "health"
    /// appears only in the machine set and yields true. A name in no set yields false even though
    /// ScopeOf would still place it on the machine scope.
    /// </summary>
    internal static bool HasExplicitScope(string command) =>
        MachineScopedCommands.Contains(command) ? !JobScopedCommandsWithoutLease.Contains(command) :
        IsJobScoped(command) || JobScopedCommandsWithoutLease.Contains(command);
    /// <summary>
    /// Dispatch classification covers delete-job, every job operation (writers plus long
    /// operations), and the listed commands that deliberately take no dispatch job lease. The
    /// export identity commands need no separate check because each of them is already a job
    /// writer.
    /// </summary>
    internal static bool IsClassifiedDispatchCommand(string command) =>
        command.Equals("delete-job", StringComparison.Ordinal)
        || RequiresJobOperation(command)
        || CommandsWithoutDispatchJobLease.Contains(command);
    /// <summary>The committed JobId scopes the lease; Job.Id only renames it before admission.</summary>
    internal static string ResolveJobId(EngineRequest request) =>
        request.Command switch
        {
            "save-job" => request.Job?.Id,
            "save-export-settings" or "save-export-configuration" or "assign-exceptions-folder" => request.ExportSettings?.JobId,
            "discard-content-central-proposal" => request.PendingContentCentralProposalDecision?.JobId,
            _ => request.JobId ?? request.WorkOwnerJobId
        };
    // Apply to every job's own stored proposals, and serialize before admit-all's Task.WhenAll.
    internal static bool RequiresLearningApplySlot(string command) =>
        command.Equals("apply-learning-to-waiting-work", StringComparison.Ordinal);
    /// <summary>
    /// Template export, import and apply share one setup-file slot, so at most one of them touches
    /// a job's setup file at a time. Import is machine-scoped while the other two are job
    /// operations, so the slot, not the job lease, is what serializes them.
    /// </summary>
    internal static bool RequiresJobSetupFileSlot(string command) =>
        command is "export-job-template" or "import-job-template" or "apply-job-template";
    /// <summary>
    /// Membership here marks a command as a page-output consumer. Admission gives it the reader
    /// slot so that the page-model child process can finish and exit.
    /// </summary>
    internal static bool RequiresSemanticReaderSlot(string command) =>
        SemanticReaderCommands.Contains(command);
    /// <summary>
    /// Hand-held background learning is subordinate to explicit foreground
    /// work. Pause only optional intake: post-export learning already has the
    /// store afterward, and automatic review arbitrates its own turn.
    /// </summary>
    internal static bool InterruptsOptionalBackgroundLearning(string command) =>
        RequiresWorkerSlot(command) || RequiresLearningApplySlot(command) || RequiresSemanticReaderSlot(command)
        || command.Equals("recognize-page", StringComparison.Ordinal)
        || command.Equals("suggest-filing-plan", StringComparison.Ordinal);
    /// <summary>
    /// Commands that take a job operation: the job's store writers and its
    /// long-running operations.
    /// </summary>
    internal static bool RequiresJobOperation(string command) =>
        JobScopedWriterCommands.Contains(command) || JobScopedLongOperations.Contains(command);
    /// <summary>Every command except the leased store reads counts as foreground work.</summary>
    internal static bool CountsAsForegroundWork(string command) =>
        !LeasedStoreReads.Contains(command);
    /// <summary>
    /// Commands that mutate one job's store. Every one enters that store as a
    /// WRITER for the duration of its handling, so two of them are file-level
    /// conflicts even when their job ids differ; this set is the positive
    /// list of what must not become parallel.
    /// </summary>
    internal static bool WritesJob(string command) =>
        JobScopedWriterCommands.Contains(command) || command == "delete-job";

    /// <summary>
    /// These commands honor JobId as their work owner: the id prepares,
    /// validates, or recovers exactly the export identity supplied. Any other
    /// JobId-bearing command is merely the active document context.
    /// </summary>
    internal static bool RequiresExportJobLookup(string command) =>
        ExportIdentityCommands.Contains(command);

    /// <summary>
    /// Commands that can never be held behind an operation that owns a job's
    /// store for minutes. They sit outside the store critical section, so
    /// ringing an update driver on or off - which it does repeatedly while
    /// the operator works - cannot make them wait on a page-model run.
    /// </summary>
    internal static bool NeverHoldsAnUpdate(string command) =>
        EngineInteractiveReadLane.Admits(command) || command switch
        {
            "preview-export" or "export-settings" or "learning-status" or "health"
            or "workstation-health"
            or "learning-scorecard" or "learning-progress" or "learning-acceleration"
            or "learning-capability" or "field-page-evidence" or "field-rule-decisions" => true,
            _ => false
        };
}

/// <summary>
/// Host workspace load policy. Pages are a fixed bounded probe; a selected job
/// is private and must expose its opaque context without making the productive
/// corrections, learning, or review surfaces absent.
/// </summary>
internal static class WorkspaceResponseProjection
{
    /// <summary>
    /// Only a request that names a JobId is projected, and it is projected with no loaded ids. A
    /// batch of 200 documents or fewer comes back unchanged. A batch of 201 or more has every
    /// document trimmed, because no loaded set is supplied. Requests without a JobId always receive
    /// the full batch.
    /// </summary>
    internal static ProcessResult ForProcess(EngineRequest request, ProcessResult batch) =>
        !string.IsNullOrWhiteSpace(request.JobId)
            ? Project(batch, loadedIds: null)
            : batch;

    /// <summary>
    /// Converts an omitted field to rejection before requiring non-null. This
    /// prevents a JSON parser's null-valued target from being mistaken for a
    /// missing string during request-level validation.
    /// </summary>
    internal static IReadOnlySet<string> ValidateLoadedDocumentIds(string[]? ids) =>
        ids is null
            ? null!
            : ids.Any(id => string.IsNullOrWhiteSpace(id) || id.Length > 200)
                || ids.Distinct(StringComparer.Ordinal).Count() != ids.Length
                ? throw new InvalidDataException("A workspace projection requires distinct, nonblank loaded document identities.")
                : ids.ToHashSet(StringComparer.Ordinal);

    /// <summary>
    /// The paged shape is only valid when it can vouch for what it omits. Stored
    /// boundary tables carry every document id, so a partial batch which contains
    /// a non-member is a projection defect, not a smaller valid workspace.
    /// </summary>
    internal static void ValidateMembership(ProcessResult batch, IReadOnlySet<string> loadedIds)
    {
        // A null set means nothing was claimed as loaded, so there is no membership to vouch for.
        // Both the ForProcess path and the small-batch path reach Project with null.
        if (loadedIds is null) return;
        // Ordinal comparison matches the comparer of the loaded set, so ids that differ only in
        // case are distinct members.
        var members = batch.Documents.Select(document => document.Id).ToHashSet(StringComparer.Ordinal);
        // A single loaded id that is not in the batch rejects the whole projection rather than
        // silently dropping that id. An empty loaded set, as Paged passes, always passes this
        // check.
        if (loadedIds.Any(id => !members.Contains(id)))
            throw new InvalidDataException("A loaded workspace document does not belong to this batch.");
    }

    /// <summary>
    /// Projects a batch to the bounded workspace subset. Private page-media
    /// collections, ground truth, evidence memory, and diagnostics are elided
    /// for every document.
    /// </summary>
    internal static ProcessResult Paged(ProcessResult batch) =>
        Project(batch, new HashSet<string>(StringComparer.Ordinal));

    /// <summary>
    /// With a null loadedIds, batches of up to 200 documents pass through untouched. Any non-null
    /// set, even an empty one, forces the paged shape regardless of batch size. Every document
    /// whose id is not in the set keeps its identity and page count but loses its text, fields,
    /// line items and page media.
    /// </summary>
    internal static ProcessResult Project(
        ProcessResult batch,
        IReadOnlySet<string> loadedIds = null)
    {
        // A null batch is returned as null. The size threshold only applies when no loaded ids are
        // given. Passing an explicit set, as Paged does with an empty one, always projects even a
        // small batch.
        if (batch is null || loadedIds is null && batch.Documents.Count <= 200) return batch;
        // Validation runs before the copy, so a bad loaded set throws and never yields a partially
        // projected batch.
        ValidateMembership(batch, loadedIds);
        // The record `with` copy leaves the caller's batch as it was. LoadedDocumentIds follows
        // batch order and not the order of the supplied set. Inside each document's `with`,
        // WorkspaceFieldContract reads the original Fields before they are replaced with an empty
        // list, so the signature still reflects the fields being elided. An existing
        // FieldContractSignature is kept as is. Page count and page order survive so the viewer
        // can still page through. Confidence and timing values are zeroed, so they read as absent
        // and not as measured.
        return batch with
        {
            WorkspaceProjection = "paged",
            LoadedDocumentIds = [.. batch.Documents.Where(document => loadedIds?.Contains(document.Id) == true).Select(document => document.Id)],
            Documents = [.. batch.Documents.Select(document => loadedIds?.Contains(document.Id) == true
                ? document
                : document with
                {
                    FieldContractSignature = document.FieldContractSignature ?? WorkspaceFieldContract(document.Fields),
                    SourcePath = "",
                    SourcePaths = [],
                    Fields = [],
                    LineItems = [],
                    ValidationFindings = [],
                    Pages = [.. document.Pages.Select(page => page with
                        {
                            Text = "",
                            Lines = [],
                            Words = [],
                            OcrAlternatives = null,
                            Barcodes = [],
                            OcrConfidence = 0,
                            OcrElapsedMilliseconds = 0,
                            BarcodeElapsedMilliseconds = 0
                        })]
                })]
        };
    }

    /// <summary>
    /// The viewer compares scalar extractor outcomes across page windows only
    /// when its edited contract still exactly matches one of these durable
    /// markers. Keep the components separate; joining the field list alone
    /// would merge distinct contracts. Page media remains fully server-side.
    /// </summary>
    static string WorkspaceFieldContract(IReadOnlyList<FieldResult> fields)
    {
        // The document-type field and line-item fields are excluded, so only scalar fields
        // contribute to the contract. Each descriptor is trimmed and lowercased, and a missing
        // kind defaults to "text". For example, FieldId "INV", Name "Total " and a null kind
        // become "inv", "total" and "text" joined by U+001E. Keeping the id, name and kind as
        // separate components stops two fields that share a name but differ in kind from producing
        // the same marker.
        var descriptors = fields
            .Where(field => !field.Name.Equals("Document type", StringComparison.OrdinalIgnoreCase))
            .Where(field => !(field.FieldKind ?? "").Equals("line-items", StringComparison.OrdinalIgnoreCase))
            .Select(field => (string.Join('\u001E',
                (field.FieldId ?? "").Trim().ToLowerInvariant(),
                field.Name.Trim().ToLowerInvariant(),
                (field.FieldKind ?? "text").Trim().ToLowerInvariant())));
        // Descriptors are joined with U+001F in the original field order, so reordering the fields
        // changes the signature. A document with no scalar fields yields an empty string.
        return string.Join('\u001F', descriptors);
    }
}

/// <summary>
/// Helpers for reading one prepared document against the state stored for a job. Without a job id
/// they apply no job state at all.
/// </summary>
internal static class PreparedDocumentCommands
{
    /// <summary>
    /// Routes consumed by one document attempt, sampled once from the adopted
    /// setup rather than re-read for a different job in the middle of re-reading.
    /// </summary>
    internal static AdoptedRoutes AdoptedRoutesFor(DocumentStore store, string jobId)
    {
        // With a blank job id there are no adopted routes, and the caller receives null rather
        // than an empty route set.
        if (string.IsNullOrWhiteSpace(jobId)) return null;
        // Layouts, routes and tables come from one call, so they describe the same adopted setup.
        // Intake rules are read separately from the same store.
        var (layouts, routes, tables, _, _) = store.ReadLayoutRuntimeRoutes(jobId);
        return new AdoptedRoutes(store.ReadIntakeRules(jobId), layouts, routes, tables);
    }

    /// <summary>
    /// Runs one document read under its job's store-owned lookup plan, closed
    /// before the seam returns, and then applies the job's current routed
    /// description overrides as a pure function of the persisted reading -
    /// on the normal page path and on a page-less, table-only reading alike.
    /// </summary>
    internal static async Task<DocumentResult> ReadAsync(
        DocumentStore store,
        string jobId,
        Func<LookupPlan, Task<DocumentResult>> read)
    {
        // A blank job id reads with no lookup plan, and the delegate must accept null. Otherwise
        // the plan opens before the read so that every lookup in the attempt uses this one plan.
        LookupPlan lookups = string.IsNullOrWhiteSpace(jobId) ? null : store.OpenLookupPlan(jobId);
        // The finally below disposes the plan even when the delegate throws or is cancelled, so
        // the plan is closed before this method returns on every path.
        try
        {
            // The read itself runs with the plan still open. Description routing is applied only
            // after the read completes, so routing works on the finished reading.
            DocumentResult result = await read(lookups);
            // Without a job there are no description routes to apply, so the raw reading is
            // returned as it is.
            if (string.IsNullOrWhiteSpace(jobId)) return result;
            // Routes are re-read after the read finishes, so the overrides applied are the job's
            // current ones even if they changed during a long read. Only layouts and description
            // routes are used here.
            var (layouts, _, _, _, descriptionRoutes) = store.ReadLayoutRuntimeRoutes(jobId);
            return FinalLineItemDescriptionProjection.ApplyCurrent(result, descriptionRoutes, layouts);
        }
        finally
        {
            // The null-conditional call covers the no-job case, where no plan was opened.
            lookups?.Dispose();
        }
    }
}
