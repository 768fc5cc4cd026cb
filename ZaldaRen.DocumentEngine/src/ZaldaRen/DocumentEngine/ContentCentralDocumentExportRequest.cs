/*
 * Holds one document's export: typed field values, line-item rows, and the source file's name, PDF
 * profile, byte length, page count and SHA-256.
 */
namespace ZaldaRen.DocumentEngine;

public sealed record ContentCentralDocumentExportRequest(
    string InstallationId,
    string ExportId,
    string CatalogId,
    string DocumentTypeId,
    string DeliverySchemaRevision,
    IReadOnlyList<ContentCentralTypedValue> Values,
    IReadOnlyList<ContentCentralLineItemRow> LineItems,
    string SourceFilename,
    string PdfProfile,
    long ByteLength,
    int PageCount,
    string Sha256);
