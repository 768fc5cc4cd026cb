using System.Globalization;
using System.IO;

namespace ZaldaRen.DocumentEngine;

/// <summary>
/// Names and describes the documents an export sends to the exception queue.
/// </summary>
internal static class ExceptionsSnapshot
{
    /// <summary>
    /// The exception queue's route name.
    /// </summary>
    internal const string Route = "exceptions";

    /// <summary>
    /// The reserved id of the fallback document type given to a document that matched no type.
    /// </summary>
    internal const string UntypedTypeId = "zaldaren:no-document-type";

    /// <summary>
    /// The longest source-file name kept in a base name.
    /// </summary>
    private const int MaxSourceNameLength = 48;

    /// <summary>
    /// Whether <paramref name="type"/> is the fallback type, identified by its reserved id.
    /// </summary>
    internal static bool IsUntyped(JobDocumentTypeDefinition type) => type.Id == UntypedTypeId;

    /// <summary>
    /// <c>yyyy-MM-dd_source_pN-M_reason</c>, dated by the local time the document was
    /// received, else processed, else now.
    /// </summary>
    internal static string BaseName(ExportExceptionSnapshot exception)
    {
        // Now is used only when both times are missing, so such a name is dated by when it was
        // built.
        string date = (exception.ReceivedAtUtc ?? exception.ProcessedAtUtc ?? DateTimeOffset.UtcNow)
            .ToLocalTime().ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
        // A missing or blank source name becomes "document" below.
        string source = Path.GetFileNameWithoutExtension(exception.SourceFile)?.Trim() ?? string.Empty;
        if (string.IsNullOrWhiteSpace(source))
        {
            source = "document";
        }
        if (source.Length > MaxSourceNameLength)
        {
            int cut = MaxSourceNameLength;
            // Keeps a surrogate pair whole. If the 48th character is the first half of a pair, the
            // cut falls after 47 characters.
            if (char.IsHighSurrogate(source[cut - 1]) && char.IsLowSurrogate(source[cut]))
            {
                cut--;
            }
            // Trailing spaces and dots are dropped, because Windows does not keep them at the end
            // of a file name.
            source = source[..cut].TrimEnd(' ', '.');
        }
        string pages = $"p{exception.FirstPage.ToString(CultureInfo.InvariantCulture)}"
            + $"-{exception.LastPage.ToString(CultureInfo.InvariantCulture)}";
        // For example, source "scan", pages 3 to 5 and reason "nomatch" give
        // "yyyy-MM-dd_scan_p3-5_nomatch".
        return $"{date}_{source}_{pages}_{exception.Reason}";
    }

    /// <summary>
    /// Captures one routed document: its reason, source file, run of pages, times, any
    /// unsettled AI review answer, and its teaching id.
    /// </summary>
    internal static ExportExceptionSnapshot Of(
        string jobId, string batchId, DocumentResult document, DocumentExceptionRoute route,
        DateTimeOffset? receivedAtUtc, DateTimeOffset? processedAtUtc)
    {
        IReadOnlyList<PageResult> pages = document.Pages;
        // When every page knows its source page number, the run is given by the first and last
        // of those; otherwise it falls back to the pages' own numbers.
        bool consecutive = pages.Count > 0 && pages.All(page => page.SourcePageNumber > 0);
        // With no pages, the run is recorded as 0 to 0.
        int first = pages.Count == 0 ? 0 : consecutive ? pages[0].SourcePageNumber : pages[0].Number;
        int last = pages.Count == 0 ? 0 : consecutive ? pages[^1].SourcePageNumber : pages[^1].Number;
        // When the source name yields no file name, such as a path ending in a separator, the
        // whole source name is kept.
        string fileName = Path.GetFileName(document.SourceName);
        // Null rather than empty when nothing is unsettled, so Properties leaves aiAnswer out.
        string? aiAnswer = document.AiReviewUnsettled is { Count: > 0 } unsettled
            ? string.Join(" ", unsettled) : null;
        return new ExportExceptionSnapshot(
            route.Reason, route.ReasonText, route.Detail,
            string.IsNullOrWhiteSpace(fileName) ? document.SourceName : fileName,
            first, last, receivedAtUtc, processedAtUtc, aiAnswer, TeachId(jobId, batchId, document.Id));
    }

    /// <summary>
    /// The id a teaching proposal carries: <c>jobId/batchId/documentId</c>.
    /// </summary>
    internal static string TeachId(string jobId, string batchId, string documentId) =>
        $"{jobId}/{batchId}/{documentId}";

    /// <summary>
    /// The operator-facing properties of one exception, in a fixed order; optional ones are
    /// left out when empty.
    /// </summary>
    internal static IReadOnlyList<KeyValuePair<string, string>> Properties(
        ExportSnapshot snapshot, ExportExceptionSnapshot exception)
    {
        // Times are shown in UTC with a Z suffix. A missing time gives an empty value, but its key
        // is still listed.
        string When(DateTimeOffset? at) =>
            at is { } value ? value.ToUniversalTime().ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", CultureInfo.InvariantCulture) : string.Empty;
        // reason and reasonText always come first. Only reasonDetail and aiAnswer may be left out.
        var properties = new List<KeyValuePair<string, string>> { new("reason", exception.Reason), new("reasonText", exception.ReasonText) };
        if (!string.IsNullOrWhiteSpace(exception.Detail))
        {
            properties.Add(new("reasonDetail", exception.Detail));
        }
        properties.Add(new("job", snapshot.JobName));
        properties.Add(new("batch", snapshot.BatchId));
        properties.Add(new("sourceFile", exception.SourceFile));
        // A single page shows as "4". Pages 4 to 6 show as "4-6".
        properties.Add(new("pages",
            exception.FirstPage == exception.LastPage
                ? exception.FirstPage.ToString(CultureInfo.InvariantCulture)
                : exception.FirstPage.ToString(CultureInfo.InvariantCulture)
                    + "-" + exception.LastPage.ToString(CultureInfo.InvariantCulture)));
        properties.Add(new("receivedAt", When(exception.ReceivedAtUtc)));
        properties.Add(new("processedAt", When(exception.ProcessedAtUtc)));
        if (!string.IsNullOrWhiteSpace(exception.AiAnswer))
        {
            properties.Add(new("aiAnswer", exception.AiAnswer));
        }
        properties.Add(new("teachId", exception.TeachId));
        return properties;
    }

    /// <summary>
    /// The fallback document type given to a document that matched no type.
    /// </summary>
    internal static JobDocumentTypeDefinition Untyped { get; } = new(
        UntypedTypeId, "Unclassified document", null, null, "active", 0, 0,
        Array.Empty<JobFieldDefinition>());
}
