/*
 * Sends pages and readings to a helper on another workstation over HTTPS and checks each answer
 * before handing it back as a local result. Each helper call reuses one cached HttpClient per
 * address and certificate fingerprint, built with a handler that accepts only that fingerprint.
 * PostAsync serialises the request, caps its size, attaches the bearer token and turns transport,
 * status and parse failures into HelperUnitException. Each answer is then checked in a fixed
 * order: present, not refused, for the same unit id, complete, and from the expected reader,
 * recognizer or model. Any mismatch is thrown rather than returned, and Dispose releases every
 * cached client.
 */
using System.Collections.Concurrent;
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;

namespace ZaldaRen.DocumentEngine;

/// <summary>
/// One concurrent unit's conversation with a helper on the next workstation.
/// Page images, the unit's identity and the supported document types travel
/// in the body; the bearer token travels in the headers.
/// The connection is pinned to the certificate fingerprint the helper advertised,
/// so a certificate replaced under the same address cannot read another unit's document.
/// </summary>
internal sealed class HelperHttpTransport : IHelperTransport, IDisposable
{
    /// <summary>
    /// Cap for the extract route, used by ExtractAsync, DiscoverAsync and DiscoverResidualAsync;
    /// DescribeSize reports it as "48 MB".
    /// </summary>
    internal const long DefaultRequestByteLimit = 50_331_648;

    /// <summary>
    /// The supported per-page upper bound.
    /// </summary>
    internal const long PageRequestByteLimit = 12_582_912;

    /// <summary>
    /// The supported per-window upper bound.
    /// </summary>
    internal const long WindowRequestByteLimit = 16_777_216;

    /// <summary>
    /// Compared case-insensitively with the model the helper names in an extraction or discovery
    /// answer.
    /// </summary>
    private readonly string _expectedModel;
    /// <summary>
    /// Must match the reader identity the helper returns, as well as the endpoint's own, before an
    /// extraction or discovery answer is accepted.
    /// </summary>
    private readonly string _expectedReaderIdentity;
    /// <summary>
    /// Invoked on every RecognizeAsync call rather than once, so the expected recognizer can change
    /// between calls; a null or blank value skips the recognizer check.
    /// </summary>
    private readonly Func<string?>? _expectedRecognizer;
    private readonly TimeSpan _hardTimeout;
    /// <summary>
    /// Optional overall cap. PostAsync applies it together with each route's own limit, and the
    /// smaller of the two wins.
    /// </summary>
    private readonly long? _requestByteLimit;
    /// <summary>
    /// When false, extraction and discovery requests carry page readings without image bytes, and
    /// local preview files are not required.
    /// </summary>
    private readonly bool _sendPageImages;
    /// <summary>
    /// Web defaults give camelCase names and case-insensitive property matching, for both request
    /// bodies and answers.
    /// </summary>
    private readonly JsonSerializerOptions _json = new(JsonSerializerDefaults.Web);
    /// <summary>
    /// Keyed by "authority|fingerprint", so a helper that advertises a new certificate at the same
    /// address gets a new client pinned to it. Earlier clients stay cached until Dispose.
    /// </summary>
    private readonly ConcurrentDictionary<string, HttpClient> _clients =
        new(StringComparer.Ordinal);

    internal HelperHttpTransport(
        string expectedModel,
        TimeSpan? hardTimeout = null,
        long? requestByteLimit = null,
        bool sendPageImages = true,
        Func<string?>? expectedRecognizer = null,
        string? expectedReaderIdentity = null)
    {
        _expectedModel = expectedModel;
        // Without a separate reader identity, the model name doubles as the expected identity.
        // Only a supplied identity is trimmed.
        _expectedReaderIdentity = string.IsNullOrWhiteSpace(expectedReaderIdentity)
            ? expectedModel
            : expectedReaderIdentity.Trim();
        // Becomes the HttpClient Timeout in CreateClient, so it bounds the whole exchange,
        // including reading the answer body.
        _hardTimeout = hardTimeout ?? TimeSpan.FromMinutes(15);
        _requestByteLimit = requestByteLimit;
        _sendPageImages = sendPageImages;
        _expectedRecognizer = expectedRecognizer;
    }

