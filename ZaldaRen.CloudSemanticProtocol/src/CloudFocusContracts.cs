/*
 * Defines the JSON contract records for a cloud semantic read request (the focus) and for the
 * reader configuration that answers it, plus a stable fingerprint of that configuration.
 * CloudReaderIdentityDigest serializes an identity with the shared ProtocolValidation.Json options
 * and hashes the resulting bytes, so the digest depends on the record's JSON form and on those
 * options.
 */
using System.Text.Json.Serialization;

namespace ZaldaRen.CloudSemanticProtocol;

/// <summary>
/// JSON names are the wire contract; renaming a property here breaks readers of existing payloads.
/// MaximumLineItemRows is nullable and always written, so null is sent explicitly rather than
/// dropped. The trailing parameters default to null or false, so a focus may name only its first
/// five.
/// </summary>
public sealed record CloudSemanticFocus(
    [property: JsonPropertyName("reader_variant")]
    CloudSemanticReaderVariant ReaderVariant,
    [property: JsonPropertyName("attempt")]
    int Attempt,
    [property: JsonPropertyName("selected_document_type")]
    string SelectedDocumentType,
    [property: JsonPropertyName("allowed_document_type_names")]
    IReadOnlyList<string> AllowedDocumentTypeNames,
    [property: JsonPropertyName("requested_field_names")]
    IReadOnlyList<string> RequestedFieldNames,
    [property: JsonPropertyName("requested_table_name")]
    string? RequestedTableName = null,
    [property: JsonPropertyName("retry_reason_code")]
    string? RetryReasonCode = null,
    [property: JsonPropertyName("document_type_is_known")]
    bool DocumentTypeIsKnown = false,
    [property: JsonPropertyName("force_configured_document_type")]
    bool ForceConfiguredDocumentType = false,
    [property: JsonPropertyName("suppress_fields")]
    bool SuppressFields = false,
    [property: JsonPropertyName("suppress_line_items")]
    bool SuppressLineItems = false,
    [property: JsonPropertyName("maximum_line_item_rows")]
    int? MaximumLineItemRows = null)
{
    /// <summary>
    /// Being init-only and outside the positional list, this is set with an object initializer or a
    /// with-expression, not the constructor. Unlike MaximumLineItemRows, it is left out of the JSON
    /// entirely when null.
    /// </summary>
    [JsonPropertyName("expected_row_ids")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public IReadOnlyList<string>? ExpectedRowIds { get; init; }
}

/// <summary>
/// No parameter has a default, so every member must be supplied. Its JSON form is exactly what the
/// digest hashes, so renaming or adding a property changes every computed digest.
/// </summary>
public sealed record CloudReaderIdentity(
    [property: JsonPropertyName("container_sha256")]
    string ContainerSha256,
    [property: JsonPropertyName("model_id")]
    string ModelId,
    [property: JsonPropertyName("model_sha256")]
    string ModelSha256,
    [property: JsonPropertyName("quantization")]
    string Quantization,
    [property: JsonPropertyName("runtime_id")]
    string RuntimeId,
    [property: JsonPropertyName("runtime_sha256")]
    string RuntimeSha256,
    [property: JsonPropertyName("prompt_id")]
    string PromptId,
    [property: JsonPropertyName("prompt_sha256")]
    string PromptSha256,
    [property: JsonPropertyName("grammar_id")]
    string GrammarId,
    [property: JsonPropertyName("grammar_sha256")]
    string GrammarSha256,
    [property: JsonPropertyName("schema_id")]
    string SchemaId,
    [property: JsonPropertyName("schema_sha256")]
    string SchemaSha256,
    [property: JsonPropertyName("sampler_id")]
    string SamplerId,
    [property: JsonPropertyName("seed")]
    int Seed,
    [property: JsonPropertyName("max_output_tokens")]
    int MaxOutputTokens,
    [property: JsonPropertyName("temperature")]
    double Temperature,
    [property: JsonPropertyName("answer_shaping_flags_sha256")]
    string AnswerShapingFlagsSha256);

public static class CloudReaderIdentityDigest
{
    /// <summary>
    /// Serializes to UTF-8 JSON, hashes with SHA-256, and lowercases the hex text, giving 64
    /// lowercase characters. Changing ProtocolValidation.Json changes the bytes and so the digest,
    /// even for an unchanged identity.
    /// </summary>
    public static string Compute(CloudReaderIdentity identity) =>
        Convert.ToHexString(
            System.Security.Cryptography.SHA256.HashData(
                System.Text.Json.JsonSerializer.SerializeToUtf8Bytes(
                    identity,
                    ProtocolValidation.Json))).ToLowerInvariant();
}
