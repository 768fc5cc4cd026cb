using ZaldaRen.CloudSemanticProtocol;
using ZaldaRen.SemanticReader;

namespace ZaldaRen.DocumentEngine;

internal interface IBarcodeReader
{
    /// <summary>Names of the engines that contributed, for the evidence table.</summary>
    IReadOnlyList<string> Engines { get; }
    /// <summary>
    /// Decode every barcode on the page. <paramref name="thorough"/> asks for the slower scan.
    /// </summary>
    Task<IReadOnlyList<BarcodeResult>> DecodeAsync(string imagePath, bool thorough, CancellationToken cancellationToken);

    /// <summary>
    /// Readers that never restart anything can leave this at zero.
    /// </summary>
    int Restarts => 0;
}
