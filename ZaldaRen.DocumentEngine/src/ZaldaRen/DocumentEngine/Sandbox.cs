using System.Text.Json;
using SkiaSharp;

namespace ZaldaRen.DocumentEngine;

/// <summary>
/// One job for the separate process that reads barcodes from an image: which image, and
/// whether to read it thoroughly.
/// </summary>
internal sealed record SandboxRequest(string Id, string ImagePath, bool Thorough);

/// <summary>
/// What one job produced, in the result's own shape so the caller never converts the lists.
/// </summary>
internal sealed record SandboxResponse(string Id, bool Ok,
    List<BarcodeResult> Barcodes, string? Error);
