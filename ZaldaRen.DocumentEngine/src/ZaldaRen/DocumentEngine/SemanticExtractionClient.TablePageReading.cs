/*
 * Reads a document's line items through the heavy semantic extraction call, and counts the tokens
 * of a text. There are two ways to read line items: per table page, using that page's image and
 * OCR text, or per text region, against a downscaled first-page image. Both pass images, a prompt
 * and a response format capped by LineItemAnswerBound to CompleteExtractionResponseAsync. Both
 * then turn the raw rows into an answer with ToLineItemAnswer, carrying along whether the
 * extraction was truncated. Token counting tries the supplied understanding reader first, then the
 * runtime's tokenize endpoint, then the local vocabulary counter.
 */
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using ZaldaRen.CloudSemanticProtocol;
using ZaldaRen.SemanticReader;

namespace ZaldaRen.DocumentEngine;

internal sealed partial class SemanticExtractionClient : IDisposable
{
    /// <summary>
    /// Reads the line items of one table page: the page's image, the document type's line-item
    /// reading instruction, and the page's OCR text as shared input.
    /// </summary>
    async Task<LineItemAnswer> ReadTablePageAsync(
        IReadOnlyList<string> imagePaths,
        DocumentTypeSchema documentType,
        SemanticWorkContext? workContext,
        IReadOnlyList<string> pageOcrTexts,
        IReadOnlyList<string> regions,
        int pageIndex,
        double deadlineScale,
        CancellationToken token)
    {
        // Only the image at the zero-based pageIndex is prepared, so pageIndex must fall within
        // imagePaths.
        var images = await PrepareGraniteImagesAsync([imagePaths[pageIndex]], token);
        // Single throws unless the document type has exactly one field of kind "line-items",
        // compared case-insensitively. A null work context falls back to UnspecifiedLocalOnly, and
        // the copy gets a one-based table page: pageIndex 0 gives TablePage 1.
        var extraction = await CompleteExtractionResponseAsync<RawLineItemExtraction>(
            HeavySemanticOperation.ExtractLineItems,
            images,
            GraniteSemanticReaderBuilder.BuildLineItemPrompt(
                documentType.Name,
                documentType.Fields.Single(field => field.Kind.Equals("line-items", StringComparison.OrdinalIgnoreCase)).ReadingInstruction),
            LineItemResponseFormat(LineItemAnswerBound),
            token,
            (workContext ?? SemanticWorkContext.UnspecifiedLocalOnly) with { TablePage = pageIndex + 1, DeadlineScale = deadlineScale },
            SharedSemanticReader.GraniteLineItems(documentType, GranitePageOcrText(pageIndex, imagePaths.Count, pageOcrTexts, regions)),
            null,
            null);
        if (TraceCalls)
        {
            // Logs a SHA-256 hex digest of the newline-joined row descriptions instead of their
            // text, with null descriptions joined as empty strings.
            EngineLog.Write($"Table model result rows={extraction.LineItems.Count} page={pageIndex + 1} descriptions_sha256={EngineLogTerm.Word(Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(string.Join("\n", extraction.LineItems.Select(row => row.Description ?? ""))))))}");
        }
        return ToLineItemAnswer(extraction.LineItems, LineItemAnswerBound, extraction.Truncated);
    }

