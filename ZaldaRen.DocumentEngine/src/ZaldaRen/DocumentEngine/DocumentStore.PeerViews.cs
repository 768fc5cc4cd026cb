using System.Security.Cryptography;
using ZaldaRen.SemanticReader;
using Microsoft.Data.Sqlite;

namespace ZaldaRen.DocumentEngine;

/// <summary>
/// Training and extraction state continuity across engine sessions.
/// Training state lives in <b>per-type SQLite files</b> (<see cref="GetTrainingDb"/>);
/// <see cref="Load"/>/<see cref="Save"/> are legacy JSON readers kept for migration.
/// One-time commands and the session wizard use the per-DocumentType
/// training store (<c>C:\ProgramData\ZaldaRen\documents\training.db</c>);
/// the daemon uses a per-Job store under
/// <c>ProgramData\ZaldaRen\jobs\{jobId}\</c>.
///
/// Two-pass architecture:
///  • TEACH  — one-time, sequential. Segment, read fields per segment type,
///             label segments as parent/child, record defaults. Takes as
///             long as it takes. Output: the per-Job design that defines the
///             document types for this job.
///  • RUN    — continuous, parallel. Any document dropped in the watched
///             directory is segmented and classified by that job's types, then
///             extracted. Each stage is a small fast loop. Store intermediate
///             state keyed by document id: pages, segments, classification,
///             fields, exceptions. Get FieldAggregator to anchor each field against
///             neighbouring pages. Every NAPS2-scanned document in flight is
///             an asset.
///
/// Teaching is human legwork against recorded material — not an LLM giving
/// orders, not DocumentFinisher scripts.
/// </summary>
internal sealed partial class DocumentStore : IDisposable
{
    /// <summary>
    /// One corpus document (<c>type documents</c>, <c>*.jsonl</c>
    /// line) read with its text bytes, so
    /// <see cref="SegmentBoundarySearcher.AutoLabel"/> can embed it locally.
    /// Reads every line with a document body (from
    /// <c>documentType documents</c>) so backfill of old corpora still works;
    /// writes go to the per-type file per <see cref="CorpusStore"/>.
    /// </summary>
    private sealed partial record PeerCorpusEntry;

    /// <summary>
    /// The page-index/field subset of a <see cref="PeerCorpusEntry"/> for
    /// pointing the hot set runtime at the right neighbour. The hot set
    /// keeps pages <i>alone</i> (no Text), so the page texts get one cheap
    /// file read here.
    /// </summary>
    private sealed record PeerDocumentView(
        string Id,
        string DocumentType,
        IReadOnlyList<FieldResult> Fields,
        IReadOnlyList<PeerPageView> Pages,
        bool ConfirmedAsWhole,
        bool NeedsReview,
        /// <summary>The corpus record's #18 <c>DocumentTypeId</c> (null on old resident entries).</summary>
        string? DocumentTypeId = null);

    /// <summary>
    /// Only the page text is kept here; each page's index is its position in the Pages list of
    /// PeerDocumentView, since this record carries no index of its own, so the order of that list
    /// has to match the document's page order.
    /// </summary>
    private sealed record PeerPageView(string Text);

    /// <summary>
    /// A table that carries the (document type, field) pairs —
    /// the only tables the type-reference scrub knows about.
    /// </summary>
    /// <param name="TypeColumn">
    /// For a tuple-PRIMARY-KEY table, the earlier key column that
    /// must ride along on a merge, IN KEY ORDER
    /// (<c>type</c>). For a per-type table (its type IS the file) <c>null</c>
    /// (no column needed).
    /// </param>
    /// <param name="Extra">
    /// Tuple-key columns that are not the document type or the
    /// field name AND are not one of the two copies' own ids (which
    /// the scrub omits; <c>jobStepId</c>
    /// here, the designer's step scope; how SystemTables flows through
    /// the engine).
    /// Leading comma, e.g. <c>", jobStepId"</c>; <c>""</c> when none.
    /// </param>
    private sealed record FieldKeyedTable(
        string Table, FieldKeyScope Scope,
        string? TypeColumn = null, string Extra = "");

    /// <summary>
    /// One row of <see cref="JobSaver.ObservedFieldMoves"/>; merged
    /// additively into the <see cref="DocumentInspector"/>'s sqlite
    /// <c>moves</c> table. The destination
    /// type's NEW definition text is what the row stores (→ the
    /// <c>toDefinition</c> column of a field-moves Import batch);
    /// <c>NewFieldId</c> is <c>non-null</c> exactly when the
    /// batch mints a new field row (the field-moves Import <c>newFieldId</c>
    /// column; its presence is what makes the batch #72-eligible).
    /// </summary>
    private sealed record FieldMove(
        FieldMoveKind Kind,
        JobDocumentTypeDefinition Before,
        string TypeNameNow,
        string FieldId,
        string From,
        string To,
        string? NewFieldId = null);

    /// <summary>
    /// One per (type, field) decision
    /// (<c>type rule reports</c>); <c>SearchedAt</c> is the
    /// content timestamp read from the design's own document version comments
    /// (<c>jobs designdocs</c>, the row with the highest
    /// Version_Date; editing the design cannot move the anchor).
    /// </summary>
    internal sealed record FieldRuleDecision(
        string DocumentType, string Field, bool InForce, string SearchedAt,
        RuleSearchReport Report);

    /// <summary>
    /// Backtest of a type's anchor-less field rules against
    /// what the daemon extracted (<see cref="TrainAgreement"/>).
    /// </summary>
    internal sealed partial record TrainAgreementResult(
        int Answers, int Right,
        IReadOnlyList<(SearchExample Example, string Kind)> Against,
        int Declined);
}
