using System.Security.Cryptography;
using System.Text.Json;
using Microsoft.Data.Sqlite;

namespace ZaldaRen.DocumentEngine;

/// <summary>
/// SQLite persistence for document work: jobs/cases/batches wrap the generic setup-reasoning
/// substrate (Job/Interview/Evidence/Judgement/Plan as documents/interview/nodes/judgements/plans);
/// annotations, pages, layouts, contracts, exports and service are this engine's own artifacts.
///
/// Page-image policy (decision, not deferral): rasters are NEVER stored as BLOBs. An image, an
/// interview attachment or an export is either an embedded runtime asset (shipped with the app)
/// or a file on disk referenced by path/stream; only small intentional thumbnails live in SQLite.
/// Any page/image work that needs pixels resolves the on-disk asset first and hands it to the
/// reading engine / camera scanner code as a path — they stream/seek rasters, never copy the
/// bytes into the DB. Rejects/duplicates therefore reference an original (or, for an uploaded
/// raster, its materialized on-disk file), never duplicated pixels. The DB holds metadata only.
/// No Dapper/EF Core.
/// </summary>
internal sealed partial class DocumentStore : IDisposable
{
    /// <summary>
    /// One suggestion before it is saved. Payload and evidence are already serialized, so the
    /// stored text is exactly what reviewers approve.
    /// </summary>
    private sealed record SuggestionCandidate(
        JobSuggestion Suggestion,
        string JobId,
        string TargetTypeId,
        string? TargetFieldId,
        string PayloadJson,
        string EvidenceJson);

    /// <summary>
    /// ValuePrefix is null when the proposal does not restrict barcode values by prefix.
    /// </summary>
    private sealed record BarcodeFieldSuggestionPayload(string TypeId, string FieldId, string Symbology, string? ValuePrefix);

    // Phase 3D.1 — payload for a new-field suggestion: an applied patch inserts a field into
    // the submitted type's catalog from the proposal's own captured mapping (anchor + cascade
    // + sample value). It never invents a mapping the evidence did not already demonstrate —
    // SampleValues/MemberDocumentIds carry the provenance.
    private sealed record NewFieldSuggestionPayload(
        string TypeId,
        string ProposedName,
        string ValueKind,
        string MapStrategy,
        string? MapAnchor,
        int ValueLineCount,
        IReadOnlyList<string> SampleValues,
        IReadOnlyList<string> MemberDocumentIds);

    /// <summary>
    /// Same optional prefix rule as the barcode field payload, applied to the barcode that marks a
    /// document boundary.
    /// </summary>
    private sealed record BoundaryBarcodeSuggestionPayload(string Symbology, string? ValuePrefix);
    /// <summary>
    /// PageCount is the number of pages the separator sheet spans.
    /// </summary>
    private sealed record SeparatorSheetSuggestionPayload(int PageCount);
    /// <summary>
    /// Opening profile proposal. With the ignore conditions, false and null members are left out of
    /// the JSON, so a payload that uses none of them serializes the same as one written before they
    /// existed.
    /// </summary>
    private sealed record BoundaryOpeningSuggestionPayload(
        string ProfileId,
        IReadOnlyList<string> OpeningTerms,
        int SupportCount,
        // Sprint 22 honest-ambiguity: the proposed profile starts ONLY on a recurring
        // first-page/opening marker, so the auditable payload must say exactly where it may
        // start (and never start mid-document). Default false = page-anywhere-supported.
        [property: System.Text.Json.Serialization.JsonIgnore(Condition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingDefault)]
        bool StartsOnlyOnOpenings = false,
        // Sprint 20 composite proposals: when a fragment belongs to a user-confirmed phrase
        // lesson, the promoted ContinuationProfile carries that single-anchor lesson's id and
        // its copy-key label, so provenance reads as one lesson — not only the component
        // profiles. Owned as plain JSON metadata (not model hydration state), so the
        // revision-hashed EvidenceJson is byte-identical whether or not a surface reads it
        // back: approval parity per persistence surface holds.
        [property: System.Text.Json.Serialization.JsonIgnore(Condition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull)]
        string? LessonId = null,
        [property: System.Text.Json.Serialization.JsonIgnore(Condition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull)]
        string? CopyKeyLabel = null);

    /// <summary>
    /// Continuation profile proposal: the terms that mark a page as continuing the previous
    /// document, with how many examples supported them. Pair and SharedIdentifier are optional
    /// evidence and may both be null; when null they are left out of the JSON.
    /// </summary>
    private sealed record BoundaryContinuationSuggestionPayload(
        string ProfileId,
        IReadOnlyList<string> ContinuationTerms,
        int SupportCount,
        BoundaryContinuationPair? Pair = null,
        BoundaryContinuationPair? SharedIdentifier = null) {
        /// <summary>
        /// Re-declaring this positional parameter as an init property means the serializer and
        /// with-expressions treat it as a settable member. The default stays the constructor
        /// argument, so a payload built without a pair keeps Pair and SharedIdentifier null.
        /// </summary>
        public int SupportCount { get; init; } = SupportCount;
        [System.Text.Json.Serialization.JsonIgnore(Condition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull)]
        public BoundaryContinuationPair? Pair { get; init; } = Pair;
        [System.Text.Json.Serialization.JsonIgnore(Condition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull)]
        public BoundaryContinuationPair? SharedIdentifier { get; init; } = SharedIdentifier;
    }
}
