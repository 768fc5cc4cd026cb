using System.Collections.Concurrent;
using System.Text.Json;
using Microsoft.Data.Sqlite;

namespace ZaldaRen.DocumentEngine;

/// <summary>
/// The router's state: what the host hands it in <see cref="EngineRequestRouterParts"/>, the
/// capacity gates and lanes requests are admitted through, and the wire writes of each answer.
/// </summary>
internal sealed partial class EngineRequestRouter : IDisposable
{
    // A failure message is cut to this length on the wire; the full text stays behind
    // ZALDAREN_VERBOSE_ERRORS.
    const int AnswerMessageLimit = 2000;

    readonly EngineRequestRouterParts parts;
    readonly JsonSerializerOptions json;
    readonly DocumentStore store;
    readonly DocumentPipeline pipeline;
    readonly JobOperationAdmission jobOperations;
    readonly EngineActivity activity;
    readonly string dataRoot;
    readonly Action<int> exitProcess;
    readonly BackgroundEngineReplacement? backgroundReplacement;
    readonly TableRuleLearner? tableRuleLearner;
    readonly HeldWorkRejudger? heldWorkRejudger;
    readonly AiReviewCoordinator? aiReviewCoordinator;
    readonly ParallelismTuner? parallelismTuner;
    readonly string temporaryDirectoryRoot;

    readonly object responseGate = new();
    readonly PageTurnOwnership pageTurns = new();
    readonly SetupAttemptCancellation setupAttempts = new();
    readonly RereadCancellation.Registry rereadStops = new();
    readonly EngineInteractiveReadLane interactiveReads = new();
    readonly EngineInteractiveReadLane operatorWrites = EngineInteractiveReadLane.CreateOperatorWrites();
    readonly EngineInteractiveReadLane controlCalls = EngineInteractiveReadLane.CreateControl();
    readonly EngineInteractiveReadLane quickReads = EngineInteractiveReadLane.CreateQuickReads();
    readonly EngineRequestsInFlight requestsInFlight = new();
    readonly SaveBookkeeping saveBookkeeping;
    readonly JunkShapeLearner junkShapeLearner;

    readonly int workerSlotCount;
    readonly int semanticReaderSlotCount;
    readonly SemaphoreSlim requestGate;
    readonly SemaphoreSlim semanticReaderGate;
    readonly SemaphoreSlim learningApplyGate = new(1, 1);
    readonly SemaphoreSlim rollingPreparationGate = new(EngineRequestAdmission.RollingWavesAtOnce, EngineRequestAdmission.RollingWavesAtOnce);
    readonly SemaphoreSlim jobSetupFileGate = new(1, 1);
    readonly SemaphoreSlim filingAdvisorGate = new(1, 1);

    readonly ConcurrentDictionary<string, int> suggestedTypeFieldDesigns = new(StringComparer.Ordinal);
    readonly ConcurrentDictionary<string, bool> suggestedTypeFieldDesignsInFlight = new(StringComparer.Ordinal);
    readonly ConcurrentDictionary<string, bool> suggestionNameUpgradesInFlight = new(StringComparer.Ordinal);
    readonly ConcurrentDictionary<string, int> _knownRunAfterOcr = new(StringComparer.Ordinal);
    long suggestedTypeDesignOutageNoted;
    int boundaryRereadsRunning;
    int disposed;

    /// <summary>Runs before a request waits for capacity; tests hold a request there.</summary>
    internal Func<EngineRequest, Task>? BeforeCapacityForTests { get; set; }

