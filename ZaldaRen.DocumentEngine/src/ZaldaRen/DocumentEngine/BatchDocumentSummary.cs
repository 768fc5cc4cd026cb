using System.Collections.Generic;

namespace ZaldaRen.DocumentEngine;

/// <summary>
/// Compact, ordinal-stamped index row for one stored document.
/// Carries everything Load Batch and mode menus need without
/// loading the full document payload.
/// </summary>
/// <param name="Id">Durable per-document id (e.g. "d001").</param>
/// <param name="Position">1-based reading-order index.</param>
/// <param name="SourceName">Original source label, if known.</param>
/// <param name="DocumentType">Human-readable type label, or null/Unknown.</param>
/// <param name="DocumentTypeId">Accepted type id, when any.</param>
/// <param name="DocumentTypeSchemaVersion">Accepted schema version; 0 when none.</param>
/// <param name="FieldContractSignature">Accepted-type request signature.</param>
/// <param name="DocumentTypeConfidence">Classification confidence [0,1].</param>
/// <param name="DocumentTypeVerified">True when memory or a teacher pinned the type.</param>
/// <param name="NeedsReview">True when under-read or flagged by validation.</param>
/// <param name="Ready">True when the document can progress without teaching.</param>
/// <param name="LineItemCount">Current reader line-item row count.</param>
/// <param name="ValidationErrorCount">Current error-severity validation finding count.</param>
/// <param name="Pages">Per-page classification rows in the document's range.</param>
/// <param name="NeedsTeaching">True when the document still needs teaching.</param>
public sealed record BatchDocumentSummary(
    string Id,
    int Position,
    string SourceName,
    string DocumentType,
    string DocumentTypeId,
    int DocumentTypeSchemaVersion,
    string FieldContractSignature,
    double DocumentTypeConfidence,
    bool DocumentTypeVerified,
    bool NeedsReview,
    bool Ready,
    int LineItemCount,
    int ValidationErrorCount,
    IReadOnlyList<BatchPageSummary> Pages,
    bool NeedsTeaching = false);

/// <summary>
/// Paged window over the live Load Batch output: the file-wide
/// overview counts plus a bounded slice of the ordered document
/// summaries (ARCH-1). The window is what surfaces ship to the
/// foreground app; the overview always rolls up across EVERY stored
/// document, not just the window.
/// </summary>
/// <param name="Overview">File-wide counts and bookkeeping.</param>
/// <param name="Offset">0-based index of the first document in the window.</param>
/// <param name="Limit">Requested window size.</param>
/// <param name="Documents">The ordered slice of document summaries.</param>
public sealed record BatchDocumentWindow(
    BatchWorkspaceOverview Overview,
    int Offset,
    int Limit,
    IReadOnlyList<BatchDocumentSummary> Documents);

/// <summary>
/// Full current batch state after an edit-layer card/range mutation:
/// the refreshed overview, full index, and the documents the mutation
/// removed (their interpretations are stale).
/// </summary>
/// <param name="LookalikesAdded">Tiny lookalike documents extracted; 0 for merge/edit-only.</param>
/// <param name="QuestionsChanged">Mutation point and surrounding question ids, stamped by the worker that owns the resolution plan.</param>
public sealed record BatchBoundaryMutationResult(
    BatchWorkspaceOverview Overview,
    IReadOnlyList<BatchDocumentIndexItem> Index,
    IReadOnlyList<string> RemovedDocumentIds,
    IReadOnlyList<DocumentResult> Documents,
    int LookalikesAdded = 0,
    IReadOnlyList<string> QuestionsChanged = null);
