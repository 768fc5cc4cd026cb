/*
 * Moves each page's OCR lines, words and alternatives out of results into a JSON side file beside
 * the page preview, and puts them back when requests arrive. Withhold and WithholdDocuments write
 * the side file and blank those fields on the page. WithholdDocuments also flags each slimmed page
 * object in the produced JSON. Restore reads the file back for any page whose lines and words are
 * empty and whose side file exists. Byte comparisons of the serialized Detail decide both whether
 * a file must be rewritten and whether a page counts as withheld, so both sides must use the same
 * serializer options.
 */
using System.Text.Json;

namespace ZaldaRen.DocumentEngine;

internal static class PageOcrDetail
{
    /// <summary>
    /// The side file path is the preview path with this suffix appended, so "page1.png" becomes
    /// "page1.png.ocr.json".
    /// </summary>
    internal const string FileSuffix = ".ocr.json";
    /// <summary>
    /// Written as true on withheld page objects; unlike the other property names it is not passed
    /// through the naming policy.
    /// </summary>
    internal const string WithheldMark = "ocrWithheld";

    /// <summary>
    /// Returns null for a null document. Lists the page numbers whose current detail already
    /// matches a side file byte for byte, without writing anything.
    /// </summary>
    internal static PageOcrDetail.ReviewSnapshot? ForReview(DocumentResult document, JsonSerializerOptions options)
    {
        if (document is null)
        {
            return null;
        }
        var withheld = new List<int>();
        // Each page with OCR is blanked and then restored from disk. It counts only when the
        // restored detail serializes identically to its live detail. Pages lacking a fully
        // qualified preview path or an existing side file drop out at the Withheld filter.
        withheld.AddRange(
            from page in document.Pages
            where page.Lines is { Count: > 0 } || page.Words is { Count: > 0 }
            let slim = page with { Lines = [], Words = [], OcrAlternatives = null }
            where Withheld(slim)
            let restored = Restore(slim, options)
            where JsonSerializer.Serialize(new Detail(restored.Lines, restored.Words, restored.OcrAlternatives), options)
                == JsonSerializer.Serialize(new Detail(page.Lines, page.Words, page.OcrAlternatives), options)
            select page.Number);
        return new PageOcrDetail.ReviewSnapshot(document, withheld);
    }

    internal static string PathFor(string previewPath) => previewPath + FileSuffix;

    /// <summary>
    /// Every page of every document goes through the page overload; pages that cannot be withheld
    /// come back unchanged.
    /// </summary>
    internal static ProcessResult Withhold(ProcessResult batch, JsonSerializerOptions options) => batch with
    {
        Documents =
        [
            .. batch.Documents.Select(document => document with
            {
                Pages = [.. document.Pages.Select(page => Withhold(page, options))],
            }),
        ],
    };