    internal EngineRequestRouter(EngineRequestRouterParts parts)
    {
        this.parts = parts ?? throw new ArgumentNullException(nameof(parts));
        json = parts.Json;
        store = parts.Store;
        pipeline = parts.Pipeline;
        jobOperations = parts.JobOperations;
        activity = parts.Activity;
        dataRoot = parts.DataRoot ?? store.DataRootPath;
        exitProcess = parts.ExitProcess;
        backgroundReplacement = parts.BackgroundReplacement;
        tableRuleLearner = parts.TableRuleLearner;
        heldWorkRejudger = parts.HeldWorkRejudger;
        aiReviewCoordinator = parts.AiReviewCoordinator;
        parallelismTuner = parts.ParallelismTuner;
        temporaryDirectoryRoot = Path.Combine(dataRoot, "Temp");
        saveBookkeeping = new SaveBookkeeping(store);
        junkShapeLearner = new JunkShapeLearner(store, () => Volatile.Read(ref activity.ForegroundRuntimeOperations) > 0);
        // Heavy commands take a worker slot each; readers beyond the first let rolling waves run
        // beside each other. The host may pin the count.
        semanticReaderSlotCount = Math.Max(1, pipeline.SemanticReaderAdmissionWidth);
        workerSlotCount = Math.Max(1, parts.HeavyCommandsAtOnce ?? EngineRequestAdmission.WorkerSlots(
            Math.Max(1, pipeline.PlannedSemanticConcurrency), semanticReaderSlotCount - 1));
        requestGate = new SemaphoreSlim(workerSlotCount, workerSlotCount);
        semanticReaderGate = new SemaphoreSlim(semanticReaderSlotCount, semanticReaderSlotCount);
    }

    // Parts a host may leave out: a command that needs one it did not supply is refused.
    ContentCentralIntegrationManager contentCentral => parts.ContentCentral ?? throw Missing("Content Central");
    ExportCoordinator exporter => parts.Exporter ?? throw Missing("an export coordinator");
    ExportScheduler exportScheduler => parts.ExportScheduler ?? throw Missing("an export scheduler");
    FilingAdvisorClient filingAdvisor => parts.FilingAdvisor ?? throw Missing("a filing advisor");
    ICloudExportCommands cloudExports => parts.CloudExports ?? throw Missing("cloud exports");

    internal int WorkerSlotCount => workerSlotCount;

    internal int SemanticReaderSlotCount => semanticReaderSlotCount;

    /// <summary>Rolling preparation is the rule of an Intel A card on the vendor-backend path.</summary>
    static bool RollingPreparationOn =>
        ResourceBudget.SelectedNonNvidiaAdapter() is not null
        && CardClassSettings.ForVendorPath(CardClasses.VendorBackendCard).RollingPreparation;

    /// <summary>Serves one line of the standard-input protocol; its answer goes to the host's output.</summary>
    internal Task HandleRequestAsync(string line) =>
        ExecuteLineAsync(line, parts.Output, CancellationToken.None, null);

    SemanticWorkContext SemanticContextFor(EngineRequest request) => SemanticWorkContext.ForEngineRequest(request);

    /// <summary>The commands of the machine the operator works at, handed to the host's implementation.</summary>
    Task<object> OperatorMachineAsync(EngineRequest request, Action<PipelineProgress> report, CancellationToken cancellation) =>
        (parts.OperatorMachineCommands ?? throw Missing("the operator machine's commands")).HandleAsync(request,
            new EngineOperatorMachineContext(store, pipeline, report, cancellation, ProcessAndStoreAsync, SemanticContextFor));

    /// <summary>A job's page work is claimed under its job, so the job's cleanup knows the root is in use.</summary>
    Action<string>? WorkRootClaimFor(string? jobId) =>
        string.IsNullOrWhiteSpace(jobId) ? null : root => store.ClaimJobWorkRoot(jobId, root);

    Action<string>? WorkRootReleaseFor(string? jobId) =>
        string.IsNullOrWhiteSpace(jobId) ? null : root => store.ReleaseJobWorkRoot(jobId, root);

    /// <summary>How an answer is written: its digits, letters and marks as a shape.</summary>
    static string ConventionForm(string value) => FieldShape.Skeleton(value);

    /// <summary>The type's schema cut to one field, read with the given instruction or none.</summary>
    static DocumentTypeSchema BuildFieldSchema(JobDocumentTypeDefinition type, string fieldName, string? instruction)
    {
        var schema = DocumentStore.ToDocumentTypeSchema(type);
        return schema with
        {
            Fields = [.. schema.Fields
                .Where(field => field.Name.Equals(fieldName, StringComparison.OrdinalIgnoreCase))
                .Select(field => field with { ReadingInstruction = instruction })]
        };
    }

    /// <summary>One field of a stored document as the production reader reads it now.</summary>
    async Task<string?> ReadLearningFieldAsync(string jobId, DocumentResult document, DocumentTypeSchema schema,
        string fieldName, CancellationToken token)
    {
        var prepared = await pipeline.ReextractPreparedDocumentAsync(
            document with { Fields = [], LineItems = [] }, schema, token,
            semanticContext: pipeline.ResolveProcessingMode(store.LearningExecutionFor(jobId), null));
        return prepared.Fields.FirstOrDefault(field => field.Name.Equals(fieldName, StringComparison.OrdinalIgnoreCase))?.Value;
    }

