/*
 * Classifies each engine request into a semantic execution origin and carries that origin, with
 * job ownership and execution settings, through semantic work. ForEngineRequest asks
 * SemanticExecutionPolicy.OriginFor to classify the request by its command and identifiers, then
 * chooses which owner ids to keep. ForDocument later adds the page count and an OCR profile once
 * pages exist. OriginFor reads two environment variables to admit job-owned benchmark runs, and
 * throws for other benchmark requests that claim ownership. HeavySemanticImageInput carries one
 * image for a semantic call and rejects non-PNG or blank data.
 */
using System.Collections.Concurrent;
using System.IO;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace ZaldaRen.DocumentEngine;

/// <summary>Context describing who owns a piece of semantic work and how it should be executed.</summary>
internal sealed record SemanticWorkContext(
    SemanticExecutionOrigin Origin,
    string? JobId = null,
    string? AcquisitionId = null,
    int PageCount = 0,
    [property: JsonIgnore] string ExtractionPreference = "auto")
{
    /// <summary>
    /// These init-only members are JsonIgnore, as is ExtractionPreference, so serializing the
    /// context keeps only Origin, JobId, AcquisitionId and PageCount; callbacks and tuning values
    /// stay in process.
    /// </summary>
    [JsonIgnore] internal Action<string>? ObserveCompletedReader { get; init; }
    /// <summary>
    /// Receives the local work as a token-taking delegate plus a cancellation token, and must
    /// return that work's response.
    /// </summary>
    [JsonIgnore] internal Func<Func<CancellationToken, Task<HeavySemanticResponse>>, CancellationToken, Task<HeavySemanticResponse>>? LocalExecutionAdmission { get; init; }
    [JsonIgnore] internal string OcrProfile { get; init; } = "standard";
    [JsonIgnore] internal IReadOnlyList<string>? PagesByEvidence { get; init; }
    [JsonIgnore] internal IReadOnlySet<string>? FieldsWithPageEvidence { get; init; }
    [JsonIgnore] internal Action<IReadOnlyList<int>>? ObserveEvidenceImagesSent { get; init; }
    [JsonIgnore] internal int? TablePage { get; init; }
    [JsonIgnore] internal double DeadlineScale { get; init; } = 1.0;
    [JsonIgnore] internal bool ProcessingModeResolved { get; init; }
    [JsonIgnore] internal bool ExtractionPreferenceAutomatic { get; init; }

    /// <summary>
    /// Same origin as the static UnspecifiedLocalOnly, but the preference comes from
    /// ProcessingModePreference.Read(null) rather than a fixed "auto".
    /// </summary>
    internal static SemanticWorkContext ComputerDefault() => new(
        SemanticExecutionOrigin.UnspecifiedLocalOnly, ExtractionPreference: ProcessingModePreference.Read(null));

    /// <summary>
    /// True for every origin except UnspecifiedLocalOnly, including HelperInbound.
    /// </summary>
    internal bool IsExplicit => Origin != SemanticExecutionOrigin.UnspecifiedLocalOnly;
    /// <summary>
    /// HelperInbound and UnspecifiedLocalOnly are the origins left out here.
    /// </summary>
    internal bool ResolvesExtractionProfile => Origin is SemanticExecutionOrigin.ForegroundCapture
        or SemanticExecutionOrigin.FolderBootstrap
        or SemanticExecutionOrigin.Reprocess
        or SemanticExecutionOrigin.LearningReplay
        or SemanticExecutionOrigin.Benchmark;

    internal static readonly SemanticWorkContext UnspecifiedLocalOnly = new(
        SemanticExecutionOrigin.UnspecifiedLocalOnly, ExtractionPreference: "auto");

    internal static SemanticWorkContext ForEngineRequest(EngineRequest request)
    {
        var origin = SemanticExecutionPolicy.OriginFor(request);
        // With a non-blank JobId the request's own JobId and AcquisitionId are kept; otherwise
        // WorkOwnerJobId and WorkOperationId stand in, e.g. a blank JobId with WorkOwnerJobId "A"
        // yields a context whose JobId is "A".
        var explicitJobWork = !string.IsNullOrWhiteSpace(request.JobId);
        return new(origin, explicitJobWork ? request.JobId : request.WorkOwnerJobId,
            explicitJobWork ? request.AcquisitionId : request.WorkOperationId,
            ExtractionPreference: ProcessingModePreference.Read(request.ExtractionPreference));
    }

    internal SemanticWorkContext ForDocument(IReadOnlyList<PageResult> pages)
    {
        // With no pages the same instance comes back, so PageCount and OcrProfile keep their
        // earlier values.
        if (pages.Count == 0) return this;
        // One page that cannot reuse the enhanced reading puts the whole document on "standard".
        var profile = pages.All(page => OcrReadingProfile.CanReuse(page, "enhanced"))
            ? "enhanced"
            : "standard";
        // The copy keeps every other member, including callbacks and DeadlineScale.
        return this with { PageCount = pages.Count, OcrProfile = profile };
    }
}