    internal static System.Text.Json.Nodes.JsonNode? WithholdDocuments(object? result, JsonSerializerOptions options)
    {
        // Applies the options' naming policy so node lookups match the serialized names; a
        // camel-case policy turns "Pages" into "pages".
        string Name(string property) => options.PropertyNamingPolicy?.ConvertName(property) ?? property;
        // Shared by every page in this call, it maps side file path to the bytes written there.
        // Two pages with the same preview path are thus only both slimmed when their detail is
        // identical.
        var written = new Dictionary<string, byte[]>(StringComparer.Ordinal);
        (DocumentResult Slim, IReadOnlyList<int> Withheld) Slim(DocumentResult document)
        {
            var withheld = new List<int>();
            // Records list positions, not page numbers; Mark uses them to find the same positions
            // in the serialized page array.
            var pages = document.Pages.Select((page, index) =>
            {
                var slimPage = WithholdProved(page, options, written);
                if (slimPage is null)
                {
                    return page;
                }
                withheld.Add(index);
                return slimPage;
            }).ToList();
            // Keeps the original instance when no page was slimmed.
            DocumentResult slim = withheld.Count > 0 ? document with { Pages = pages } : document;
            return (slim, withheld);
        }

        // Sets the mark at each listed index of the document's serialized page array, skipping
        // documents without that array and entries that are not objects.
        void Mark(System.Text.Json.Nodes.JsonNode? document, IReadOnlyList<int> withheld)
        {
            if (document?[Name("Pages")] is not System.Text.Json.Nodes.JsonArray pages)
            {
                return;
            }
            foreach (var index in withheld)
            {
                if (pages[index] is System.Text.Json.Nodes.JsonObject page)
                {
                    page[WithheldMark] = true;
                }
            }
        }

        // Only these three result types are handled; any other value, including null, yields null.
        switch (result)
        {
            case DocumentResult document:
            {
                var proof = Slim(document);
                var node = JsonSerializer.SerializeToNode(proof.Slim, options);
                Mark(node, proof.Withheld);
                return node;
            }
            case PageOcrDetail.ReviewSnapshot review:
            {
                var proof = Slim(review.Document);
                // Merges page numbers proven by ForReview with newly slimmed ones; [1, 3] plus a
                // slimmed page numbered 2 gives [1, 3, 2], and Distinct drops repeats.
                var withheld = review.WithheldPageNumbers
                    .Concat(proof.Withheld.Select(index => proof.Slim.Pages[index].Number))
                    .Distinct()
                    .ToList();
                var node = JsonSerializer.SerializeToNode(new PageOcrDetail.ReviewSnapshot(proof.Slim, withheld), options);
                // In a snapshot the page array sits under the nested document, so the mark is
                // applied there.
                Mark(node?[Name("Document")], proof.Withheld);
                return node;
            }
            case BatchBoundaryMutationResult batch:
            {
                var proofs = batch.Documents.Select(Slim).ToList();
                var node = JsonSerializer.SerializeToNode(batch with { Documents = [.. proofs.Select(slim => slim.Slim)] }, options);
                // The serialized documents keep the order of proofs, so each index pairs a
                // document node with its own withheld list.
                if (node?[Name("Documents")] is System.Text.Json.Nodes.JsonArray documents)
                {
                    for (var index = 0; index < proofs.Count; index++)
                    {
                        Mark(documents[index], proofs[index].Withheld);
                    }
                }
                return node;
            }
        }
        return null;
    }

