/*
 * Finishes an already prepared discovery result by reading its line-item table, then records the
 * elapsed time and hands the result to the semantic client's completion step. Results from the
 * faster-extraction provider are returned untouched, and results without line items are completed
 * with an empty row list and no table read. Otherwise the classified pages become spatial text,
 * and a bootstrap table read is given two strategies: a whole-table read, and a read of bounded
 * regions that falls back to the whole read when region evidence is incomplete. Issues the readers
 * report reach a local through a callback, and failures other than caller cancellation produce an
 * empty-row result.
 */
using System.Diagnostics;
using System.Collections.Concurrent;
using System.Linq;
using System.Security.Cryptography;
using ZaldaRen.SemanticReader;
using Microsoft.Data.Sqlite;
using SkiaSharp;

namespace ZaldaRen.DocumentEngine;

internal sealed partial class DocumentPipeline : IDisposable
{
    /// <summary>
    /// Elapsed time is measured from the classification's start timestamp, so it includes
    /// classification as well as this table read.
    /// </summary>
    internal async Task<SemanticDiscoveryResult> CompletePreparedDiscoveryAsync(
        DocumentPipeline.PreparedDiscoveryClassificationState classification,
        SemanticDiscoveryResult discovery,
        CancellationToken cancellationToken)
    {
        var pages = classification.Pages;
        // This result is returned as it is, without the completion step and without a new elapsed
        // time.
        if (discovery.Engine?.Provider == "ZaldaRen faster extraction") return discovery;
        if (!discovery.HasLineItems)
            return _semantic.MarkPreparedDiscoveryComplete(discovery with
            {
                ElapsedMilliseconds = Stopwatch.GetElapsedTime(classification.Classification.StartedTimestamp).TotalMilliseconds,
                LineItems = Array.Empty<SemanticLineItem>()
            }, classification.ImagePaths, classification.OcrText);

        try
        {
            // A single page gives its spatial text with no heading. With three pages, each page's
            // text gets a "Page … evidence" heading and the three sections are joined by blank
            // lines.
            var tableText = pages.Count == 1
                ? BuildSpatialText(pages[0])
                : string.Join("\n\n", pages.Select((page, index) =>
                    $"Page {ExtractionContentBuilder.PageLabel(index, pages.Count)} evidence\n{BuildSpatialText(page)}"));
            var tableContext = classification.Context.ForDocument(pages);
            // This flag goes to every whole-table read, including the fallback used when region
            // evidence is incomplete.
            var evidenceIsComplete = WholeTableTextEvidenceIsComplete(pages);
            // The table reads report their issue here; without one, the issue already on the
            // discovery is kept.
            string? tableReadIssue = null;
            // The environment variable's value is passed as read, and may be null. A null helper
            // collection counts as zero helpers.
            var rows = await ReadBootstrapTableWithBoundedRegionsAsync(
                Environment.GetEnvironmentVariable(BoundedBootstrapTablesLabVariable),
                freshBootstrap: true,
                discovery.HasLineItems,
                _helpers?.Count ?? 0,
                pages,
                ReadWholeTableAsync,
                token => BuildTableEvidenceAsync(pages, [SemanticExtractionClient.DiscoveredLineItemSchema(discovery.DocumentType)], _semantic, token),
                (evidence, token) => !evidence.IsComplete
                    ? ReadWholeTableAsync(token)
                    : _semantic.ExtractDiscoveredLineItemRegionsAsync(
                        discovery.DocumentType, evidence.Regions, token, evidence.IsComplete, tableContext,
                        classification.ImagePaths, pages.Select(page => EnhancedOcrEvidence.ReadingContext(page)).ToArray(),
                        issue => tableReadIssue = issue),
                cancellationToken);

            // The whole table read from the spatial text and the page pictures together.
            Task<IReadOnlyList<SemanticLineItem>> ReadWholeTableAsync(CancellationToken token) =>
                _semantic.ExtractDiscoveredLineItemsAsync(
                    discovery.DocumentType, tableText, classification.ImagePaths, token, evidenceIsComplete, tableContext,
                    pages.Select(page => EnhancedOcrEvidence.ReadingContext(page)).ToArray(),
                    issue => tableReadIssue = issue);
            // If neither reader reported an issue, the issue already on the discovery is kept.
            return (_semantic.MarkPreparedDiscoveryComplete(discovery with
            {
                ElapsedMilliseconds = Stopwatch.GetElapsedTime(classification.Classification.StartedTimestamp).TotalMilliseconds,
                LineItems = rows,
                LineItemsReadIssue = tableReadIssue ?? discovery.LineItemsReadIssue
            }, classification.ImagePaths, classification.OcrText));
        }
        catch (Exception error) when (!(error is OperationCanceledException && cancellationToken.IsCancellationRequested))
        {
            // An OperationCanceledException is caught here unless the caller's token requested it.
            // An unreachable model is not logged; its reason is stored and the issue stays null,
            // while any other failure is logged and gets a generic issue.
            var whyUnreachable = ModelReachability.WhyUnreachable(error);
            if (whyUnreachable is null)
                EngineFailureLog.Handled(EngineFailureSite.BootstrapTableRead, error);
            // Unlike the success paths, this result does not go through the completion step.
            return discovery with
            {
                ElapsedMilliseconds = Stopwatch.GetElapsedTime(classification.Classification.StartedTimestamp).TotalMilliseconds,
                LineItems = Array.Empty<SemanticLineItem>(),
                LineItemsNotReadReason = whyUnreachable,
                LineItemsReadIssue = whyUnreachable is null
                    ? "The table reader could not finish this document."
                    : null
            };
        }
    }
}
