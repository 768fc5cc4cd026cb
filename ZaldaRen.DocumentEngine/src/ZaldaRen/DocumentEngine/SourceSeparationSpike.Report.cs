namespace ZaldaRen.DocumentEngine;

/// <summary>
/// <para>Report for one source-file kind: the confirmed files and gaps it holds, the champion
/// scores with and without held-back files, the candidates tried and the verdict.</para>
/// </summary>
public sealed record SourceSeparationKindReport(
    string Kind,
    string InForce,
    int ConfirmedFiles,
    int IncompleteFiles,
    int ConfirmedGaps,
    int FilesOneDocument,
    int FilesHoldingSeveral,
    int DocumentsSpanningFiles,
    SourceSeparationSliceScore ChampionSearch,
    SourceSeparationSliceScore ChampionHeldBack,
    IReadOnlyList<SourceSeparationCandidate> Candidates,
    string Outcome,
    string Adopted,
    bool Retired = false);

/// <summary>
/// <para>Report for a whole job: one <see cref="SourceSeparationKindReport"/> per kind, the
/// confirmed gaps no kind could claim, and a description of what was scored.</para>
/// </summary>
public sealed record SourceSeparationReport(
    string JobId,
    IReadOnlyList<SourceSeparationKindReport> Kinds,
    int UnattributedConfirmedGaps,
    string Scope);

/// <summary>
/// <para>One labelled gap between pages: where it sits, the kind and separation it carries,
/// the file it belongs to, and whether a file start was detected or placed there.</para>
/// </summary>
internal sealed record SeparationGap(
    string Batch,
    int Page,
    string Kind,
    string Separation,
    string File,
    bool FileStart,
    bool DetectedStart,
    bool PlacedStart,
    bool? Truth,
    bool RulesOnly = false);