    /// <summary>
    /// Reads the line items of one text region against the first page's downscaled image.
    /// </summary>
    async Task<LineItemAnswer> ReadRegionLineItemsAsync(
        IReadOnlyList<string> imagePaths,
        DocumentTypeSchema documentType,
        string region,
        bool evidenceIsComplete,
        SemanticWorkContext? workContext,
        CancellationToken token)
    {
        // Prepares a single image from the first page only, downscaled with 1000 passed to
        // Downscale. The raster work runs through Task.Run with the caller's token.
        var images = await PageImages.PrepareAsync<HeavySemanticImageInput[]>(1, ReaderAdmissionWidth, async () =>
        {
            var png = await Task.Run(() => PageRaster.Downscale(imagePaths[0], 1000), token);
            return new[] { new HeavySemanticImageInput("image/png", Convert.ToBase64String(png)) };
        }, token);
        // The page count given to the shared reader falls back to 1 when there is no work context.
        var extraction = await CompleteExtractionResponseAsync<RawLineItemExtraction>(
            HeavySemanticOperation.ExtractLineItems,
            images,
            BuildLineItemPrompt(documentType, region, evidenceIsComplete),
            LineItemResponseFormat(LineItemAnswerBound),
            token,
            workContext,
            null,
            null,
            SharedSemanticReader.LineItems(region, documentType, evidenceIsComplete, workContext?.PageCount ?? 1, LineItemAnswerBound, false, 1));
        return ToLineItemAnswer(extraction.LineItems, LineItemAnswerBound, extraction.Truncated);
    }

    /// <summary>A copy of the document type that keeps only the named fields.</summary>
    static DocumentTypeSchema KeepFields(DocumentTypeSchema type, IReadOnlySet<string> fieldNames)
        => type with { Fields = [.. type.Fields.Where(field => fieldNames.Contains(field.Name))] };

    /// <summary>
    /// Counts the tokens of a text: through the supplied understanding reader when there is one,
    /// otherwise over the runtime's tokenize endpoint or the local vocabulary counter. The flag
    /// tells whether the count failed because the service was unavailable.
    /// </summary>
    async Task<(int? Count, bool Unavailable)> CountReadingTokensAsync(string text, CancellationToken cancellationToken)
    {
        // Null or empty text counts as zero tokens and is never reported as unavailable.
        if (string.IsNullOrEmpty(text)) return (0, false);
        // Reading the field once keeps the lambda below on the same reader even if the field is
        // reassigned during the wait.
        var supplied = _understanding;
        if (supplied != null)
        {
            // The predicate treats only a count with a value as success; a null result comes back
            // flagged as unavailable.
            var count = await SetupOutageWait.RunAsync<int?>(
                "understanding-reader",
                token => supplied.CountTokensAsync(text, token),
                cancellationToken,
                count => count.HasValue);
            return (count, !count.HasValue);
        }
        // Without a ready runtime, an HTTP client and a granted ungated use, counting falls back
        // to the local vocabulary counter. That counter also stops when the client's lifetime
        // token is cancelled.
        if (!(_runtimeReady && _http != null && TryBeginUngatedRuntimeUse()))
        {
            using var linked = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, _lifetimeCancellation.Token);
            var counts = await _vocabularyTokenCounter.CountAsync([text], linked.Token);
            return (counts[0], false);
        }
        // The finally block below runs only after TryBeginUngatedRuntimeUse has succeeded, so
        // every granted use is ended exactly once.
        try
        {
            using var request = new HttpRequestMessage(HttpMethod.Post, "tokenize")
            {
                Content = new StringContent(JsonSerializer.Serialize(new { text }, _json), Encoding.UTF8, "application/json")
            };
            using var response = await _http.SendAsync(request, cancellationToken);
            // A failed status gives no count; whether it also means unavailable is decided from
            // the status code.
            if (!response.IsSuccessStatusCode)
                return (null, AdvisorRuntimeUnavailableException.IsUnavailable(response.StatusCode));
            var body = await response.Content.ReadAsStringAsync(cancellationToken);
            // The count is the length of the returned token list; a missing envelope or list gives
            // a null count that is not flagged unavailable.
            return (JsonSerializer.Deserialize<TokenizeEnvelope>(body, _json)?.Tokens?.Count, false);
        }
        catch (Exception ex) when (ex is not OperationCanceledException || !cancellationToken.IsCancellationRequested)
        {
            // Any failure except cancellation requested by the caller becomes a null count,
            // flagged as unavailable only when the exception counts as an outage. The caller's own
            // cancellation propagates.
            return (null, SetupOutageWait.IsOutage(ex));
        }
        finally
        {
            EndUngatedRuntimeUse();
        }
    }
}
