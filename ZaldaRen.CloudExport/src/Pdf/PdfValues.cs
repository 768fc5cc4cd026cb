/*
 * Immutable record bundling the values for a PDF export: title, ordered key/value fields, creation
 * time, a PdfA flag and optional extras.
 */
using System;
using System.Collections.Generic;

namespace ZaldaRen.CloudExport.Pdf;

/// <summary>
/// When omitted, Properties and Tables are null rather than empty lists, and Producer falls back to
/// "ZaldaRen".
/// </summary>
public sealed record PdfValues(
    string Title,
    string? DocumentType,
    IReadOnlyList<KeyValuePair<string, string?>> Fields,
    DateTimeOffset Created,
    bool PdfA,
    string Producer = "ZaldaRen",
    IReadOnlyList<KeyValuePair<string, string?>>? Properties = null,
    IReadOnlyList<KeyValuePair<string, string?>>? Tables = null);
