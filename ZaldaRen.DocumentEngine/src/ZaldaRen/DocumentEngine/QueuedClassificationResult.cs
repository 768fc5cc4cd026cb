namespace ZaldaRen.DocumentEngine;

/// <summary>
/// The answer to a journalled capture's preparation: its acquisition, the OCR profile it was
/// prepared with, whether preparation rolls beside reading, and how many readers classify it.
/// </summary>
public sealed record QueuedClassificationResult(string AcquisitionId, string OcrProfile, bool Rolling, int ClassificationReaders);