    /// <summary>
    /// Asks the helper how busy it is. Unlike PostAsync, a connection failure here is not
    /// rewrapped, so it reaches the caller as the HttpClient's own exception.
    /// </summary>
    public async Task<HelperHealth> HealthAsync(HelperEndpoint endpoint, CancellationToken cancellationToken)
    {
        var client = _clients.GetOrAdd(
            endpoint.BaseUri.Authority + "|" + endpoint.Fingerprint,
            _ => CreateClient(endpoint));

        using var request = new HttpRequestMessage(HttpMethod.Get, new Uri(endpoint.BaseUri, "/v1/health"));
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", endpoint.Token);

        using var response = await client.SendAsync(
            request, HttpCompletionOption.ResponseContentRead, cancellationToken);
        if (!response.IsSuccessStatusCode)
        {
            throw new HelperUnitException(
                endpoint.Name + " answered " + (int)response.StatusCode + " when asked how busy it was.");
        }

        // ReadFromJsonAsync yields null for a JSON null body, which is why the fallback throw is
        // needed.
        return await response.Content.ReadFromJsonAsync<HelperHealth>(_json, cancellationToken)
            ?? throw new HelperUnitException(endpoint.Name + " said nothing about how busy it was.");
    }

    public async Task<SemanticExtractionResult> ExtractAsync(
        HelperEndpoint endpoint,
        string unitId,
        IReadOnlyList<PageResult> pages,
        IReadOnlyList<DocumentTypeSchema> documentTypes,
        CancellationToken cancellationToken)
    {
        var request = await BuildRequestAsync(unitId, pages, documentTypes, cancellationToken);
        var response = await PostAsync<HelperExtractRequest, HelperExtractResponse>(
            endpoint,
            "/v1/extract",
            request,
            "document",
            DefaultRequestByteLimit,
            cancellationToken);
        return Validate(endpoint, unitId, response);
    }

    public async Task<SemanticDiscoveryResult> DiscoverAsync(
        HelperEndpoint endpoint,
        string unitId,
        IReadOnlyList<PageResult> pages,
        CancellationToken cancellationToken)
    {
        // Discovery sends no document types, so the helper proposes a type of its own rather than
        // choosing among known schemas.
        var request = await BuildRequestAsync(unitId, pages, [], cancellationToken);
        var response = await PostAsync<HelperExtractRequest, HelperExtractResponse>(
            endpoint,
            "/v1/extract",
            request,
            "document",
            DefaultRequestByteLimit,
            cancellationToken);
        return ValidateDiscovery(endpoint, unitId, response);
    }

    public async Task<SemanticDiscoveryResult> DiscoverResidualAsync(
        HelperEndpoint endpoint,
        string unitId,
        IReadOnlyList<PageResult> pages,
        ResidualDiscoveryFocus focus,
        CancellationToken cancellationToken)
    {
        // The focus is checked before any request is built. A non-null focus also makes
        // BuildRequestAsync send no page images.
        ResidualDiscovery.Validate(focus);
        var request = await BuildRequestAsync(unitId, pages, [], cancellationToken, focus);
        var response = await PostAsync<HelperExtractRequest, HelperExtractResponse>(
            endpoint,
            "/v1/extract",
            request,
            "document",
            DefaultRequestByteLimit,
            cancellationToken);
        var value = ValidateDiscovery(endpoint, unitId, response);
        // The answer must be for the focused type and carry a non-null, empty line-item list. A
        // null list fails as well as a non-empty one, so a residual answer can never add table
        // rows.
        if (!value.DocumentType.Equals(focus.DocumentType, StringComparison.OrdinalIgnoreCase)
            || value.HasLineItems || value.LineItems is not { Count: 0 })
        {
            throw new HelperUnitException(
                endpoint.Name + " answered a different discovery question than the one it was sent.");
        }

        return value;
    }

