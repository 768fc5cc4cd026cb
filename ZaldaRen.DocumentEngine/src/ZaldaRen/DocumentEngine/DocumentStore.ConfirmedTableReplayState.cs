/*
 * Declares data shapes nested in the document store, with no logic of their own: payloads that
 * pair a document id with line-item rows, a job, batch and document key, a replay result of rows
 * per document plus held ids, a validity flag over a row list, and layout evidence records of a
 * document type with its fields.
 */
using System.Buffers;
using System.Buffers.Binary;
using System.IO.Compression;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text.Json;
using Microsoft.Data.Sqlite;

namespace ZaldaRen.DocumentEngine;

internal sealed partial class DocumentStore : IDisposable
{
    private sealed partial record RawStoredLayoutIndex
    {
    }

    private sealed record VerifiedRowsPayload(
        string DocumentId,
        IReadOnlyList<LineItemRow> Rows);

    private sealed record LineItemRowMutationPayload(
        string DocumentId,
        LineItemRow Row);

    /// <summary>
    /// Record equality compares all three ids by value, so equal keys hash alike and can serve as
    /// dictionary keys.
    /// </summary>
    private sealed record ConfirmedTableReplayKey(
        string JobId,
        string BatchId,
        string DocumentId);

    internal sealed record ConfirmedTableTruthReplay(
        Dictionary<string, IReadOnlyList<LineItemRow>> RowsByDocument,
        HashSet<string> HeldDocumentIds);

    private sealed class ConfirmedTableReplayState
    {
        /// <summary>
        /// Stores the given list reference itself, so later edits by the caller show up in Rows.
        /// </summary>
        public ConfirmedTableReplayState(bool valid, List<LineItemRow> rows)
        {
            Valid = valid;
            Rows = rows;
        }

        /// <summary>
        /// Valid can be changed after construction, while Rows stays bound to the same list object.
        /// </summary>
        public bool Valid { get; set; }
        public List<LineItemRow> Rows { get; }
    }

    internal sealed record LayoutEvidenceDocument(
        string DocumentTypeId,
        IReadOnlyList<FieldResult> Fields,
        object? Whole = null);

    private sealed record LayoutEvidenceFieldRead(
        string Name,
        string Value,
        int EvidencePageNumber = 1,
        IReadOnlyList<int>? EvidenceLineIndexes = null,
        string? CanonicalValue = null,
        bool Verified = false,
        string? FieldId = null,
        string? FieldKind = null);

    private sealed record LayoutEvidenceDocumentRead(
        string DocumentTypeId,
        IReadOnlyList<LayoutEvidenceFieldRead> Fields);
}
