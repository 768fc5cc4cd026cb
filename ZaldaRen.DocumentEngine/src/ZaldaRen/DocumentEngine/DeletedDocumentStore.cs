namespace ZaldaRen.DocumentEngine;

using System;
using System.Collections.Generic;

/// <summary>Why a document asked to be deleted was not.</summary>
public sealed record DocumentDeletionRefusal(string DocumentId, string Reason);

/// <summary>What one deletion asked of the store.</summary>
public sealed record DocumentDeletionResult(
    IReadOnlyList<string> Done,
    IReadOnlyList<DocumentDeletionRefusal> Refused);

/// <summary>A page of a deleted document, as the store lists it.</summary>
public sealed record DeletedDocumentPage(
    int Number, string PreviewPath, int SourcePageNumber);

/// <summary>What the store keeps of a document someone deleted, and why: the job and
/// batch it came from, its kind, its pages, when and by whom it was deleted.</summary>
public sealed record DeletedDocument(
    string JobId,
    string BatchId,
    string DocumentId,
    string SourceName,
    string DocumentType,
    int PageCount,
    IReadOnlyList<DeletedDocumentPage> Pages,
    DateTimeOffset DeletedAtUtc,
    string DeletedBy,
    // What the deletion taught, or null when it taught nothing.
    string? Teaches,
    // The kind's name, when there is one.
    string? KindName,
    // The shape's own id, for a shape that has one.
    string? ShapeId,
    string ReasonText)
{
    /// <summary>True when the document was deleted as learned junk rather than
    /// by a person.</summary>
    public bool Automatic => DeletedBy == "learned-junk";
}

/// <summary>One page of deleted documents, and how many there are in all.</summary>
public sealed record DeletedDocumentList(
    IReadOnlyList<DeletedDocument> Documents, int Offset, int Limit, int Total);