    public async Task<PageResult> RecognizeAsync(
        HelperEndpoint endpoint,
        string unitId,
        int pageNumber,
        string ownerPreviewPath,
        bool wantBarcodes,
        CancellationToken cancellationToken)
    {
        // Checked before reading the file so a missing preview becomes a HelperUnitException
        // naming the page, not an IO exception.
        if (string.IsNullOrWhiteSpace(ownerPreviewPath) || !File.Exists(ownerPreviewPath))
        {
            throw new HelperUnitException("Page " + pageNumber + " has no rendered image on this workstation to send.");
        }

        var bytes = await File.ReadAllBytesAsync(ownerPreviewPath, cancellationToken);
        var request = new HelperOcrRequest(
            unitId, pageNumber, Convert.ToBase64String(bytes), wantBarcodes);

        // Uses the per-page route limit, so an image whose JSON body exceeds 12 MB (or the
        // configured cap, if smaller) is refused before it is sent.
        var response = await PostAsync<HelperOcrRequest, HelperOcrResponse>(
            endpoint, "/v1/ocr", request, "page", PageRequestByteLimit, cancellationToken);
        if (response is null)
        {
            throw new HelperUnitException(endpoint.Name + " answered with nothing.");
        }

        if (!response.Ok)
        {
            // Says why it refused. A page it read and found truly blank is the one
            // refusal the caller may take at face value (Declination), so the caller
            // does not read it again on this same computer - that is what the refusal
            // is declining. Anything else is the peer being unable, and says so, so
            // the caller reads the page on this computer instead.
            var code = response.Error?.Code;
            throw new HelperUnitException(
                endpoint.Name + " refused this page: " + PeerRefusal.Describe(code) + ".",
                PeerRefusal.IsDeclination(code));
        }

        if (!string.Equals(response.UnitId, unitId, StringComparison.Ordinal))
        {
            throw new HelperUnitException(endpoint.Name + " answered for a different page than the one it was sent.");
        }

        // All four parts must be present; empty lists are accepted, but a null list means the page
        // was not read.
        if (response.Page?.OcrEngine is null || response.Page.Lines is null
            || response.Page.Words is null || response.Page.Barcodes is null)
        {
            // An answer that came back empty never confirmed the page was blank,
            // so it is not treated as a refusal the caller may take at face value.
            throw new HelperUnitException(endpoint.Name + " answered without a reading of the page in it.");
        }

        var expectedRecognizer = _expectedRecognizer?.Invoke();
        // Both sides are compared through OcrContract.ComposeRecognizerIdentity, so engine details
        // the helper reports in a different shape still compare as one identity string.
        if (!string.IsNullOrWhiteSpace(expectedRecognizer)
            && !string.Equals(
                OcrContract.ComposeRecognizerIdentity(response.Page.OcrEngine),
                expectedRecognizer,
                StringComparison.OrdinalIgnoreCase))
        {
            throw new HelperUnitException(
                endpoint.Name + " recognised this page with "
                + OcrContract.ComposeRecognizerIdentity(response.Page.OcrEngine)
                + " while this workstation recognises with " + expectedRecognizer + ".");
        }

        // The helper's page is kept, but its number and preview path are reset to this
        // workstation's, and source fields are cleared, so local bookkeeping never depends on what
        // the peer echoed back.
        var reading = response.Page;
        // The page keeps the image this engine holds it under.
        return reading with
        {
            PreviewPath = ownerPreviewPath,
            Number = pageNumber,
            SourcePath = null,
            SourcePageNumber = 0,
            SourceOccurrenceId = null
        };
    }

