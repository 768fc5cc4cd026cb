/*
 * Turns a size-capped JSON OCR response into a CloudOcrSignedPayload and then checks it. The check
 * compares the payload with the request it answers and tests every page, line and word value
 * against fixed limits. DeserializeAuthenticatedPayload works on the raw bytes, and
 * ValidateAuthenticatedPayload then checks the typed result and passes the page to ValidatePage.
 * Each rejection throws CloudProtocolException with either "invalid_response" or
 * "response_identity_mismatch".
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Text.Json;

namespace ZaldaRen.CloudSemanticProtocol;
public static class CloudOcrResponseValidation
{
    /// <summary>
    /// Limits shared by the byte-level and object-level checks; MaximumResponseBytes also caps the
    /// re-serialized page at the end of ValidatePage.
    /// </summary>
    public const int MaximumResponseBytes = 16 * 1024 * 1024, MaximumTextCharacters = 500_000, MaximumLines = 10_000, MaximumWords = 50_000;
    public static CloudOcrSignedPayload DeserializeAuthenticatedPayload(ReadOnlySpan<byte> bytes)
    {
        if (bytes.Length > MaximumResponseBytes) Invalid();
        try
        {
            using JsonDocument document = JsonDocument.Parse(bytes.ToArray(), new() { MaxDepth = 12 });
            JsonElement root = document.RootElement;
            // Each object level's expected property names go to
            // CloudPageEvidenceCanonicalJson.Exact before typed deserialization, so the shape is
            // judged on the raw JSON, not on what the serializer would accept.
            CloudPageEvidenceCanonicalJson.Exact(root, [
                "type", "schema_version",
                "privacy_contract_version", "request_id",
                "idempotency_key", "request_digest",
                "reader_identity_digest", "fencing_token",
                "issued_utc", "page"]);
            JsonElement page = root.GetProperty("page");
            CloudPageEvidenceCanonicalJson.Exact(page, [
                nameof(CloudOcrPage.Text), nameof(CloudOcrPage.Confidence), nameof(CloudOcrPage.Lines),
                nameof(CloudOcrPage.Words), nameof(CloudOcrPage.OrientationDegrees), nameof(CloudOcrPage.OrientationConfidence),
                nameof(CloudOcrPage.Blank), nameof(CloudOcrPage.BlankEvidence), nameof(CloudOcrPage.ElapsedMilliseconds)]);
            CloudPageEvidenceCanonicalJson.Exact(page.GetProperty(nameof(CloudOcrPage.BlankEvidence)), [
                "Components", "AreaFraction",
                "PunchHoles", "Paper"]);
            Each(page.GetProperty(nameof(CloudOcrPage.Lines)), line =>
            {
                CloudPageEvidenceCanonicalJson.Exact(line, [
                    nameof(CloudOcrLine.Text), nameof(CloudOcrLine.Confidence), nameof(CloudOcrLine.Polygon)]);
                Each(line.GetProperty(nameof(CloudOcrLine.Polygon)), point => CloudPageEvidenceCanonicalJson.Exact(point, ["X", "Y"]));
            });
            Each(page.GetProperty(nameof(CloudOcrPage.Words)), word =>
            {
                CloudPageEvidenceCanonicalJson.Exact(word, [
                    nameof(CloudOcrWord.Text), nameof(CloudOcrWord.Confidence),
                    nameof(CloudOcrWord.LineIndex), nameof(CloudOcrWord.Box)]);
                CloudPageEvidenceCanonicalJson.Exact(word.GetProperty(nameof(CloudOcrWord.Box)), [
                    "X", "Y",
                    "Width", "Height"]);
            });
            // A null result, such as a literal JSON null, maps to the same error code as a
            // malformed body.
            return JsonSerializer.Deserialize<CloudOcrSignedPayload>(bytes, ProtocolValidation.Json) ?? throw new CloudProtocolException("invalid_response");
        }
        catch (Exception exception) when (exception is JsonException or CloudProtocolException) { throw new CloudProtocolException("invalid_response"); }
    }
    public static void ValidateAuthenticatedPayload(CloudOcrSignedPayload payload, ValidatedCloudOcrRequest expected, DateTimeOffset now)
    {
        // The issue time must carry a zero offset and fall from ten minutes before to thirty
        // seconds after now: with now 12:00:00Z, 12:00:25Z passes, while 12:00:31Z and 11:49:59Z
        // both fail.
        if (payload is null || payload.Type != "zaldaren-v6-cloud-ocr-response" || payload.SchemaVersion != 1
            || payload.PrivacyContractVersion != "zaldaren-cloud-page-evidence-v2"
            || payload.RequestId != expected.Request.RequestId || payload.IdempotencyKey != expected.Request.IdempotencyKey
            || payload.RequestDigest != expected.RequestDigest || payload.ReaderIdentityDigest != expected.Request.ExpectedReaderIdentityDigest
            || payload.FencingToken < 1 || payload.IssuedUtc.Offset != TimeSpan.Zero
            || payload.IssuedUtc > now.AddSeconds(30)
            || payload.IssuedUtc < now.AddMinutes(-10))
            throw new CloudProtocolException("response_identity_mismatch");
        // Page geometry is checked against the pixel size of the original request, not anything
        // the response states.
        ValidatePage(payload.Page, expected.Request.PixelWidth, expected.Request.PixelHeight);
    }
    public static void ValidatePage(CloudOcrPage page, int width, int height)
    {
        if (page is null || width < 1 || height < 1 || page.Text is null || page.Text.Length > MaximumTextCharacters || page.Text.Contains('\0')
            || page.Lines is null || page.Lines.Count > MaximumLines || page.Words is null || page.Words.Count > MaximumWords
            || !Unit(page.Confidence) || !Unit(page.OrientationConfidence)
            || page.OrientationDegrees is not (0 or 90 or 180 or 270) || !double.IsFinite(page.ElapsedMilliseconds) || page.ElapsedMilliseconds is < 0 or > 600_000 || page.BlankEvidence is null
            || page.BlankEvidence.Components < 0 || page.BlankEvidence.PunchHoles < 0 || !Unit(page.BlankEvidence.AreaFraction) || !double.IsFinite(page.BlankEvidence.Paper) || page.BlankEvidence.Paper is < 0 or > 255) Invalid();
        // Rebuilds the expected word list from line texts so page.Words can be compared entry by
        // entry.
        long characters = 0; List<(int Index, string Text)> words = [];
        for (int lineIndex = 0; lineIndex < page.Lines.Count; lineIndex++)
        {
            CloudOcrLine line = page.Lines[lineIndex];
            // Polygon points may lie on the edge, so X equal to width passes.
            if (line is null || string.IsNullOrWhiteSpace(line.Text) || line.Text.Length > 4096 || line.Text.Contains('\0') || !Unit(line.Confidence)
                || line.Polygon is not { Count: 4 } || line.Polygon.Any(point => point is null || point.X < 0 || point.Y < 0 || point.X > width || point.Y > height)) Invalid();
            // The running total counts line text only, without the newline separators page.Text
            // contains.
            characters += line.Text.Length;
            if (characters > MaximumTextCharacters) Invalid();
            // Words are maximal runs of non-whitespace, so "Hello  world" gives "Hello" and
            // "world".
            foreach (System.Text.RegularExpressions.Match token in System.Text.RegularExpressions.Regex.Matches(line.Text, @"\S+"))
            {
                if (words.Count >= MaximumWords) Invalid();
                words.Add((lineIndex, token.Value));
            }
        }
        // With lines "Hello world" and "Bye", Text must be "Hello world\nBye" and Words must hold
        // exactly (0,"Hello"), (0,"world"), (1,"Bye") in that order.
        if (page.Text != string.Join('\n', page.Lines.Select(line => line.Text)) || words.Count != page.Words.Count)
            Invalid();
        for (int index = 0; index < page.Words.Count; index++)
        {
            CloudOcrWord word = page.Words[index];
            if (word is null || word.Text != words[index].Text || word.LineIndex != words[index].Index || !Unit(word.Confidence)
                || word.Box is null || word.Box.X < 0 || word.Box.Y < 0 || word.Box.Width < 1 || word.Box.Height < 1
                || (long)word.Box.X + word.Box.Width > width || (long)word.Box.Y + word.Box.Height > height) Invalid();
        }
        // Re-serializes the accepted page as a final size bound on the whole object.
        if (System.Text.Json.JsonSerializer.SerializeToUtf8Bytes(page, ProtocolValidation.Json).Length > MaximumResponseBytes) Invalid();
    }
    /// <summary>
    /// NaN and infinities fail, since comparisons alone would let neither through reliably.
    /// </summary>
    private static bool Unit(double value) => double.IsFinite(value) && value is >= 0 and <= 1;
    private static void Each(JsonElement value, Action<JsonElement> visit)
    {
        // A non-array here throws a CloudProtocolException, which the caller's catch then rewrites
        // to the same code.
        if (value.ValueKind != JsonValueKind.Array) Invalid();
        foreach (JsonElement item in value.EnumerateArray()) visit(item);
    }
    /// <summary>
    /// DoesNotReturn lets flow analysis treat each Invalid() call as ending the method.
    /// </summary>
    [DoesNotReturn] private static void Invalid() => throw new CloudProtocolException("invalid_response");
}
