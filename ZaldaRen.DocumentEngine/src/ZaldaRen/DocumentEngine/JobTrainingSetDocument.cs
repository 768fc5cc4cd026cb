using System.Collections.Generic;

namespace ZaldaRen.DocumentEngine;

/// <summary>
/// A regular job converted into training material: a confirmed document and its evidence,
/// made portable. It carries the document's pages, its answers, the reading and who confirmed it.
/// </summary>
public sealed record JobTrainingSetDocument(
    int FormatVersion,
    string Identity,
    string SourceKey,
    IReadOnlyList<string> PageHashes,
    string Slice,
    JobTrainingSetType Type,
    IReadOnlyList<JobTrainingSetAnswer> Answers,
    bool ConfirmedAsWhole,
    string ConfirmedBy,
    IReadOnlyList<JobTrainingSetPage> Pages,
    DocumentResult Reading,
    string? ConfirmedAt = null,
    IReadOnlyList<JobTrainingSetOrigin>? Origins = null,
    // Whether the document's boundary was confirmed. Defaults to unconfirmed, so a pack that
    // never carried it stays unconfirmed until the receiving operator confirms it.
    bool BoundaryConfirmed = false);

/// <summary>What <c>ExportTrainingSetAsync</c> wrote, and what it cost per 100 packed documents.</summary>
/// <param name="Folder">The folder the set landed in.</param>
/// <param name="Documents">How many confirmed documents are in it.</param>
/// <param name="Pages">How many pages those documents' evidence covers.</param>
/// <param name="Bytes">Everything written.</param>
/// <param name="ImageBytes">The slice images' share.</param>
/// <param name="OcrBytes">The evidence words' share.</param>
/// <param name="DocumentBytes">The documents' share.</param>
/// <param name="BytesPer100Documents">Disk cost for every hundred packed documents.</param>
/// <param name="LeftBehind">Documents that were not packed.</param>
/// <param name="Notes">Why documents were left, and other remarks the packing raised.</param>
public sealed record JobTrainingSetExportResult(
    string Folder,
    int Documents,
    int Pages,
    long Bytes,
    long ImageBytes,
    long OcrBytes,
    long DocumentBytes,
    long BytesPer100Documents,
    int LeftBehind,
    IReadOnlyList<string> Notes);

/// <summary>What <c>MergeTrainingSetAsync</c> took in, and why the rest did not.</summary>
/// <param name="Documents">Documents named by the set.</param>
/// <param name="Restored">Pages restored.</param>
/// <param name="AlreadyHere">Pages that were already present.</param>
/// <param name="Skipped">Documents not taken.</param>
/// <param name="Sealed">Documents sealed.</param>
/// <param name="Origin">The origin this destination records.</param>
/// <param name="Notes">Documents left behind and why, and other remarks.</param>
public sealed record JobTrainingSetApplyResult(
    int Documents,
    int Restored,
    int AlreadyHere,
    int Skipped,
    int Sealed,
    JobTrainingSetOrigin Origin,
    IReadOnlyList<string> Notes);