    /// <summary>
    /// Returns null, leaving the page inline, when it has no lines or words, its preview path is
    /// blank or relative, a differing detail was already written to the same path in this call, or
    /// file access fails. Otherwise it returns the blanked page.
    /// </summary>
    private static PageResult? WithholdProved(PageResult page, JsonSerializerOptions options, Dictionary<string, byte[]> written)
    {
        if (page.Lines is not { Count: > 0 } && page.Words is not { Count: > 0 } ||
            string.IsNullOrWhiteSpace(page.PreviewPath) || !Path.IsPathFullyQualified(page.PreviewPath))
        {
            return null;
        }
        var path = PathFor(page.PreviewPath);
        var detail = JsonSerializer.SerializeToUtf8Bytes(new Detail(page.Lines, page.Words, page.OcrAlternatives), options);
        // A path already handled in this call is not read from disk again; only the remembered
        // bytes are compared.
        if (written.TryGetValue(path, out var previous))
        {
            if (!previous.AsSpan().SequenceEqual(detail))
            {
                return null;
            }
        }
        else
        {
            try
            {
                // Writes only when the file is missing or differs. New bytes go to a uniquely
                // named temporary file that then replaces the target in one move, so readers never
                // see a half-written side file.
                if (!File.Exists(path) || !File.ReadAllBytes(path).AsSpan().SequenceEqual(detail))
                {
                    var pending = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
                    File.WriteAllBytes(pending, detail);
                    File.Move(pending, path, overwrite: true);
                }
                // Recorded even when the file already matched, so later pages with the same path
                // compare against these bytes.
                written[path] = detail;
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
            {
                return null;
            }
        }
        return page with { Lines = [], Words = [], OcrAlternatives = null };
    }

    /// <summary>
    /// Like WithholdProved, an existing side file is rewritten when its detail differs, so stale
    /// detail on disk never stands in for this page.
    /// </summary>
    private static PageResult Withhold(PageResult page, JsonSerializerOptions options)
    {
        if (page.Lines is not { Count: > 0 } && page.Words is not { Count: > 0 } ||
            string.IsNullOrWhiteSpace(page.PreviewPath) || !Path.IsPathFullyQualified(page.PreviewPath))
        {
            return page;
        }
        var path = PathFor(page.PreviewPath);
        // With no per-call record, pages sharing a preview path each compare against disk and may
        // overwrite one another's file in turn. On a file error the page keeps its inline detail.
        try
        {
            var detail = JsonSerializer.SerializeToUtf8Bytes(new Detail(page.Lines, page.Words, page.OcrAlternatives), options);
            if (!File.Exists(path) || !File.ReadAllBytes(path).AsSpan().SequenceEqual(detail))
            {
                var pending = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
                File.WriteAllBytes(pending, detail);
                File.Move(pending, path, overwrite: true);
            }
            return page with { Lines = [], Words = [], OcrAlternatives = null };
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            return page;
        }
    }

    /// <summary>
    /// Restores withheld pages in every document-bearing slot of a request. When all of them are
    /// null, the same instance is returned.
    /// </summary>
    internal static EngineRequest Restore(EngineRequest request, JsonSerializerOptions options)
    {
        if (request.Batch is null && request.Pages is null && request.Document is null &&
            request.Documents is null && request.ExpectedDocument is null && request.ExpectedDocuments is null &&
            request.CorrectionEntries is null && request.RowConfirmationWithdrawal is null &&
            request.TypeConfirmationWithdrawal is null)
        {
            return request;
        }
        return request with
        {
            Batch = request.Batch is null ? null : request.Batch with { Documents = Restore(request.Batch.Documents, options) },
            Pages = request.Pages?.Select(page => Restore(page, options)).ToList(),
            Document = request.Document is null ? null : Restore(request.Document, options),
            Documents = Restore(request.Documents, options),
            ExpectedDocument = request.ExpectedDocument is null ? null : Restore(request.ExpectedDocument, options),
            ExpectedDocuments = Restore(request.ExpectedDocuments, options),
            CorrectionEntries = request.CorrectionEntries?.Select(entry => entry with
            {
                Document = Restore(entry.Document, options)
            }).ToList(),
            RowConfirmationWithdrawal = request.RowConfirmationWithdrawal?.ExpectedDocument is null
                ? request.RowConfirmationWithdrawal
                : request.RowConfirmationWithdrawal with
                {
                    ExpectedDocument = Restore(request.RowConfirmationWithdrawal.ExpectedDocument, options)
                },
            TypeConfirmationWithdrawal = request.TypeConfirmationWithdrawal?.ExpectedDocument is null
                ? request.TypeConfirmationWithdrawal
                : request.TypeConfirmationWithdrawal with
                {
                    ExpectedDocument = Restore(request.TypeConfirmationWithdrawal.ExpectedDocument, options)
                },
        };
    }

    private static IReadOnlyList<DocumentResult>? Restore(IReadOnlyList<DocumentResult>? documents, JsonSerializerOptions options)
        => documents?.Select(document => Restore(document, options)).ToList();

    /// <summary>
    /// Copies the document only when at least one page looks withheld.
    /// </summary>
    private static DocumentResult Restore(DocumentResult document, JsonSerializerOptions options)
        => document.Pages.Any(Withheld) ? document with { Pages = [.. document.Pages.Select(page => Restore(page, options))] } : document;

    /// <summary>
    /// A page counts as withheld when it has neither lines nor words, its preview path is fully
    /// qualified and the side file exists. Both restoring and ForReview rely on this test.
    /// </summary>
    private static bool Withheld(PageResult page)
        => page.Lines is not { Count: > 0 } && page.Words is not { Count: > 0 } &&
           !string.IsNullOrWhiteSpace(page.PreviewPath)
           && Path.IsPathFullyQualified(page.PreviewPath)
           && File.Exists(PathFor(page.PreviewPath));

    internal static PageResult Restore(PageResult page, JsonSerializerOptions options)
    {
        if (!Withheld(page))
        {
            return page;
        }
        try
        {
            // Unreadable or malformed files, and a file holding a JSON null, leave the page as
            // received.
            var detail = JsonSerializer.Deserialize<Detail>(File.ReadAllBytes(PathFor(page.PreviewPath)), options);
            return detail is null
                ? page
                : page with
                {
                    Lines = detail.Lines ?? [],
                    Words = detail.Words ?? [],
                    OcrAlternatives = page.OcrAlternatives is { Count: > 0 } ? page.OcrAlternatives : detail.OcrAlternatives,
                };
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or JsonException)
        {
            return page;
        }
    }

    /// <summary>
    /// Shape of the side file. Serializing it with the caller's options produces the bytes compared
    /// in ForReview, WithholdProved and Withhold.
    /// </summary>
    private sealed record Detail(
        IReadOnlyList<OcrLine> Lines,
        IReadOnlyList<OcrWord> Words,
        IReadOnlyList<OcrAlternativeGroup>? OcrAlternatives = null);

    /// <summary>
    /// Pairs a document with the page numbers, not list indices, whose detail is known to be on
    /// disk.
    /// </summary>
    internal sealed record ReviewSnapshot(
        DocumentResult Document,
        IReadOnlyList<int> WithheldPageNumbers);
}
