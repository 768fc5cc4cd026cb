namespace ZaldaRen.DocumentEngine;

/// <summary>
/// Remembers which components a job needs, so that "cloud extraction is not working" does not
/// touch a job that never used it.
/// </summary>
/// <remarks>
/// The register is engine-wide: a cause marked by one job's run is every job's cause. So a
/// snapshot is read per job, against what the job uses.
/// </remarks>
public static class ComponentNeeds
{
    /// <summary>True for the components whose failures concern only the jobs that use them.</summary>
    public static bool IsJobScoped(string component) => component is "barcode-decoder" or "pdfa-check";

    /// <summary>True when the job's recipe reads a barcode, for separation or for a field.</summary>
    public static bool NeedsBarcodes(JobDefinition job) =>
        SeparationMode.UsesBarcodes(job.SeparationMode, job.SeparationBarcodeText)
        || job.DocumentTypes.Any(type => type.Fields.Any(field => field.ReadBarcode));

    /// <summary>True when the job's export is enabled and promises PDF/A.</summary>
    public static bool NeedsPdfACheck(ExportJobSettings? export) =>
        export is { Enabled: true, PdfProfile: "pdfa-2u" };

    /// <summary>
    /// Narrows a job-free component report to the job: a job-free report claims for every job,
    /// including the ones that never used the component at all.
    /// </summary>
    public static IReadOnlyList<ComponentNotWorking> WithJobs(
        IReadOnlyList<ComponentNotWorking> states,
        IReadOnlyList<JobDefinition> jobs,
        IReadOnlyList<ExportJobSettings> exports)
    {
        // When no job-scoped component is reported, the list is returned as it came, with no
        // lookup of jobs or exports.
        if (!states.Any(state => IsJobScoped(state.Component)))
            return states;

        // Only exports that are enabled with the PDF/A profile count, so a job whose export is
        // disabled is never listed under pdfa-check.
        var pdfA = exports.Where(NeedsPdfACheck).Select(export => export.JobId).ToHashSet(StringComparer.Ordinal);
        // Every other component keeps its Jobs unchanged; only the two job-scoped components are
        // narrowed to the jobs that use them.
        return [.. states.Select(state => state.Component switch
        {
            "barcode-decoder" => state with { Jobs = [.. jobs.Where(NeedsBarcodes).Select(job => job.Id)] },
            "pdfa-check" => state with { Jobs = [.. jobs.Where(job => pdfA.Contains(job.Id)).Select(job => job.Id)] },
            _ => state,
        })];
    }
}

/// <summary>Remembers which components have failed, so a working component is looked at once and a broken one is said about once.</summary>
public static class ComponentHealth
{
    private static readonly object Gate = new();
    private static readonly Dictionary<string, ComponentNotWorking> NotWorking = new(StringComparer.Ordinal);
    private static readonly Dictionary<string, HashSet<string>> FailedOn = new(StringComparer.Ordinal);

    /// <summary>Documents one component may have failed on before a cause is called a conclusion rather than bad luck.</summary>
    public const int DocumentsBeforeNotWorking = 3;

    /// <summary>The most documents remembered per component.</summary>
    private const int MostDocumentsKept = 1024;

    /// <summary>The stable code a server branches on, such as <c>component-not-working:cloud-extraction:unauthorised</c>.</summary>
    public static string CodeFor(string component, string cause) => "component-not-working:" + component + ":" + cause;

    /// <summary>
    /// Records a component's failure on a document. A failure with a known cause marks the
    /// component as not working at once; any other counts towards a repeated failure.
    /// </summary>
    internal static void RecordFailure(
        string component, string? documentKey, Exception failure, int? exitCode = null, IEnumerable<string>? output = null)
    {
        // A cancellation says nothing about the component, so it neither marks nor counts.
        if (failure is OperationCanceledException)
            return;

        exitCode ??= ComponentFailureCause.ExitCodeOf(failure);
        var conclusion = ComponentFailureCause.Of(failure, exitCode, output);
        if (conclusion is not null)
        {
            // A known cause is a conclusion from one failure; the document is still counted so the
            // report shows how many it has hit.
            MarkNotWorking(component, conclusion, exitCode);
            CountDocument(component, documentKey);
            return;
        }

        // Only an exact TimeoutException is skipped, not a subclass; a timeout with no known cause
        // never counts towards a repeated failure.
        if (failure?.GetType() == typeof(TimeoutException))
            return;

        // The third distinct document marks the component; the same document failing twice counts
        // once, and a failure with no document never reaches the threshold.
        if (CountDocument(component, documentKey) >= DocumentsBeforeNotWorking)
            MarkNotWorking(component, "repeated-failure", exitCode);
    }

