using System.Text.Json.Serialization;

namespace ZaldaRen.CloudSemanticProtocol;

/// <summary>
/// A configured document type as sent to a reader. The wire names and their order are the exact
/// shape CloudSemanticCanonicalJson and CloudPageEvidenceCanonicalJson check, and the order feeds
/// every schema digest.
/// </summary>
public sealed record CloudDocumentType(
    [property: JsonPropertyName("name")] string Name,
    [property: JsonPropertyName("description")] string? Description,
    [property: JsonPropertyName("fields")] IReadOnlyList<CloudField> Fields);

public sealed record CloudField(
    [property: JsonPropertyName("name")] string Name,
    [property: JsonPropertyName("kind")] string Kind,
    [property: JsonPropertyName("required")] bool Required,
    [property: JsonPropertyName("read_text")] bool ReadText,
    [property: JsonPropertyName("read_barcode")] bool ReadBarcode,
    [property: JsonPropertyName("multiple")] bool Multiple,
    [property: JsonPropertyName("description")] string? Description,
    [property: JsonPropertyName("reading_instruction")] string? ReadingInstruction,
    [property: JsonPropertyName("barcode_symbology")] string? BarcodeSymbology,
    [property: JsonPropertyName("barcode_value_prefix")] string? BarcodeValuePrefix,
    [property: JsonPropertyName("value_pattern")] string? ValuePattern,
    [property: JsonPropertyName("format_example")] string? FormatExample,
    [property: JsonPropertyName("table_columns")] IReadOnlyList<CloudTableColumn> TableColumns);

public sealed record CloudTableColumn(
    [property: JsonPropertyName("name")] string Name,
    [property: JsonPropertyName("data_type")] string DataType,
    [property: JsonPropertyName("description")] string? Description = null);

/// <summary>
/// One OCR line; the box is a fraction of the page, as ProtocolValidation checks it.
/// </summary>
public sealed record CloudEvidenceLine(
    [property: JsonPropertyName("line_number")] int LineNumber,
    [property: JsonPropertyName("text")] string Text,
    [property: JsonPropertyName("left")] double Left,
    [property: JsonPropertyName("top")] double Top,
    [property: JsonPropertyName("width")] double Width,
    [property: JsonPropertyName("height")] double Height);

/// <summary>
/// A box given as fractions of the page or region, each in 0 to 1.
/// </summary>
public sealed record CloudPageRelativeRectangle(
    [property: JsonPropertyName("left")] double Left,
    [property: JsonPropertyName("top")] double Top,
    [property: JsonPropertyName("width")] double Width,
    [property: JsonPropertyName("height")] double Height);

/// <summary>
/// One image region with its OCR; the three SHA-256 values name the image bytes, the UTF-8 OCR
/// text and the serialized word list, as CloudPageEvidenceValidation recomputes them.
/// </summary>
public sealed record CloudPageEvidenceRegion(
    [property: JsonPropertyName("page_number")] int PageNumber,
    [property: JsonPropertyName("region_ordinal")] int RegionOrdinal,
    [property: JsonPropertyName("region_kind")] CloudPageRegionKind RegionKind,
    [property: JsonPropertyName("encoding")] CloudPageImageEncoding Encoding,
    [property: JsonPropertyName("image_base64")] string ImageBase64,
    [property: JsonPropertyName("image_byte_length")] int ImageByteLength,
    [property: JsonPropertyName("pixel_width")] int PixelWidth,
    [property: JsonPropertyName("pixel_height")] int PixelHeight,
    [property: JsonPropertyName("orientation_degrees")] int OrientationDegrees,
    [property: JsonPropertyName("crop")] CloudPageRelativeRectangle? Crop,
    [property: JsonPropertyName("image_sha256")] string ImageSha256,
    [property: JsonPropertyName("ocr_sha256")] string OcrSha256,
    [property: JsonPropertyName("geometry_sha256")] string GeometrySha256,
    [property: JsonPropertyName("ocr_text")] string OcrText,
    [property: JsonPropertyName("words")] IReadOnlyList<CloudPageEvidenceWord> Words);

public sealed record CloudPageEvidenceWord(
    [property: JsonPropertyName("word_ordinal")] int WordOrdinal,
    [property: JsonPropertyName("line_ordinal")] int LineOrdinal,
    [property: JsonPropertyName("text")] string Text,
    [property: JsonPropertyName("confidence")] double Confidence,
    [property: JsonPropertyName("left")] double Left,
    [property: JsonPropertyName("top")] double Top,
    [property: JsonPropertyName("width")] double Width,
    [property: JsonPropertyName("height")] double Height);
