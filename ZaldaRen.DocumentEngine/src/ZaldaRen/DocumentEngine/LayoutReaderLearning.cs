using System.Text.Json;
 
namespace ZaldaRen.DocumentEngine;
 
/// <summary>A layout-reader model produced for a job, together with the records it was built from.</summary>
internal sealed record PendingLayoutReaderModel(
    string JobId,
    JobTemplateLayoutReaderModel Model,
    IReadOnlyList<JobTemplateFastReaderRecord> Records);
 
/// <summary>
/// Outcome of adopting pending layout-reader models: how many were adopted, how many are still pending,
/// and the jobs involved.
/// </summary>
public sealed record PendingLayoutReaderAdoption(int Adopted, int StillPending, IReadOnlyList<string> JobIds);
 
/// <summary>
/// The layout-reader model state for one document type: the model in force, earlier versions and the
/// last verdict.
/// </summary>
public sealed record LayoutReaderTypeState(
    string DocumentType,
    string Model,
    LayoutReaderModelVersion InForce,
    IReadOnlyList<LayoutReaderModelVersion> Earlier,
    LayoutReaderTypeVerdict LastVerdict);
 
/// <summary>The most recent training attempt.</summary>
public sealed record LayoutReaderAttemptState(
    string At,
    string Outcome,
    int ConfirmedDocuments,
    string Summary,
    string Device,
    int Steps,
    double TrainSeconds);
 
/// <summary>The layout-reader learning status of a job.</summary>
public sealed record LayoutReaderLearningState(
    string JobId,
    bool ReaderEnabled,
    bool CanLearnHere,
    string? CannotLearnReason,
    int ConfirmedDocuments,
    int NextAttemptAt,
    LayoutReaderAttemptState? LastAttempt,
    IReadOnlyList<LayoutReaderTypeState> Types,
    LayoutReaderRunState? Running = null);
