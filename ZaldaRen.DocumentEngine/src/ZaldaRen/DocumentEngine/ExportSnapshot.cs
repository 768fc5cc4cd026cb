/*
 * Immutable records capture one document export at a point in time: job, batch and document
 * identity, the document result, filing plan, PDF profile and name, plus optional storage,
 * retention, page assets, destination and generator versions. Files and Exception are left out of
 * JSON when null.
 */
using System.Text.Json.Serialization;
using ZaldaRen.CloudSemanticProtocol;

namespace ZaldaRen.DocumentEngine;

public sealed record ExportPageAsset(int PageNumber, long Bytes, string Sha256);
public sealed record ExportGeneratorSnapshot(string ZaldaRenVersion, string PdfBuilderVersion);

public sealed record ExportSnapshot(
    int SchemaVersion,
    string ExportId,
    string JobId,
    string JobName,
    int JobSchemaVersion,
    string BatchId,
    string DocumentId,
    string Trigger,
    DateTimeOffset FrozenAtUtc,
    JobDocumentTypeDefinition DocumentType,
    DocumentResult Document,
    FilingPlan FilingPlan,
    string PdfProfile,
    ExportName Name,
    string? LocalStoreRoot = null,
    string? DestinationRoot = null,
    int? RetentionDays = null,
    IReadOnlyList<ExportPageAsset>? PageAssets = null,
    ExportDestinationSnapshot? Destination = null,
    ExportGeneratorSnapshot? Generator = null,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] string? Files = null,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] ExportExceptionSnapshot? Exception = null)
{
    /// <summary>
    /// This is kept out of JSON because it is derived from Files: an exact, case-sensitive
    /// "pdf-only" gives true, while null or "PDF-Only" give false.
    /// </summary>
    [JsonIgnore]
    public bool PdfOnly => string.Equals(Files, "pdf-only", StringComparison.Ordinal);
}
