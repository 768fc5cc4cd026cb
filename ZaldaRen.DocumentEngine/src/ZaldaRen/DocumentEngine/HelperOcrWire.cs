namespace ZaldaRen.DocumentEngine;

/// <summary>
/// Helper page-OCR ask. The coordinator sends one page image, base64-encoded,
/// and gets back the per-page OCR output as a <see cref="PageResult"/>.
/// </summary>
internal sealed record HelperOcrRequest(
    string UnitId,
    int PageNumber,
    string ImageBase64,
    bool WantBarcodes);

/// <summary>
/// Ok says which of Page or Error to read; UnitId lets the caller match the answer to its page
/// request.
/// </summary>
internal sealed record HelperOcrResponse(
    bool Ok,
    string? UnitId = null,
    PageResult? Page = null,
    HelperExtractError? Error = null);
