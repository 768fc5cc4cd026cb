/*
 * Maps the public export request onto internal wire records for System.Text.Json, turning each
 * typed value and each line-item cell into a field id, a type string and a value.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace ZaldaRen.DocumentEngine;

internal sealed record ExportWireRequest(
    string InstallationId,
    string ExportId,
    string CatalogId,
    string DocumentTypeId,
    string DeliverySchemaRevision,
    IReadOnlyList<ExportWireValue> Values,
    IReadOnlyList<ExportWireRow> LineItems,
    string SourceFilename,
    string PdfProfile,
    long ByteLength,
    int PageCount,
    string Sha256)
{
    internal static ExportWireRequest From(ContentCentralDocumentExportRequest request)
    {
        return new ExportWireRequest(
            request.InstallationId,
            request.ExportId,
            request.CatalogId,
            request.DocumentTypeId,
            request.DeliverySchemaRevision,
            request.Values.Select(ExportWireValue.From).ToList(),
            request.LineItems.Select(row => new ExportWireRow(row.Cells.Select(ExportWireValue.From).ToList())).ToList(),
            request.SourceFilename,
            request.PdfProfile,
            request.ByteLength,
            request.PageCount,
            request.Sha256);
    }
}

internal sealed record ExportWireRow(IReadOnlyList<ExportWireValue> Cells);

/// <summary>
/// The Never condition always writes Value, even when it is null, whatever the serializer-wide
/// ignore setting.
/// </summary>
internal sealed record ExportWireValue(string FieldId, string ValueType, [property: JsonIgnore(Condition = JsonIgnoreCondition.Never)] object? Value)
{
    internal static ExportWireValue From(ContentCentralTypedValue value)
    {
        // A null value replaces the declared type with "null", so the wire type matches the
        // missing value.
        return value.Value is null
            ? new ExportWireValue(value.FieldId, "null", null)
            : new ExportWireValue(value.FieldId, value.ValueType, value.Value);
    }
}
