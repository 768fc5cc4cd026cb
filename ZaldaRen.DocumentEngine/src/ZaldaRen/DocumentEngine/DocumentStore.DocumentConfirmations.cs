using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.Data.Sqlite;

namespace ZaldaRen.DocumentEngine;

internal sealed partial class DocumentStore
{
    /// <summary>One rendered page's asset: page number, byte count and the asset's SHA-256.</summary>
    private sealed record DocumentConfirmationPageAsset(int PageNumber, long Bytes, string Sha256);

    /// <summary>One confirmation revision: schema version, review policy, document type,
    /// document result and the page assets belonging to it.</summary>
    private sealed record DocumentConfirmationRevision(
        int JobSchemaVersion,
        JsonNode ReviewPolicy,
        JobDocumentTypeDefinition DocumentType,
        DocumentResult Document,
        IReadOnlyList<DocumentConfirmationPageAsset> PageAssets);

    /// <summary>The Job plus its stored document results, read as a confirmation candidate.</summary>
    private sealed partial record ConfirmationCandidateRead(JobDefinition Job, IReadOnlyList<DocumentResult> Documents);
}
