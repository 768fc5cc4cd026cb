/*
 * Defines the request sent to the cloud document-review operation and the checks a receiving side
 * runs on it before use. Validate is the entry point: it bounds the raw body, deserializes it,
 * checks the envelope and the review data, decodes each page from canonical base64, and requires
 * every page to be a size-limited PNG. It then recomputes the evidence digest over the review and
 * the decoded pages and requires it to match the sender's value. Only then does it build the
 * question and return a ValidatedCloudReview that carries the data URLs, the output-token limit
 * and the prompt length.
 */
namespace ZaldaRen.DocumentEngine;

using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;

/// <summary>
/// Wire form of a review request; the page strings are base64 PNG bytes without any data-URL
/// prefix.
/// </summary>
internal sealed record CloudReviewRequest(
    [property: JsonPropertyName("schema_version")] int SchemaVersion,
    [property: JsonPropertyName("request_id")] string RequestId,
    [property: JsonPropertyName("idempotency_key")] string IdempotencyKey,
    [property: JsonPropertyName("evidence_digest")] string EvidenceDigest,
    [property: JsonPropertyName("evidence_revision")] int EvidenceRevision,
    [property: JsonPropertyName("expected_reader_identity_digest")] string ExpectedReaderIdentityDigest,
    [property: JsonPropertyName("review")] ReviewRequest Review,
    [property: JsonPropertyName("pages")] IReadOnlyList<string> Pages);

/// <summary>
/// Result of Validate: RequestDigest hashes the raw body and Characters is the built prompt's
/// length.
/// </summary>
internal sealed record ValidatedCloudReview(
    CloudReviewRequest Request,
    string RequestDigest,
    SetupQuestion Question,
    IReadOnlyList<string> PageDataUrls,
    int MaximumOutputTokens,
    int Characters);

internal static class CloudReviewProtocol
{
    internal const int SchemaVersion = 1;
    internal const string OperationName = "review-document";
    internal const string ResponsePurpose = "zaldaren-v6-cloud-review-document-response";
    /// <summary>
    /// Validate prepends this to each already-canonical page string to form the model's image
    /// inputs.
    /// </summary>
    internal const string PngDataUrlPrefix = "data:image/png;base64,";
    /// <summary>
    /// Page limits are checked per decoded page and summed across pages, so eight pages of 4 MiB
    /// each still fail the 16 MiB total.
    /// </summary>
    internal const int MaximumPages = 8;
    internal const int MaximumPageBytes = 4 * 1024 * 1024;
    internal const int MaximumTotalPageBytes = 16 * 1024 * 1024;
    internal const int MaximumPageSide = 5000;
    internal const long MaximumPagePixels = 20000000;
    internal const int MaximumBodyBytes = 24 * 1024 * 1024;
    internal const int MaximumDocumentTypes = 100;
    internal const int MaximumFields = 200;
    internal const int MaximumNameCharacters = 200;
    internal const int MaximumKindCharacters = 64;
    internal const int MaximumTextCharacters = 2000;
    internal const int MaximumPromptCharacters = 200000;
    internal const int MaximumAnswerCharacters = 65536;
    private static ReadOnlySpan<byte> PngSignature => [137, 80, 78, 71, 13, 10, 26, 10];
    private static ReadOnlySpan<byte> PngEnd => [
        0, 0, 0, 0, 0x49, 0x45, 0x4e, 0x44, 0xae, 0x42, 0x60, 0x82];

    /// <summary>
    /// Reuses the setup-step protocol's serializer options, which also shape the JSON that the
    /// evidence digest is computed over.
    /// </summary>
    internal static JsonSerializerOptions Json => CloudSetupStepProtocol.Json;

    internal static byte[] Serialize(CloudReviewRequest request) =>
        JsonSerializer.SerializeToUtf8Bytes(request, Json);

    /// <summary>
    /// A JSON literal null deserializes to null and is turned into an exception here.
    /// </summary>
    internal static CloudReviewRequest Deserialize(byte[] body) =>
        JsonSerializer.Deserialize<CloudReviewRequest>(body, Json)
        ?? throw new InvalidDataException("Empty review.");