    public async Task<IReadOnlyList<SemanticBoundaryDecision>> BoundaryAsync(
        HelperEndpoint endpoint,
        string unitId,
        IReadOnlyList<PageResult> windowPages,
        IReadOnlyList<DocumentTypeSchema> documentTypes,
        CancellationToken cancellationToken)
    {
        // Window pages go out with an empty preview path and no source fields, so no image or
        // local path leaves this workstation for a boundary request.
        var request = new HelperBoundaryRequest(unitId, documentTypes, windowPages.Select(page =>
            page with { PreviewPath = string.Empty, SourcePath = null, SourcePageNumber = 0, SourceOccurrenceId = null }).ToList());
        var response = await PostAsync<HelperBoundaryRequest, HelperBoundaryResponse>(
            endpoint, "/v1/boundary", request, "page window", WindowRequestByteLimit, cancellationToken);
        if (response is null)
        {
            throw new HelperUnitException(endpoint.Name + " answered with nothing.");
        }

        if (!response.Ok)
        {
            throw new HelperUnitException(endpoint.Name + " refused this page window: "
                + PeerRefusal.Describe(response.Error?.Code) + ".",
                PeerRefusal.IsDeclination(response.Error?.Code));
        }

        if (!string.Equals(response.UnitId, unitId, StringComparison.Ordinal))
        {
            throw new HelperUnitException(
                endpoint.Name + " answered for a different page window than the one it was sent.");
        }

        if (response.Decisions is null)
        {
            throw new HelperUnitException(
                endpoint.Name + " answered without any boundary decisions in it.");
        }

        // Sets plus a count check: window pages 1,2,3 with decisions for 1,1,2 pass the count (3)
        // but fail the set test ({1,2} against {1,2,3}), while 1,2,3,3 fails the count. This holds
        // while window page numbers are distinct.
        var expectedPages = windowPages.Select(page => page.Number).ToHashSet();
        var returnedPages = response.Decisions.Select(decision => decision.PageNumber).ToHashSet();
        if (response.Decisions.Count != windowPages.Count || !returnedPages.SetEquals(expectedPages))
        {
            throw new HelperUnitException(
                endpoint.Name + " answered with " + response.Decisions.Count
                + " decision(s) for a window of " + windowPages.Count
                + " page(s), or for pages it was not sent.");
        }

        return response.Decisions;
    }

    /// <summary>
    /// Shared by every POST route. unitNoun only shapes the size-limit message, and routeByteLimit
    /// is that route's own cap.
    /// </summary>
    private async Task<TResponse?> PostAsync<TRequest, TResponse>(
        HelperEndpoint endpoint,
        string path,
        TRequest payload,
        string unitNoun,
        long routeByteLimit,
        CancellationToken cancellationToken)
    {
        var client = _clients.GetOrAdd(
            endpoint.BaseUri.Authority + "|" + endpoint.Fingerprint,
            _ => CreateClient(endpoint));

        var body = JsonSerializer.SerializeToUtf8Bytes(payload, _json);
        // With a configured cap of 8 MB and the page route's 12 MB, the limit is 8 MB. With no
        // configured cap it is the route limit, and a configured cap above the route limit never
        // raises it.
        var limit = Math.Min(routeByteLimit, _requestByteLimit ?? routeByteLimit);
        // Measured on the serialised JSON, so base64 image text counts: about four bytes of body
        // for every three of image.
        if (body.LongLength > limit)
        {
            throw new HelperUnitException($"This {unitNoun} is {DescribeSize(body.LongLength)} once "
                + $"its page images are encoded, over the {DescribeSize(limit)} a single "
                + "request may carry, so it was read on this workstation instead.");
        }

        using var content = new ByteArrayContent(body);
        content.Headers.ContentType = new MediaTypeHeaderValue("application/json") { CharSet = "utf-8" };

        using var request = new HttpRequestMessage(HttpMethod.Post, new Uri(endpoint.BaseUri, path))
        {
            Content = content
        };
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", endpoint.Token);

        HttpResponseMessage response;
        try
        {
            response = await client.SendAsync(
                request, HttpCompletionOption.ResponseContentRead, cancellationToken);
        }
        catch (Exception ex) when (ex is not OperationCanceledException || !cancellationToken.IsCancellationRequested)
        {
            throw new HelperUnitException(endpoint.Name + " could not be reached over its pinned connection: " + ex.Message, ex);
        }

        using (response)
        {
            if (!response.IsSuccessStatusCode)
            {
                throw new HelperUnitException(
                    endpoint.Name + " answered " + (int)response.StatusCode + ".");
            }

            try
            {
                // May return null for a JSON null body; every caller checks for null before using
                // the answer.
                return await response.Content.ReadFromJsonAsync<TResponse>(_json, cancellationToken);
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                throw new HelperUnitException(endpoint.Name + " answered with something this engine could not read: " + ex.Message, ex);
            }
        }
    }

    /// <summary>
    /// Below 1 MiB it reports kilobytes, otherwise megabytes, to one optional decimal: 524,288
    /// bytes gives "512 KB" and 13,000,000 bytes gives "12.4 MB".
    /// </summary>
    private static string DescribeSize(long bytes) =>
        bytes < 1024 * 1024
            ? $"{bytes / 1024.0:0.#} KB"
            : $"{bytes / (1024.0 * 1024):0.#} MB";

