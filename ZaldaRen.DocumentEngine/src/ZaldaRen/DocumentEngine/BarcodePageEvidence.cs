namespace ZaldaRen.DocumentEngine;

/// <summary>A barcode read on a page, with the number of the page it was read on.</summary>
internal sealed record BarcodePageEvidence(int PageNumber, BarcodeResult Barcode);
