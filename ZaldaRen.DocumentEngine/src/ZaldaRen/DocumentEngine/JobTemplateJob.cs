/*
 * Immutable record of a job's settings, review bars and document types; the JSON attribute only
 * affects DateOrder.
 */
using System.Text.Json.Serialization;

namespace ZaldaRen.DocumentEngine;

public sealed record JobTemplateJob(
    string Name,
    string? Description,
    string Accent,
    string BootstrapMode,
    string Status,
    string SeparationMode,
    string? SeparationBarcodeText,
    JobTemplateReviewBars ReviewBars,
    IReadOnlyList<JobTemplateDocumentType> DocumentTypes,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] string? DateOrder = null);
