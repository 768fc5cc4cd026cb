namespace ZaldaRen.DocumentEngine;

/// <summary>
/// The Enhanced OCR worker's identity for one page: the profile, the reader and preprocessing
/// revisions, the detection and recognition models, runtime and OCR versions, the device, the
/// model assets' digests (Det, Rec, Cls) and the execution providers per component (det, cls, rec).
/// </summary>
internal sealed record EnhancedOcrEngine(
    string Profile,
    string ReaderRevision,
    string PreprocessingRevision,
    string DetectionModel,
    string RecognitionModel,
    string RuntimeVersion,
    string OcrVersion,
    string Device,
    IReadOnlyDictionary<string, string> AssetSha256,
    IReadOnlyDictionary<string, IReadOnlyList<string>> Providers);

/// <summary>One source's reading of a text region: the text, its confidence, the source layer
/// (original, normalized-red or red-stamp) and the region's four corner points in page pixels.</summary>
internal sealed record EnhancedOcrReading(
    string Text,
    double Confidence,
    string Source,
    IReadOnlyList<IReadOnlyList<double>> Polygon);

/// <summary>The readings of one text region across sources; Conflicting when they disagree on the text.</summary>
internal sealed record EnhancedOcrGroup(bool Conflicting, IReadOnlyList<EnhancedOcrReading> Readings);