/// <summary>Maps an engine request to the origin under which its semantic work runs.</summary>
internal static class SemanticExecutionPolicy
{
    internal static SemanticExecutionOrigin OriginFor(EngineRequest request)
    {
        // Benchmark requests are settled before the command switch, so they never reach it.
        if (request.BenchmarkOnly)
        {
            // Job-owned benchmark commands are admitted only inside a disposable benchmark run
            // workspace; any other benchmark must be a plain, unowned process call.
            var workspace = Environment.GetEnvironmentVariable("ZALDAREN_BENCHMARK_WORKSPACE");
            var dataRoot = Environment.GetEnvironmentVariable("ZALDAREN_DATA_ROOT");
            // All four checks must pass: e.g. a data root equal to ".../benchmark-work/run-3" is
            // admitted, while ".../benchmark-work/trial" or a relative path is not.
            var admittedWorkspace = !string.IsNullOrWhiteSpace(workspace) && Path.IsPathFullyQualified(workspace)
                && string.Equals(workspace, dataRoot, StringComparison.OrdinalIgnoreCase)
                && string.Equals(Path.GetFileName(Path.GetDirectoryName(workspace)), "benchmark-work",
                    StringComparison.OrdinalIgnoreCase)
                && Path.GetFileName(workspace).StartsWith("run-", StringComparison.Ordinal);
            // The command pattern binds tighter than &&, so admission, one of the six commands, a
            // GUID JobId and blank owner and operation ids are all required together.
            if (admittedWorkspace && request.Command is "process" or "append-to-batch" or "prepare-pages"
                or "begin-finite-ocr" or "end-finite-ocr" or "cancel-finite-ocr"
                && Guid.TryParse(request.JobId, out _) && string.IsNullOrWhiteSpace(request.WorkOwnerJobId)
                && string.IsNullOrWhiteSpace(request.WorkOperationId))
                return SemanticExecutionOrigin.Benchmark;
            // Outside an admitted workspace, only a "process" command with all six identifiers
            // blank is accepted; anything else throws.
            if (request.Command != "process" || !string.IsNullOrWhiteSpace(request.JobId)
                || !string.IsNullOrWhiteSpace(request.WorkOwnerJobId) || !string.IsNullOrWhiteSpace(request.AcquisitionId)
                || !string.IsNullOrWhiteSpace(request.WorkOperationId) || !string.IsNullOrWhiteSpace(request.BatchId))
                throw new InvalidDataException("Benchmark processing cannot own a job, acquisition or saved batch.");
            return SemanticExecutionOrigin.Benchmark;
        }
        // Arms are tried in order, so "process" with a JobId but no AcquisitionId, or with no ids
        // at all, skips the guarded arms and lands on Reprocess.
        return request.Command switch
        {
            // Preparation counts as foreground capture only when it is tied to a job and a valid acquisition.
            "begin-finite-ocr" when !string.IsNullOrWhiteSpace(request.JobId)
                && Guid.TryParse(request.PreparationGroupId, out _)
                && Guid.TryParse(request.AcquisitionId, out _) => SemanticExecutionOrigin.ForegroundCapture,
            "prepare-pages" when request.JournalPreparationOnly is true && !string.IsNullOrWhiteSpace(request.JobId)
                && Guid.TryParse(request.AcquisitionId, out _) => SemanticExecutionOrigin.ForegroundCapture,
            "continue-bootstrap" => SemanticExecutionOrigin.FolderBootstrap,
            // Processing owned by another job without a job id of its own is folder work.
            "process" when string.IsNullOrWhiteSpace(request.JobId) && !string.IsNullOrWhiteSpace(request.WorkOwnerJobId) => SemanticExecutionOrigin.FolderBootstrap,
            "process" when !string.IsNullOrWhiteSpace(request.JobId) && !string.IsNullOrWhiteSpace(request.AcquisitionId) => SemanticExecutionOrigin.ForegroundCapture,
            "append-to-batch" when !string.IsNullOrWhiteSpace(request.AcquisitionId) => SemanticExecutionOrigin.ForegroundCapture,
            "process" or "reprocess-reviewed" or "reextract-prepared-document" or "reclassify-prepared-document" or "reclassify-boundary-documents" or "refresh-batch-schema" or "turn-page" => SemanticExecutionOrigin.Reprocess,
            "measure-job-now" => SemanticExecutionOrigin.Benchmark,
            "apply-confirmed-type-examples" or "try-field-instruction" or "start-learning" => SemanticExecutionOrigin.LearningReplay,
            "extract-prepared-document" or "classify-prepared-document" => SemanticExecutionOrigin.HelperInbound,
            _ => SemanticExecutionOrigin.UnspecifiedLocalOnly,
        };
    }
}

/// <summary>Image payload for a semantic call; only non-empty PNG data is accepted.</summary>
internal sealed record HeavySemanticImageInput(string MediaType, string Base64Data)
{
    /// <summary>
    /// Priority is not serialized and is not checked by Validate.
    /// </summary>
    [JsonIgnore] internal int? Priority { get; init; }

    /// <summary>
    /// The media type compares case-insensitively, so "IMAGE/PNG" passes; Base64Data is only
    /// checked for being non-blank, not decoded.
    /// </summary>
    internal void Validate()
    {
        if (!MediaType.Equals("image/png", StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException("Heavy semantic image input must be PNG.");
        if (string.IsNullOrWhiteSpace(Base64Data))
            throw new InvalidDataException("Heavy semantic image input is empty.");
    }
}
