namespace ZaldaRen.DocumentEngine;

/// <summary>
/// Takes separator sheets out of page groups and starts a new document at the
/// page that follows each one.
/// </summary>
internal static class BreakSheetPages
{
    /// <summary>
    /// A sheet value containing this marker with text after it is taken to name the document.
    /// </summary>
    private const string DocumentStartMarker = "DOCSTART";

    /// <summary>Strips separator sheets, splitting at every one.</summary>
    public static IReadOnlyList<PageGroup> Strip(IReadOnlyList<PageGroup> groups) =>
        Strip(groups, out _, splitAtSheets: true);

    /// <summary>
    /// Strips separator sheets from <paramref name="groups"/> and returns the
    /// sheets found in <paramref name="sheets"/>.
    /// </summary>
    /// <remarks>
    /// The page after a sheet starts a new document and carries the sheet's
    /// value, boundary confidence and reasons. Without
    /// <paramref name="splitAtSheets"/>, a sheet neither carries over into the
    /// next group nor splits a group that already has pages.
    /// </remarks>
    public static IReadOnlyList<PageGroup> Strip(
        IReadOnlyList<PageGroup> groups,
        out IReadOnlyList<PageResult> sheets,
        bool splitAtSheets = true)
    {
        ArgumentNullException.ThrowIfNull(groups);
        var kept = new List<PageGroup>(groups.Count);
        var found = new List<PageResult>();
        // A sheet waiting for the next content page; with splitting on, it carries across group
        // borders.
        PageResult? pendingSheet = null;
        string? pendingValue = null;
        IReadOnlyList<string> pendingReasons = Array.Empty<string>();

        foreach (var group in groups)
        {
            var pages = new List<PageResult>(group.Pages.Count);
            foreach (var page in group.Pages)
            {
                var value = SheetValue(page);
                if (value is not null)
                {
                    found.Add(page);
                    // Of consecutive sheets, the first supplies the confidence and reasons.
                    if (pendingSheet is null)
                    {
                        pendingSheet = page;
                        // A sheet without its own reasons takes its group's reasons only when it
                        // opens the group.
                        pendingReasons = page.BoundaryReasons is { Count: > 0 } reasons
                            ? reasons
                            : ReferenceEquals(page, group.Pages[0]) ? group.BoundaryReasons : Array.Empty<string>();
                    }

                    // A value that names the document wins over one that does not.
                    if (pendingValue is null || !CarriesIdentifier(pendingValue) || CarriesIdentifier(value))
                    {
                        // Among consecutive sheets, the last identifying value wins; a
                        // non-identifying value never replaces an identifying one.
                        pendingValue = value;
                    }
                }
                else
                {
                    // Without splitting, a sheet in the middle of a group is discarded, so the
                    // group stays whole.
                    if (pendingSheet is not null && !splitAtSheets && pages.Count > 0)
                    {
                        pendingSheet = null;
                        pendingValue = null;
                        pendingReasons = Array.Empty<string>();
                    }

                    if (pendingSheet is not null)
                    {
                        if (pages.Count > 0)
                        {
                            // The pages before the sheet close as their own group, and the next
                            // page opens a new one.
                            Close(pages, group);
                        }

                        pages.Add(page with
                        {
                            StartsNewDocument = true,
                            BoundaryConfidence = Math.Max(pendingSheet.BoundaryConfidence, page.BoundaryConfidence),
                            BoundaryReasons = pendingReasons.Count > 0 ? pendingReasons : page.BoundaryReasons,
                            BreakSheet = pendingValue,
                        });
                        pendingSheet = null;
                        pendingValue = null;
                        pendingReasons = Array.Empty<string>();
                    }
                    else
                    {
                        pages.Add(page);
                    }
                }
            }

            if (pages.Count > 0)
            {
                Close(pages, group);
            }

            // Without splitting, a sheet at the end of a group does not carry into the next group.
            if (!splitAtSheets)
            {
                pendingSheet = null;
                pendingValue = null;
                pendingReasons = Array.Empty<string>();
            }
        }

        sheets = found.AsReadOnly();
        return kept;

        void Close(List<PageResult> pages, PageGroup group)
        {
            var first = pages[0];
            // A group opened at a sheet uses that page's boundary data; any other keeps its source
            // group's.
            kept.Add(first.BreakSheet is not null
                ? new PageGroup(pages.ToArray(), first.BoundaryConfidence, first.BoundaryReasons ?? Array.Empty<string>())
                : new PageGroup(pages.ToArray(), group.BoundaryConfidence, group.BoundaryReasons));
            pages.Clear();
        }
    }

    /// <summary>Whether the page is a separator sheet.</summary>
    public static bool IsSheet(PageResult page) => SheetValue(page) is not null;

    private static bool CarriesIdentifier(string sheetValue)
    {
        var index = sheetValue.IndexOf(DocumentStartMarker, StringComparison.OrdinalIgnoreCase);
        // Needs at least two characters after the marker; for example "DOCSTART-7" names a
        // document but "DOCSTART-" does not.
        return index >= 0 && sheetValue.Length > index + DocumentStartMarker.Length + 1;
    }

    private static string? SheetValue(PageResult page) =>
        page.Barcodes
            .Select(barcode => barcode.Value?.Trim() ?? "")
            .FirstOrDefault(DocumentBoundaryDetector.IsReservedSeparator);
}