    JobDefinition SaveJobForProcessing(JobDefinition job) => store.SaveJob(job);

    /// <summary>Writes the job's template to the file the request names; the answer is the receipt for that file.</summary>
    static JobTemplateExportResult ExportJobTemplateTo(DocumentStore targetStore, EngineRequest request)
    {
        var (template, notes) = targetStore.ExportJobTemplate(request.JobId!, DocumentPipeline.ProductVersion);
        return JobTemplates.WriteFile(template, request.Query!, notes);
    }

    /// <summary>Reads a template file and sets it up as a job of this engine.</summary>
    JobTemplateImportResult ImportJobForProcessing(string path, IReadOnlyList<string>? readerPacks, JobImportIdentity? importAs) =>
        store.ImportJobTemplate(JobTemplates.ReadFile(path), path, readerPacks, importAs);

    /// <summary>Deletes the job inside what is left of the request's time limit.</summary>
    async Task<bool> DeleteJobAsync(string jobId, string confirmationName, TimeSpan remaining)
    {
        if (remaining <= TimeSpan.Zero)
            throw new TimeoutException("The job was not deleted in time. Try again after its work settles.");
        await Task.Run(() => store.DeleteJob(jobId, confirmationName)).WaitAsync(remaining);
        return true;
    }

    static long UpdateSequence(string? query) =>
        long.TryParse(query, System.Globalization.NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture, out var sequence) && sequence > 0
            ? sequence
            : throw new InvalidDataException("An update is named by a positive sequence number.");

    object CancelPreparedUpdate(string? query)
    {
        exportScheduler.CancelPreparedUpdate(UpdateSequence(query));
        return new { cancelled = true };
    }

    static InvalidOperationException Missing(string part) => EngineHostDefaults.Missing(part);

    static ISupportDatabaseSnapshot SupportSnapshot() =>
        EngineHostDefaults.SupportSnapshot ?? throw Missing("a support database snapshot");

    static string Bounded(string message) =>
        message.Length <= AnswerMessageLimit ? message : message[..AnswerMessageLimit] + "…";

    static int? SqliteCodeOf(Exception error)
    {
        for (Exception? current = error; current is not null; current = current.InnerException)
            if (current is SqliteException sqlite)
                return sqlite.SqliteErrorCode;
        return null;
    }

    /// <summary>Call tracing is on only for the exact value "1", as for the store.</summary>
    static bool TraceCalls => Environment.GetEnvironmentVariable("ZALDAREN_TRACE_CALLS") == "1";

    Task WriteAcceptedAsync(string id, TextWriter requestLines) =>
        WriteLineAsync(JsonSerializer.Serialize(new { id, accepted = true }, json), requestLines, responseGate);

    /// <summary>A progress line carries the request id and the progress, never an "ok".</summary>
    void SendProgress(string id, PipelineProgress progress, JsonSerializerOptions options) =>
        WriteLineAsync(JsonSerializer.Serialize(new { id, progress }, options), parts.Output, responseGate)
            .GetAwaiter().GetResult();

    async Task WriteResponseAsync(EngineResponse? response, TextWriter requestLines,
        Func<EngineResponse, Task>? requestAnswer, object gate)
    {
        if (response is null) return;
        if (requestAnswer is not null)
        {
            await requestAnswer(response);
            return;
        }
        await WriteLineAsync(JsonSerializer.Serialize(response, json), requestLines, gate);
    }

    static Task WriteLineAsync(string line, TextWriter output, object gate)
    {
        // One writer at a time, so lines of answers written together never interleave.
        lock (gate)
        {
            output.WriteLine(line);
            output.Flush();
        }
        return Task.CompletedTask;
    }

    public void Dispose()
    {
        if (Interlocked.Exchange(ref disposed, 1) != 0) return;
        junkShapeLearner.Dispose();
        saveBookkeeping.Dispose();
        interactiveReads.Dispose();
        operatorWrites.Dispose();
        controlCalls.Dispose();
        quickReads.Dispose();
    }
}
