/*
 * Both ReadAsync overloads differ only in how one page is asked: each supplies a function that
 * turns an image path into the reader's raw text answer and hands it to ReadPagesAsync, which runs
 * it across the requested pages in parallel. Both readers get the same Prompt and Format schema,
 * so their answers parse into RawFingerprint the same way. Results land in an array indexed by
 * page number minus one, so they stay in page order whichever page finishes first.
 */
using System.Net.Http;
using System.Text;
using System.Text.Json;

namespace ZaldaRen.DocumentEngine;

/// <summary>
/// Reads what each page image looks like for the boundary cascade: the title the page prints, its
/// issuer, its primary document number, its "page n of m" marking, and whether it opens a document
/// or says it continues one. Each asked page is read once, a few at a time; a page that cannot be
/// read is reported and gets the empty fingerprint, which adds no evidence. The result holds one
/// fingerprint per image, in order, empty for pages not asked.
/// </summary>
internal static class PageFingerprintReader
{
    /// <summary>
    /// Only the host-reader overload uses this, as the long side passed to Downscale; the local
    /// runtime gets the rendered file as it is.
    /// </summary>
    private const int LongSide = 1280;
    /// <summary>
    /// Caps the answer length on both paths, as the BoundaryQuestion limit or as max_tokens.
    /// </summary>
    private const int MaxOutputTokens = 256;

    private const string Prompt =
        "Look at this one scanned page. Report the document title it prints (or the kind of business document it is), the issuing organization, "
        + "the primary document number it prints (invoice, order, statement or form number), any printed page marking as page number and page total, "
        + "whether the page opens a document (a letterhead, title block or first-page form heading), and whether it prints a continuation marking "
        + "such as \"continued\" or \"page 2\". Use null for anything the page does not print; never guess.";

    /// <summary>
    /// All seven properties are required and no others are allowed, so an answer that follows the
    /// schema carries exactly the keys RawFingerprint binds to.
    /// </summary>
    private static readonly JsonElement Format = JsonSerializer.SerializeToElement(new
    {
        type = "json_object",
        schema = new
        {
            type = "object",
            properties = new
            {
                documentType = new { type = "string", maxLength = 80 },
                issuer = new { type = new[] { "string", "null" }, maxLength = 120 },
                documentNumber = new { type = new[] { "string", "null" }, maxLength = 60 },
                pageNumber = new { type = new[] { "integer", "null" } },
                pageTotal = new { type = new[] { "integer", "null" } },
                opensDocument = new { type = "boolean" },
                continuationMarking = new { type = "boolean" },
            },
            required = new[] { "documentType", "issuer", "documentNumber", "pageNumber", "pageTotal", "opensDocument", "continuationMarking" },
            additionalProperties = false,
        },
    });

    /// <summary>
    /// Nullable fields let a null or missing value deserialize without failing; a missing boolean
    /// reads as false.
    /// </summary>
    private sealed record RawFingerprint(
        string? DocumentType, string? Issuer, string? DocumentNumber, int? PageNumber, int? PageTotal,
        bool OpensDocument, bool ContinuationMarking);

    /// <summary>Through the host's boundary reader, each page downscaled by the page raster.</summary>
    internal static Task<IReadOnlyList<BoundaryCascade.PageFingerprint>> ReadAsync(
        IBoundaryReader reader, IPageRaster raster, IReadOnlyList<string> pageImagePaths, IReadOnlySet<int> pageNumbersToRead,
        int concurrency, Action<int, string> onError, CancellationToken cancellationToken, Action? onPageRead) =>
        ReadPagesAsync(pageImagePaths, pageNumbersToRead, concurrency, onError, cancellationToken, onPageRead,
            (path, token) => reader.AnswerAsync(new BoundaryQuestion(Prompt, Format, MaxOutputTokens, raster.Downscale(path, LongSide)), token));

