/*
 * Describes a page-evidence reader as an identifier and SHA-256 pair for each of its components,
 * reduces that description to a single digest string, and defines the table shape a reader
 * proposes. The digest hashes the identity's JSON form, so two identities can be compared by one
 * value. A table proposal lists its source pages and rows, and each cell records its text, page
 * number, box and retained word ordinals.
 */
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace ZaldaRen.CloudSemanticProtocol;

/// <summary>
/// The JSON property names and declaration order fix the bytes that the digest hashes, so renaming,
/// reordering or adding a property changes every digest.
/// </summary>
public sealed record CloudPageEvidenceReaderIdentity(
    [property: JsonPropertyName("container_sha256")] string ContainerSha256,
    [property: JsonPropertyName("runtime_id")] string RuntimeId,
    [property: JsonPropertyName("runtime_sha256")] string RuntimeSha256,
    [property: JsonPropertyName("table_model_id")] string TableModelId,
    [property: JsonPropertyName("table_model_sha256")] string TableModelSha256,
    [property: JsonPropertyName("span_model_id")] string SpanModelId,
    [property: JsonPropertyName("span_model_sha256")] string SpanModelSha256,
    [property: JsonPropertyName("prompt_id")] string PromptId,
    [property: JsonPropertyName("prompt_sha256")] string PromptSha256,
    [property: JsonPropertyName("grammar_id")] string GrammarId,
    [property: JsonPropertyName("grammar_sha256")] string GrammarSha256,
    [property: JsonPropertyName("sampler_id")] string SamplerId,
    [property: JsonPropertyName("sampler_sha256")] string SamplerSha256,
    [property: JsonPropertyName("gate_id")] string GateId,
    [property: JsonPropertyName("gate_sha256")] string GateSha256);

public static class CloudPageEvidenceReaderIdentityDigest
{
    /// <summary>
    /// Serializes with the shared ProtocolValidation.Json options, hashes the UTF-8 bytes and
    /// returns 64 lowercase hex characters (32 bytes, two characters each). Editing those options
    /// also changes the result.
    /// </summary>
    public static string Compute(CloudPageEvidenceReaderIdentity identity) =>
        Convert.ToHexString(
                SHA256.HashData(JsonSerializer.SerializeToUtf8Bytes(identity, ProtocolValidation.Json)))
            .ToLowerInvariant();
}

public sealed record CloudPageEvidenceTableProposal(
    [property: JsonPropertyName("source_page_numbers")] IReadOnlyList<int> SourcePageNumbers,
    [property: JsonPropertyName("rows")] IReadOnlyList<CloudPageEvidenceTableRow> Rows);

/// <summary>
/// Each row always holds four cells, one per column, and each cell carries its own page and box.
/// </summary>
public sealed record CloudPageEvidenceTableRow(
    [property: JsonPropertyName("description")] CloudPageEvidenceTableCell Description,
    [property: JsonPropertyName("quantity")] CloudPageEvidenceTableCell Quantity,
    [property: JsonPropertyName("unit_price")] CloudPageEvidenceTableCell UnitPrice,
    [property: JsonPropertyName("amount")] CloudPageEvidenceTableCell Amount);

public sealed record CloudPageEvidenceTableCell(
    [property: JsonPropertyName("text")] string Text,
    [property: JsonPropertyName("page_number")] int PageNumber,
    [property: JsonPropertyName("box")] CloudPageRelativeRectangle Box,
    [property: JsonPropertyName("retained_word_ordinals")] IReadOnlyList<int> RetainedWordOrdinals);
