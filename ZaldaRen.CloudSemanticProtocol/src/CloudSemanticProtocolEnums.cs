/*
 * Protocol enums, each tied by attribute to its own JSON converter, so their JSON form is whatever
 * that converter reads and writes rather than the default numeric value.
 */
using System.Text.Json.Serialization;

namespace ZaldaRen.CloudSemanticProtocol;

[JsonConverter(typeof(CloudEvidenceRenderingJsonConverter))]
public enum CloudEvidenceRendering
{
    OcrText,
    SpatialRows
}

[JsonConverter(typeof(CloudPageEvidenceOperationJsonConverter))]
public enum CloudPageEvidenceOperation
{
    AnalyzeTableStructure,
    FindInvoiceNumberSpans
}

[JsonConverter(typeof(CloudPageImageEncodingJsonConverter))]
public enum CloudPageImageEncoding
{
    /// <summary>
    /// Png is the only member, so an image encoding has exactly one legal value.
    /// </summary>
    Png
}

[JsonConverter(typeof(CloudPageRegionKindJsonConverter))]
public enum CloudPageRegionKind
{
    PreparedPage,
    TableCrop
}

[JsonConverter(typeof(CloudSemanticOperationJsonConverter))]
public enum CloudSemanticOperation
{
    ClassifyOpen,
    ClassifyAmong,
    DiscoverFields,
    UnderstandConfiguredDocument,
    ExtractConfiguredScalars,
    ExtractLineItems,
    RetryFocusedLineItems,
    ExtractLineItemDescriptions,
    SetupStep,
    ReviewDocument
}