    /// <summary>Through the local runtime's chat completions, each page sent as it was rendered.</summary>
    internal static Task<IReadOnlyList<BoundaryCascade.PageFingerprint>> ReadAsync(
        HttpClient http, IReadOnlyList<string> pageImagePaths, IReadOnlySet<int> pageNumbersToRead,
        int concurrency, Action<int, string> onError, CancellationToken cancellationToken, Action? onPageRead) =>
        ReadPagesAsync(pageImagePaths, pageNumbersToRead, concurrency, onError, cancellationToken, onPageRead,
            async (path, token) =>
            {
                // Temperature 0 and a fixed seed ask the runtime to give the same answer for the
                // same page each time.
                var body = JsonSerializer.Serialize(new
                {
                    model = "zaldaren-local",
                    messages = new[]
                    {
                        new
                        {
                            // The image file is read whole into memory and sent inline as a base64
                            // data URL.
                            role = "user",
                            content = new object[]
                            {
                                new { type = "text", text = Prompt },
                                new { type = "image_url", image_url = new { url = "data:image/png;base64," + Convert.ToBase64String(await File.ReadAllBytesAsync(path, token)) } },
                            },
                        },
                    },
                    temperature = 0,
                    seed = 1337,
                    max_tokens = MaxOutputTokens,
                    response_format = Format,
                    chat_template_kwargs = new { enable_thinking = false },
                });
                // The relative URI resolves against the HttpClient's BaseAddress.
                using var response = await http.PostAsync("v1/chat/completions", new StringContent(body, Encoding.UTF8, "application/json"), token);
                // The body is read before the status check, so a failure message can include it
                // through RuntimeFailure.Describe.
                var reply = await response.Content.ReadAsStringAsync(token);
                if (!response.IsSuccessStatusCode)
                    throw new InvalidOperationException($"Local semantic runtime returned {RuntimeFailure.Describe((int)response.StatusCode, reply)}.");
                // A reply without choices, message or content throws here, and the per-page catch
                // below reports it for this page alone.
                using var envelope = JsonDocument.Parse(reply);
                return envelope.RootElement.GetProperty("choices")[0].GetProperty("message").GetProperty("content").GetString() ?? "";
            });

    private static async Task<IReadOnlyList<BoundaryCascade.PageFingerprint>> ReadPagesAsync(
        IReadOnlyList<string> pageImagePaths, IReadOnlySet<int> pageNumbersToRead, int concurrency,
        Action<int, string> onError, CancellationToken cancellationToken, Action? onPageRead,
        Func<string, CancellationToken, Task<string>> ask)
    {
        // Every slot starts Empty, so pages not asked and pages that fail keep the empty
        // fingerprint; each task writes only its own slot, so no lock is needed.
        var fingerprints = Enumerable.Repeat(BoundaryCascade.PageFingerprint.Empty, pageImagePaths.Count).ToArray();
        // Only numbers from 1 to the image count are read, so a requested number beyond the last
        // image is ignored: with 5 images and {2, 4, 9}, pages 2 and 4 are read. A concurrency of
        // zero or less runs one page at a time.
        await Parallel.ForEachAsync(
            Enumerable.Range(1, pageImagePaths.Count).Where(pageNumbersToRead.Contains),
            new ParallelOptions { MaxDegreeOfParallelism = Math.Max(1, concurrency), CancellationToken = cancellationToken },
            async (pageNumber, token) =>
            {
                try
                {
                    // A null from NormalizeJson becomes an exception, so it is handled like any
                    // other failed read.
                    var answer = SemanticAnswerCodec.NormalizeJson(await ask(pageImagePaths[pageNumber - 1], token))
                        ?? throw new InvalidDataException("The reader did not describe the page as JSON.");
                    var raw = JsonSerializer.Deserialize<RawFingerprint>(answer, new JsonSerializerOptions(JsonSerializerDefaults.Web))
                        ?? throw new InvalidDataException("The reader returned an empty page description.");
                    // The sequence marker is built only when both number and total are printed, so
                    // page 2 with no total gets none. A page with a continuation marking never
                    // counts as opening a document, even when the reader also says it opens one.
                    fingerprints[pageNumber - 1] = new BoundaryCascade.PageFingerprint(
                        raw.DocumentType?.Trim() ?? "",
                        Blank(raw.Issuer),
                        Blank(raw.DocumentNumber),
                        raw.PageNumber is { } number && raw.PageTotal is { } total ? BoundaryCascade.PageSequenceMarker.From(number, total) : null,
                        raw.OpensDocument && !raw.ContinuationMarking,
                        raw.ContinuationMarking);
                }
                catch (Exception error) when (!token.IsCancellationRequested && error is not OutOfMemoryException)
                {
                    // Once the token is cancelled, or on OutOfMemoryException, the exception
                    // propagates; any other failure is reported with its page number and
                    // swallowed.
                    onError(pageNumber, error.Message);
                }
                finally
                {
                    // Runs in finally, so progress counts every attempted page, failed ones
                    // included.
                    onPageRead?.Invoke();
                }
            });
        return fingerprints;
    }

    /// <summary>
    /// Whitespace-only or null becomes null; any other value comes back trimmed.
    /// </summary>
    private static string? Blank(string? value) => string.IsNullOrWhiteSpace(value) ? null : value.Trim();
}