    /// <summary>
    /// Hashes the review together with an array of per-page SHA-256 values, so any change to a
    /// page's bytes or to the page order changes the digest.
    /// </summary>
    internal static string EvidenceDigest(
        ReviewRequest review,
        IEnumerable<byte[]> pages) =>
        CloudSetupStepProtocol.Sha256(JsonSerializer.SerializeToUtf8Bytes(
            new { review, pages = pages.Select(CloudSetupStepProtocol.Sha256).ToArray() },
            Json));

    internal static bool IsAcceptedPng(ReadOnlySpan<byte> png)
    {
        if (png.Length < 45 || png.Length > MaximumPageBytes
            || !png[..8].SequenceEqual(PngSignature)
            || !png[^12..].SequenceEqual(PngEnd)) return false;
        // Under the PNG format, the first chunk must be IHDR with a 13-byte body, whose first
        // eight bytes hold the big-endian width and height.
        if (BinaryPrimitives.ReadUInt32BigEndian(png.Slice(8, 4)) != 13
            || !png.Slice(12, 4).SequenceEqual("IHDR"u8)) return false;
        var width = BinaryPrimitives.ReadUInt32BigEndian(png.Slice(16, 4));
        var height = BinaryPrimitives.ReadUInt32BigEndian(png.Slice(20, 4));
        // The area limit is tighter than the side limit, so 5000×4000 (20,000,000) passes while
        // 5000×5000 (25,000,000) is rejected.
        return width is >= 1 and <= MaximumPageSide
            && height is >= 1 and <= MaximumPageSide
            && (long)width * height <= MaximumPagePixels;
    }

    internal static ValidatedCloudReview Validate(byte[] body, string expectedReaderIdentityDigest)
    {
        // The body is bounded before parsing, so an oversized body is never deserialized.
        if (body.Length > MaximumBodyBytes || body.Length == 0) throw new InvalidDataException("Review body is out of bounds.");
        var request = Deserialize(body);
        if (request.SchemaVersion != SchemaVersion || !Identifier(request.RequestId)
            || !Identifier(request.IdempotencyKey) || !Digest(request.EvidenceDigest)
            || request.EvidenceRevision < 1 || request.ExpectedReaderIdentityDigest != expectedReaderIdentityDigest
            || request.Review is null || request.Pages is null)
            throw new InvalidDataException("Review envelope is invalid.");
        var review = request.Review;
        if (!ReviewQuestions.Steps.Contains(review.Step)) throw new InvalidDataException("Unknown review step.");
        ValidateData(review);
        // The page count must match the review's PageCount and fall between 1 and MaximumPages.
        if (request.Pages.Count != review.PageCount || request.Pages.Count is < 1 or > MaximumPages)
            throw new InvalidDataException("Review pages are out of bounds.");
        var pages = new List<byte[]>(request.Pages.Count);
        long total = 0;
        foreach (var page in request.Pages)
        {
            if (page is null || page.Length > 5592408 || page.Length % 4 != 0)
                throw new InvalidDataException("Review page is out of bounds.");
            // Every four base64 characters decode to at most three bytes, so "AAAA" needs a 3-byte
            // buffer; with padding, `written` can come out smaller than the buffer.
            var bytes = new byte[page.Length / 4 * 3];
            // Re-encoding and comparing rejects any string that decodes but is not the exact
            // canonical encoding of its bytes, so the data URLs built later carry the same bytes
            // that were digested.
            if (!Convert.TryFromBase64String(page, bytes, out var written)
                || Convert.ToBase64String(bytes, 0, written) != page)
                throw new InvalidDataException("Review page is not canonical base64.");
            var png = bytes.AsSpan(0, written);
            if (!IsAcceptedPng(png)) throw new InvalidDataException("Review page is not an accepted PNG.");
            total += written;
            // The running total is checked after each page, so validation stops at the first page
            // that pushes the sum over the limit.
            if (total > MaximumTotalPageBytes) throw new InvalidDataException("Review pages are out of bounds.");
            pages.Add(png.ToArray());
        }
        // The digest is recomputed over the decoded bytes rather than the base64 text, and it must
        // equal the sender's value before any question is built.
        if (EvidenceDigest(review, pages) != request.EvidenceDigest)
            throw new InvalidDataException("Review evidence digest does not match.");
        var question = ReviewQuestions.Build(review);
        if (question.Prompt.Length > MaximumPromptCharacters)
            throw new InvalidDataException("Review question is out of bounds.");
        return new(
            request,
            CloudSetupStepProtocol.Sha256(body),
            question,
            request.Pages.Select(page => PngDataUrlPrefix + page).ToArray(),
            ReviewQuestions.MaximumOutputTokens(review.Step),
            question.Prompt.Length);
    }

