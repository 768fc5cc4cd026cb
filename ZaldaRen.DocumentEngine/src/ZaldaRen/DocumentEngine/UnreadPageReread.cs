namespace ZaldaRen.DocumentEngine;

/// <summary>
/// A page the reader could not read, and the reading of it again.
/// </summary>
internal static class UnreadPageReread
{
    /// <summary>A page is unread while it holds the reason it was not read.</summary>
    internal static bool IsUnread(PageResult page) => !string.IsNullOrWhiteSpace(page.NotReadReason);

    /// <summary>
    /// The new reading standing in the stored page's place: its number in the batch and its
    /// source identity stay the stored page's, as a re-read keeps them.
    /// </summary>
    internal static PageResult Carry(PageResult page, PageResult reread) => reread with
    {
        Number = page.Number,
        SourcePath = page.SourcePath,
        SourcePageNumber = page.SourcePageNumber,
        SourceOccurrenceId = page.SourceOccurrenceId,
        TeachingSourceHash = page.TeachingSourceHash,
        BarcodeReadThorough = page.BarcodeReadThorough,
    };
}