    /// <summary>Records a failure that is not tied to a document.</summary>
    internal static void RecordCause(string component, Exception failure, int? exitCode = null, IEnumerable<string>? output = null) =>
        RecordFailure(component, null, failure, exitCode, output);

    /// <summary>Marks a component as not working for the cause, unless it already is for that cause.</summary>
    internal static void MarkNotWorking(string component, string cause, int? exitCode = null)
    {
        ComponentNotWorking state;
        lock (Gate)
        {
            // A component already marked keeps its first cause when the new one is
            // "repeated-failure", so a specific cause is never replaced by the general one.
            if (NotWorking.TryGetValue(component, out var already) && (already.Cause == cause || cause == "repeated-failure"))
                return;
            // The exit code is shown in hex with its meaning when known; Documents starts at zero
            // and is filled in by Report.
            state = new ComponentNotWorking(component, cause, ExitCode: exitCode is { } hex ? SemanticExtractionClient.ExitCodeHex(hex) : null, ExitMeaning: exitCode is { } code ? SemanticExtractionClient.ExitCodeMeaning(code) : null, Clock(), Documents: 0);
            NotWorking[component] = state;
        }

        // Logged outside the lock, and only when the state changed, so a broken component is
        // logged once per cause.
        EngineLog.Write(new($"Component not working: component={EngineLogTerm.Word(component)} cause={EngineLogTerm.Word(cause)} exit={EngineLogTerm.Word(state.ExitCode ?? "none")} meaning={EngineLogTerm.Word(state.ExitMeaning ?? "none")}."));
    }

    /// <summary>A success is evidence that the component is working, and clears anything recorded against it.</summary>
    internal static void RecordSuccess(string component)
    {
        bool recovered;
        lock (Gate)
        {
            // A success also forgets the documents counted so far, so repeated-failure starts
            // again from zero.
            FailedOn.Remove(component);
            recovered = NotWorking.Remove(component);
        }

        // Only a component that had been marked gets a recovery line; a success after plain
        // counted failures logs nothing.
        if (recovered)
            EngineLog.Write(new($"Component working again: component={EngineLogTerm.Word(component)}."));
    }

    /// <summary>The components currently not working, for diagnostics.</summary>
    public static IReadOnlyList<ComponentNotWorking> Report()
    {
        // Ordered by ComponentCodes.All, and a component missing from that list is never reported
        // even when marked.
        lock (Gate)
            return [.. ComponentCodes.All
                .Where(NotWorking.ContainsKey)
                .Select(component => NotWorking[component] with { Documents = FailedOn.TryGetValue(component, out var seen) ? seen.Count : 0 })];
    }

    private static int CountDocument(string component, string? documentKey)
    {
        if (documentKey is null)
            return 0;

        lock (Gate)
        {
            if (!FailedOn.TryGetValue(component, out var seen))
                FailedOn[component] = seen = new(StringComparer.Ordinal);

            // The set stops growing at 1024 documents, so the count tops out there and memory
            // stays bounded.
            if (seen.Count < MostDocumentsKept)
                seen.Add(documentKey);

            return seen.Count;
        }
    }

    /// <summary>Drops every recorded conclusion, for a test that expects a fresh call to judge the component again.</summary>
    internal static void ResetForTests()
    {
        lock (Gate)
        {
            NotWorking.Clear();
            FailedOn.Clear();
        }

        // Also resets the fallback register and the clock, so a test that replaced Clock does not
        // leak its time into the next.
        FallbackRegister.ResetForTests();
        Clock = () => DateTimeOffset.UtcNow;
    }

    /// <summary>Supplied by the host, which knows what the time is.</summary>
    internal static Func<DateTimeOffset> Clock { get; set; } = () => DateTimeOffset.UtcNow;
}
