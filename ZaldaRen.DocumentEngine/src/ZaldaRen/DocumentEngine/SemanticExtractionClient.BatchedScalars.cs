/*
 * Asks for the same fields from several documents' OCR text in one request, with no page images.
 * The distinct documents are joined into one prompt, each between DOCUMENT markers that carry its
 * id. A JSON schema keyed by those ids requires, for each document, every field as a string or
 * null. The decoded answer is reshaped so every document id maps every field to a string.
 */
namespace ZaldaRen.DocumentEngine;

internal sealed partial class SemanticExtractionClient
{
    /// <summary>
    /// OCR-only laboratory bridge: the same fields of one document type read from several
    /// documents in a single ask, answered per document id. Ids that repeat are asked once.
    /// </summary>
    internal async Task<IReadOnlyDictionary<string, IReadOnlyDictionary<string, string>>> ExtractBatchedScalarsFromOcrAsync(
        LabBatchedScalarExtractionRequest request, CancellationToken cancellationToken)
    {
        // Only the first document of each id is kept (ordinal comparison), so the id-keyed
        // dictionaries built below cannot meet a duplicate key.
        var documents = request.Documents.DistinctBy(document => document.Id, StringComparer.Ordinal).ToList();
        // With no documents or no fields, nothing is asked and an empty map is returned.
        if (documents.Count == 0 || request.Fields.Count == 0) return new Dictionary<string, IReadOnlyDictionary<string, string>>();
        // A field with an instruction is listed as "- total: instruction", otherwise as "- total".
        var fieldList = string.Join("\n", request.Fields.Select(field =>
            request.FieldInstructions?.TryGetValue(field, out var instruction) == true ? $"- {field}: {instruction}" : $"- {field}"));
        var documentText = string.Join("\n\n", documents.Select(document =>
            $"--- DOCUMENT {document.Id} ---\n{document.OcrText}\n--- END DOCUMENT {document.Id} ---"));
        var prompt = $$"""
            Read each {{request.DocumentType}} document below and extract these fields from it:
            {{fieldList}}

            Answer with one entry per document, keyed by the document's id. Copy each value exactly as printed. Use null when a field is not present on that document.

            {{documentText}}
            """;
        // Case-insensitive dedup keeps the first spelling, so "Total" and "total" yield only
        // "Total"; these keys name both the schema properties and the returned fields.
        var fields = request.Fields.Distinct(StringComparer.OrdinalIgnoreCase)
            .ToDictionary(field => field, _ => (object)new { type = new[] { "string", "null" } }, StringComparer.Ordinal);
        // Listing every field as required with no extra properties makes each document answer
        // every field, with null standing for absent.
        var perDocument = new { type = "object", properties = fields, required = fields.Keys.ToArray(), additionalProperties = false };
        var format = new
        {
            type = "json_object",
            schema = new
            {
                type = "object",
                properties = documents.ToDictionary(document => document.Id, _ => (object)perDocument, StringComparer.Ordinal),
                required = documents.Select(document => document.Id).ToArray(),
                additionalProperties = false,
            },
        };
        // The empty list means no page images are sent with this request.
        var answer = await CompleteExtractionResponseAsync<Dictionary<string, Dictionary<string, string?>>>(
            HeavySemanticOperation.ExtractConfiguredScalars, [], prompt, format, cancellationToken);
        // A document the answer left out, and a field it left null, read as empty.
        return documents.ToDictionary(
            document => document.Id,
            document => (IReadOnlyDictionary<string, string>)fields.Keys.ToDictionary(
                field => field,
                field => answer?.GetValueOrDefault(document.Id)?.GetValueOrDefault(field) ?? "",
                StringComparer.Ordinal),
            StringComparer.Ordinal);
    }
}
