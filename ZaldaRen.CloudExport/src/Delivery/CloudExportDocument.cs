using System;
using System.Collections.Generic;

namespace ZaldaRen.CloudExport.Delivery;


/// <summary>The document's fields in this job's own order, resolved to each field's capture type and template name — what the repository asks a destination to read.</summary>
/// <param name="ValuesEmbedded">Whether the PDF already carries these values — true when its table of contents is attached, which is what the follow-up exports mean by Metadata: the values are placed into the Document Information dictionary as letters, and a repository copy of them is a second copy to keep in step. The per-letters PDFs do not attach it, because no one table of contents describes more than one of them (ExportMetadata).</param>
public sealed record CloudExportDocument(
    string ExportId,
    string DocumentType,
    IReadOnlyList<string> Folders,
    string BaseName,
    byte[] Pdf,
    bool PdfA,
    DateTimeOffset FrozenUtc,
    IReadOnlyList<KeyValuePair<string, string>> Fields,
    bool ValuesEmbedded = false);