    /// <summary>
    /// Checks run in order: present, not refused, same unit id, complete extraction, reader
    /// receipt, then model. The second argument to HelperUnitException marks whether the refusal is
    /// a declination.
    /// </summary>
    private SemanticExtractionResult Validate(
        HelperEndpoint endpoint, string unitId, HelperExtractResponse? response)
    {
        if (response is null)
        {
            throw new HelperUnitException(endpoint.Name + " answered with nothing.");
        }

        if (!response.Ok)
        {
            var code = response.Error?.Code;
            throw new HelperUnitException(
                endpoint.Name + " refused this document: " + PeerRefusal.Describe(code) + ".",
                PeerRefusal.IsDeclination(code));
        }

        if (!string.Equals(response.UnitId, unitId, StringComparison.Ordinal))
        {
            throw new HelperUnitException(endpoint.Name + " answered for a different unit than the one it was sent.");
        }

        // The document type, fields and line items must all be non-null. Empty collections are
        // still accepted.
        if (response.Result is null || response.Result.Extraction is not { } extraction
            || extraction.DocumentType is null || extraction.Fields is null || extraction.LineItems is null)
        {
            throw new HelperUnitException(endpoint.Name + " answered without a reading in it.");
        }

        // The receipt check comes before the model check, so an answer from a stale reader
        // generation is reported as such even when its model also differs.
        ValidateReaderReceipt(endpoint, response);

        if (!string.Equals(response.Result.Engine?.Model, _expectedModel, StringComparison.OrdinalIgnoreCase))
        {
            throw new HelperUnitException(
                endpoint.Name + " answered as " + (response.Result.Engine?.Model ?? "an unnamed reader")
                + " while this workstation reads with " + _expectedModel + ".");
        }

        return response.Result;
    }

    /// <summary>
    /// Follows the same order as Validate but checks the discovery part, where line items may be
    /// null only when the helper says the document has none.
    /// </summary>
    private SemanticDiscoveryResult ValidateDiscovery(
        HelperEndpoint endpoint, string unitId, HelperExtractResponse? response)
    {
        if (response is null)
        {
            throw new HelperUnitException(endpoint.Name + " answered with nothing.");
        }

        if (!response.Ok)
        {
            var code = response.Error?.Code;
            throw new HelperUnitException(
                endpoint.Name + " refused this document: " + PeerRefusal.Describe(code) + ".",
                PeerRefusal.IsDeclination(code));
        }

        if (!string.Equals(response.UnitId, unitId, StringComparison.Ordinal))
        {
            throw new HelperUnitException(endpoint.Name + " answered for a different unit than the one it was sent.");
        }

        if (response.Discovery is not { } discovery || discovery.Fields is null
            || string.IsNullOrWhiteSpace(discovery.DocumentType))
        {
            throw new HelperUnitException(endpoint.Name + " answered without a proposed document type in it.");
        }

        if (discovery.HasLineItems && discovery.LineItems is null)
        {
            throw new HelperUnitException(
                endpoint.Name + " answered without finishing the document's table reading.");
        }

        // A reason for not reading the table and a reading issue cannot both be set; either one
        // alone, or neither, is accepted.
        if (discovery.LineItemsNotReadReason is not null && discovery.LineItemsReadIssue is not null)
        {
            throw new HelperUnitException(
                endpoint.Name + " answered with conflicting table-reading states.");
        }

        ValidateReaderReceipt(endpoint, response);

        if (!string.Equals(discovery.Engine?.Model, _expectedModel, StringComparison.OrdinalIgnoreCase))
        {
            throw new HelperUnitException(endpoint.Name + " answered as "
                + (discovery.Engine?.Model ?? "an unnamed reader")
                + " while this workstation reads with " + _expectedModel + ".");
        }

        return discovery;
    }

