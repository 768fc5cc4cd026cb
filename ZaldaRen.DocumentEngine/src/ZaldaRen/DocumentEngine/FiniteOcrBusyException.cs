namespace ZaldaRen.DocumentEngine;

/// <summary>
/// The semantic reader may not start while finite OCR holds its device; the start is refused
/// rather than queued, and a warm-up that meets it simply ends.
/// </summary>
internal sealed class FiniteOcrBusyException()
    : InvalidOperationException("Finite OCR holds the semantic reader's device; the reader starts again after it.");