    /// <summary>
    /// A "review" step must name one of the listed document types and supply a bounded field list,
    /// which may be empty. Every other step must leave the type and fields null and OpensOnForm
    /// false.
    /// </summary>
    internal static void ValidateData(ReviewRequest review)
    {
        var types = review.DocumentTypes;
        if (types is null || types.Count < 1 || types.Count > MaximumDocumentTypes
            || types.Any(type => type is null || !SafeText(type.Name) || !BoundedText(type.Description)))
            throw new InvalidDataException("Review document types are out of bounds.");
        if (review.Step == "review")
        {
            if (!SafeText(review.DocumentType) || !types.Any(type => type.Name == review.DocumentType)
                || review.Fields is null || review.Fields.Count > MaximumFields
                || review.Fields.Any(field =>
                    field is null || !SafeText(field.Name) || string.IsNullOrWhiteSpace(field.Kind)
                    || field.Kind.Length > MaximumKindCharacters
                    || !BoundedText(field.Description) || !BoundedText(field.FormatExample)
                    || !BoundedText(field.ReadingInstruction)
                    || field.Examples is { } examples
                    && (examples.Count > 6 || examples.Any(example => example is null || example.Length > 1000))))
                throw new InvalidDataException("Review fields are out of bounds.");
        }
        else if (review.DocumentType is not null || review.Fields is not null || review.OpensOnForm)
            throw new InvalidDataException("A type review names no type and no fields.");
        // Positions must be strictly increasing, one per page, and lie within
        // 1..DocumentPageCount; with PageCount 3 and DocumentPageCount 10, [2,5,9] passes while
        // [2,2,9] fails.
        if (review.PagePositions is { } positions
            && (review.DocumentPageCount is not { } document || positions.Count == 0
                || positions.Count != review.PageCount
                || positions[0] < 1 || positions[^1] > document
                || positions.Zip(positions.Skip(1)).Any(pair => pair.First >= pair.Second)))
            throw new InvalidDataException("Review page positions are out of bounds.");
        // A document page count without positions is rejected as well, so the two are either both
        // present or both absent.
        if (review.PagePositions is null && review.DocumentPageCount is not null)
            throw new InvalidDataException("Review page positions are out of bounds.");
    }

    /// <summary>
    /// Accepts only the hyphenated 36-character GUID form.
    /// </summary>
    internal static bool Identifier(string? value) => Guid.TryParseExact(value, "D", out _);

    /// <summary>
    /// Requires exactly 64 lowercase hex characters; uppercase digests fail.
    /// </summary>
    internal static bool Digest(string? value) =>
        value is { Length: 64 } && value.All(c => (c is >= '0' and <= '9') || (c is >= 'a' and <= 'f'));

    internal static bool SafeText(string? value) =>
        !string.IsNullOrWhiteSpace(value) && value.Length <= MaximumNameCharacters;

    /// <summary>
    /// Null counts as within bounds, so optional texts may be omitted.
    /// </summary>
    internal static bool BoundedText(string? value) => value is null || value.Length <= MaximumTextCharacters;
}
