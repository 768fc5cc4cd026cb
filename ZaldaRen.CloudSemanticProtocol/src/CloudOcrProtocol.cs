/*
 * Immutable records hold one page of OCR output (text, lines, words with boxes, orientation,
 * blank-page evidence, timing) and an outer payload that wraps the page with request identifiers,
 * digests, a fencing token and an issue time.
 */
using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace ZaldaRen.CloudSemanticProtocol;

public sealed record CloudOcrWord(
    string Text,
    double Confidence,
    int LineIndex,
    CloudOcrBox Box);

public sealed record CloudOcrBlankEvidence(
    int Components,
    double AreaFraction,
    int PunchHoles,
    double Paper);

/// <summary>
/// Record equality compares Lines and Words by list reference, so two pages with equal contents in
/// different list instances are not equal.
/// </summary>
public sealed record CloudOcrPage(
    string Text,
    double Confidence,
    IReadOnlyList<CloudOcrLine> Lines,
    IReadOnlyList<CloudOcrWord> Words,
    int OrientationDegrees,
    double OrientationConfidence,
    bool Blank,
    CloudOcrBlankEvidence BlankEvidence,
    double ElapsedMilliseconds);

/// <summary>
/// Only this record pins JSON names, so its fields stay snake_case under any naming policy, while
/// the nested page follows the serializer's default naming.
/// </summary>
public sealed record CloudOcrSignedPayload(
    [property: JsonPropertyName("type")] string Type,
    [property: JsonPropertyName("schema_version")] int SchemaVersion,
    [property: JsonPropertyName("privacy_contract_version")] string PrivacyContractVersion,
    [property: JsonPropertyName("request_id")] string RequestId,
    [property: JsonPropertyName("idempotency_key")] string IdempotencyKey,
    [property: JsonPropertyName("request_digest")] string RequestDigest,
    [property: JsonPropertyName("reader_identity_digest")] string ReaderIdentityDigest,
    [property: JsonPropertyName("fencing_token")] long FencingToken,
    [property: JsonPropertyName("issued_utc")] DateTimeOffset IssuedUtc,
    [property: JsonPropertyName("page")] CloudOcrPage Page);
