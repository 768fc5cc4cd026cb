/*
 * Declares immutable records that System.Text.Json maps to snake_case JSON keys through
 * JsonPropertyName attributes. Span proposals nest in a proposal, which travels inside the payload
 * record with request, reader-identity and digest fields.
 */
using System.Text.Json.Serialization;

namespace ZaldaRen.CloudSemanticProtocol;

/// <summary>
/// Start and End are plain integers, and the record does not check their order or bounds.
/// Confidence is not checked against a range either.
/// </summary>
public sealed record CloudPageEvidenceSpanProposal(
    [property: JsonPropertyName("semantic_role")] string SemanticRole,
    [property: JsonPropertyName("text")] string Text,
    [property: JsonPropertyName("confidence")] double Confidence,
    [property: JsonPropertyName("page_number")] int PageNumber,
    [property: JsonPropertyName("start")] int Start,
    [property: JsonPropertyName("end")] int End);

/// <summary>
/// If a key is missing from the JSON, System.Text.Json passes the parameter's default. Table or
/// InvoiceNumberSpans can then arrive null even though their types are non-nullable.
/// </summary>
public sealed record CloudPageEvidenceProposal(
    [property: JsonPropertyName("table")] CloudPageEvidenceTableProposal Table,
    [property: JsonPropertyName("invoice_number_spans")] IReadOnlyList<CloudPageEvidenceSpanProposal> InvoiceNumberSpans);

/// <summary>
/// Record equality compares the list members by reference, so two payloads with equal but separate
/// SourceEvidence lists are not equal. ElapsedMilliseconds is the only value member allowed to be
/// null. IssuedUtc stays an unparsed string.
/// </summary>
public sealed record CloudPageEvidenceSignedPayload(
    [property: JsonPropertyName("type")] string Type,
    [property: JsonPropertyName("schema_version")] int SchemaVersion,
    [property: JsonPropertyName("privacy_contract_version")] string PrivacyContractVersion,
    [property: JsonPropertyName("outcome")] string Outcome,
    [property: JsonPropertyName("jti")] string Jti,
    [property: JsonPropertyName("request_id")] string RequestId,
    [property: JsonPropertyName("idempotency_key")] string IdempotencyKey,
    [property: JsonPropertyName("operation")] CloudPageEvidenceOperation Operation,
    [property: JsonPropertyName("evidence_digest")] string EvidenceDigest,
    [property: JsonPropertyName("evidence_revision")] string EvidenceRevision,
    [property: JsonPropertyName("configured_schema_digest")] string ConfiguredSchemaDigest,
    [property: JsonPropertyName("prepared_raster_recipe_id")] string PreparedRasterRecipeId,
    [property: JsonPropertyName("source_evidence")] IReadOnlyList<CloudPageEvidenceSourceIdentity> SourceEvidence,
    [property: JsonPropertyName("request_digest")] string RequestDigest,
    [property: JsonPropertyName("reader_identity_digest")] string ReaderIdentityDigest,
    [property: JsonPropertyName("reader_identity")] CloudPageEvidenceReaderIdentity ReaderIdentity,
    [property: JsonPropertyName("proposal")] CloudPageEvidenceProposal Proposal,
    [property: JsonPropertyName("elapsed_milliseconds")] double? ElapsedMilliseconds,
    [property: JsonPropertyName("fencing_token")] long FencingToken,
    [property: JsonPropertyName("issued_utc")] string IssuedUtc);