    /// <summary>
    /// An in-flight reader generation can finish its current document after the
    /// defended transport moves to a newer generation. The old answer is discarded
    /// and this document is read on this workstation instead.
    /// </summary>
    private void ValidateReaderReceipt(HelperEndpoint endpoint, HelperExtractResponse response)
    {
        // Every condition must hold: both identities present, both generations at least 1, the
        // same generation on both sides, and the returned identity equal to both the endpoint's
        // and the expected one. For example, endpoint generation 3 against a returned generation 2
        // throws.
        var returned = response.ReaderIdentity?.Trim();
        if (string.IsNullOrWhiteSpace(endpoint.ReaderIdentity) || endpoint.TransportGeneration < 1
            || string.IsNullOrWhiteSpace(returned)
            || !response.TransportGeneration.HasValue || response.TransportGeneration.Value < 1
            || !string.Equals(returned, endpoint.ReaderIdentity, StringComparison.OrdinalIgnoreCase)
            || response.TransportGeneration.Value != endpoint.TransportGeneration
            || !string.Equals(returned, _expectedReaderIdentity, StringComparison.OrdinalIgnoreCase))
        {
            // Passes false as the declination flag, so this outcome is never taken at face value
            // as a refusal.
            throw new HelperUnitException(endpoint.Name
                + " answered after its document reader changed or restarted, so this document "
                + "was read on this workstation instead.", false, true);
        }
    }

    private async Task<HelperExtractRequest> BuildRequestAsync(
        string unitId,
        IReadOnlyList<PageResult> pages,
        IReadOnlyList<DocumentTypeSchema> documentTypes,
        CancellationToken cancellationToken,
        ResidualDiscoveryFocus? residualDiscovery = null)
    {
        var wire = new List<HelperExtractPage>(pages.Count);
        for (var index = 0; index < pages.Count; index++)
        {
            var page = pages[index];
            // Entry names follow position in the list, not page number, keeping the preview file's
            // extension: the first page with a ".png" preview becomes "p1.png", and one with no
            // preview path becomes "p1".
            var entryName = $"p{index + 1}{Path.GetExtension(page.PreviewPath)}";
            string? imageBase64 = null;
            // Residual discovery never sends images, and the preview file is required only when an
            // image is actually sent.
            if (_sendPageImages && residualDiscovery is null)
            {
                if (string.IsNullOrWhiteSpace(page.PreviewPath) || !File.Exists(page.PreviewPath))
                {
                    throw new HelperUnitException(
                        "Page " + page.Number + " has no rendered image on this workstation to send.");
                }
                imageBase64 = Convert.ToBase64String(
                    await File.ReadAllBytesAsync(page.PreviewPath, cancellationToken));
            }

            // The wire copy carries the entry name in place of the local preview path and drops
            // source fields, so local file locations are not sent to the helper.
            wire.Add(new HelperExtractPage(page with
            {
                PreviewPath = entryName,
                SourcePath = null,
                SourcePageNumber = 0,
                SourceOccurrenceId = null
            }, entryName, imageBase64));
        }

        return new HelperExtractRequest(unitId, documentTypes, wire, residualDiscovery);
    }

    private HttpClient CreateClient(HelperEndpoint endpoint)
    {
        // Only the certificate this helper advertised is accepted. Trusting the
        // operating system's store instead would let any certificate the office
        // used for anything else read another unit's document on this worker.
        var pinned = endpoint.Fingerprint;
        // The callback ignores the chain and policy errors it is given and decides only by
        // comparing the SHA-256 hash as hex text, case-insensitively. A certificate that is not
        // chained to a known root is therefore accepted when its hash matches, and any other
        // certificate is refused.
        var handler = new HttpClientHandler
        {
            ServerCertificateCustomValidationCallback = (_, certificate, _, _) =>
                certificate is not null
                && string.Equals(
                    certificate.GetCertHashString(System.Security.Cryptography.HashAlgorithmName.SHA256),
                    pinned,
                    StringComparison.OrdinalIgnoreCase)
        };

        // The client takes ownership of the handler, so disposing the client in Dispose releases
        // the handler as well.
        return new HttpClient(handler)
        {
            Timeout = _hardTimeout
        };
    }

    public void Dispose()
    {
        // Every client created since construction is disposed, including ones for certificates a
        // helper no longer advertises.
        foreach (var client in _clients.Values)
        {
            client.Dispose();
        }

        _clients.Clear();
    }
}
