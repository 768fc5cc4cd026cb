namespace ZaldaRen.DocumentEngine;

internal sealed partial class DocumentPipeline
{
    /// <summary>A page's decoded barcodes and how long decoding took, queueing excluded.</summary>
    internal sealed record TimedBarcodes(IReadOnlyList<BarcodeResult> Barcodes, double ElapsedMilliseconds);
}
