/*
 * Declares the private immutable records the document store uses to freeze a batch for export.
 * They cover what is read for each document, the state kept for each document, a batch-level
 * envelope around those states, and the prepared name, page assets and occupied destination keys
 * for each document.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace ZaldaRen.DocumentEngine;

internal sealed partial class DocumentStore : IDisposable
{
    private sealed partial record FreezeReadSet
    {
    }

    /// <summary>
    /// Holds the same positional data as FreezeDocumentState plus the reserved name keys; Exception
    /// and Route are init-only, so they are set in an object initializer after construction.
    /// </summary>
    private sealed record FreezeDocumentRead(
        string DocumentId,
        JobDocumentTypeDefinition Schema,
        DocumentResult Document,
        FilingResult Filing,
        string NameRoot,
        string ReservationScope,
        IReadOnlySet<string> ReservedNameKeys)
    {
        public ExportExceptionSnapshot? Exception { get; init; }

        public ExportResolvedRoute Route { get; init; }
    }

    /// <summary>
    /// Exception defaults to null, so callers can omit it for a document with no exception
    /// snapshot.
    /// </summary>
    private sealed record FreezeDocumentState(
        string DocumentId,
        JobDocumentTypeDefinition Schema,
        DocumentResult Document,
        FilingResult Filing,
        string NameRoot,
        string ReservationScope,
        ExportExceptionSnapshot? Exception = null);

    /// <summary>
    /// Groups one batch's job, destination, document id lists, authorizations, per-document states
    /// and blockers; no parameter has a default, so every part must be supplied.
    /// </summary>
    private sealed record FreezeStateEnvelope(
        JobDefinition Job,
        ExportJobSettings Settings,
        JobDestinationBinding DestinationBinding,
        DestinationConnection DestinationConnection,
        string BatchId,
        ProcessResult Batch,
        IReadOnlyList<string> ActiveDocumentIds,
        IReadOnlyList<string> ReturnedForReviewDocumentIds,
        IReadOnlyList<ExportRouteAuthorization> Authorizations,
        IReadOnlyList<FreezeDocumentState> Documents,
        IReadOnlyList<string> Blockers);

    private sealed partial record PreparedFreezeDocument(
        string DocumentId,
        ExportName Name,
        IReadOnlyList<ExportPageAsset> PageAssets,
        IReadOnlySet<string> DestinationOccupiedKeys);
}
