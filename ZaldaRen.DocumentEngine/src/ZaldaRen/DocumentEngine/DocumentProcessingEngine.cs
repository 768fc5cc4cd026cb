using ZaldaRen.CloudSemanticProtocol;
using ZaldaRen.SemanticReader;
using System.Collections.Generic;
using System.Text.Json.Serialization;


namespace ZaldaRen.DocumentEngine
{
    /// <summary>
    /// SourceOccurrenceIndex and DurableBatchPageNumber are left out of JSON, so a page read back
    /// from JSON carries -1 and null for them. Code reading these fields must accept those
    /// defaults.
    /// </summary>
    public sealed record PreparedPage(
        PageResult Page,
        string SourcePath,
        string SourceName,
        int SourcePageNumber,
        [property: JsonIgnore] int SourceOccurrenceIndex = -1,
        [property: JsonIgnore] int? DurableBatchPageNumber = null);

    /// <summary>
    /// Links a page of the source to its page in the batch. The two numbers are kept separately and
    /// need not be equal.
    /// </summary>
    internal sealed record ReviewedReprocessFrame(
        int SourcePageNumber,
        int BatchPageNumber,
        ReviewedReprocessFrameState State,
        bool ForceDocumentStart);

    // One reviewed source occurrence: its batch frames, any earlier readings keyed by source page
    // number, its stored page images, and the reason those images were refused, if any.
    internal sealed record ReviewedReprocessSource(
        string SourcePath,
        int OccurrenceOrdinal,
        string SourceOccurrenceId,
        IReadOnlyList<ReviewedReprocessFrame> Frames,
        IReadOnlyDictionary<int, PageResult>? StoredReadings = null,
        StoredSourceImages? StoredImages = null,
        string? StoredImagesRefused = null);

    // The stored page images of a source, identified by the source hash.
    internal sealed record StoredSourceImages(
        string SourceHash,
        IReadOnlyList<(string Path, double Width)> Pages);

    /// <summary>
    /// Files and Sources are separate lists, so their counts and order can differ.
    /// </summary>
    internal sealed record ReviewedReprocessPlan(
        IReadOnlyList<string> Files,
        IReadOnlyList<ReviewedReprocessSource> Sources);
}
