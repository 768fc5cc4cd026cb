namespace ZaldaRen.DocumentEngine;

// A table read page by page, the pages that could not be read named, and the reader's engine
// as a result reports it.
internal sealed partial class SemanticExtractionClient : IDisposable
{
    private const string MissedTablePagePrefix = "Table page ";
    private const string MissedTablePageSuffix = " could not be read; its rows are missing. Check the table against the page.";

    /// <summary>An image reader reads a table one page image at a time.</summary>
    internal bool ReadsTablePagesOneByOne => IsImageReader;

    /// <summary>The engine a result names: the host's reader, or the local runtime and its device.</summary>
    private SemanticEngineInfo LocalEngineInfo => new(
        _understanding is not null ? "host-reader" : _activeRuntime?.Name ?? "local",
        ReaderIdentity,
        UsesGpu switch { true => "gpu", false => "cpu", null => null },
        null);

    internal static string MissedTablePageWarning(MissedTablePage page) =>
        MissedTablePagePrefix + page.Page.ToString(System.Globalization.CultureInfo.InvariantCulture) + MissedTablePageSuffix;

    internal static bool IsMissedTablePageWarning(string? issue) =>
        issue is not null && issue.StartsWith(MissedTablePagePrefix, StringComparison.Ordinal)
            && issue.EndsWith(MissedTablePageSuffix, StringComparison.Ordinal);

    /// <summary>A page text with at least one letter or digit in it.</summary>
    private static bool HasMeaning(string? text) => text?.Any(char.IsLetterOrDigit) is true;

    /// <summary>A row with a description or any of its numbers.</summary>
    private static bool HasContent(RawLineItem row) =>
        !string.IsNullOrWhiteSpace(row.Description) || row.Quantity is not null || row.UnitPrice is not null || row.Amount is not null;

    /// <summary>
    /// Reads each page (from 0) in page order, a page that fails asked once more (attempt 2);
    /// a page that fails again is named among the missed pages, and its rows are missing. The
    /// answer is bounded when any page filled its bound. Cancellation ends the whole reading.
    /// </summary>
    private static async Task<LineItemAnswer> ReadTablePagesAsync(
        int pageCount,
        Func<int, int, CancellationToken, Task<LineItemAnswer>> readPage,
        CancellationToken cancellationToken)
    {
        var rows = new List<RawLineItem>();
        var missed = new List<MissedTablePage>();
        var filledBound = false;
        for (var page = 0; page < pageCount; page++)
        {
            for (var attempt = 1; ; attempt++)
            {
                try
                {
                    var answer = await readPage(page, attempt, cancellationToken);
                    rows.AddRange(answer.Rows);
                    missed.AddRange(answer.MissedPages);
                    filledBound |= answer.FilledBound;
                    break;
                }
                catch (Exception error) when (!cancellationToken.IsCancellationRequested && error is not OutOfMemoryException)
                {
                    if (attempt < 2) continue;
                    EngineLog.Write($"Table page {page + 1} was not read ({EngineLogTerm.Kind(error)}); the other pages keep their rows.");
                    missed.Add(new MissedTablePage(page + 1, EngineLogTerm.Kind(error).Text));
                    break;
                }
            }
        }
        return new LineItemAnswer(rows, filledBound) { MissedPages = missed };
    }

    /// <summary>The whole table reading, as the discovery and learned-plan readings ask for it.</summary>
    private Task<LineItemAnswer> ExtractLineItemsAsync(
        DocumentTypeSchema documentType,
        IReadOnlyList<string> regions,
        IReadOnlyList<string> imagePaths,
        bool evidenceIsComplete,
        CancellationToken cancellationToken,
        SemanticWorkContext? workContext,
        IReadOnlyList<string>? pageOcrTexts) =>
        ExtractAllLineItemsAsync(imagePaths, documentType, regions, pageOcrTexts, evidenceIsComplete, cancellationToken, workContext);

    /// <summary>One page image's table rows, read by the image reader; an answer cut off at its length keeps its complete rows.</summary>
    private async Task<LineItemAnswer> ExtractImageLineItemsAsync(
        string imagePath,
        DocumentTypeSchema documentType,
        CancellationToken cancellationToken,
        SemanticWorkContext? workContext,
        int maximumRows)
    {
        var images = await PrepareGraniteImagesAsync([imagePath], cancellationToken);
        var raw = await CompleteExtractionResponseAsync<RawLineItemExtraction>(
            HeavySemanticOperation.ExtractLineItems,
            images,
            BuildLineItemPrompt(documentType, string.Empty, true),
            LineItemResponseFormat(maximumRows),
            cancellationToken,
            workContext,
            SharedSemanticReader.GraniteLineItems(documentType, string.Empty),
            response => DecodeTableRows(response, workContext ?? SemanticWorkContext.UnspecifiedLocalOnly));
        return ToLineItemAnswer(raw!.LineItems, maximumRows, raw.Truncated);
    }
}
