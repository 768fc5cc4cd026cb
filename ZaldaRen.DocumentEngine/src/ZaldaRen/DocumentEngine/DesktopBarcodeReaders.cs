using Dravobex.Selmetec.BarVision;
using Dravobex.Selmetec.BarVision.Drawing;
using Dravobex.Selmetec.BarVision.ZBar;

namespace ZaldaRen.DocumentEngine;

/// <summary>
/// The desktop's barcode engines and the two readers the decode worker asks: the separator reader,
/// quick and limited to the symbologies separator sheets carry, for every page; and the full
/// reader, every symbology with the thorough scan, for pages read thoroughly.
/// </summary>
internal static class DesktopBarcodeReaders
{
    private static readonly BarcodeSymbology[] SeparatorSymbologies =
        [BarcodeSymbology.Code128, BarcodeSymbology.Code39, BarcodeSymbology.QR, BarcodeSymbology.DataMatrix];

    /// <summary>
    /// Registers the image codecs and the decoding engines, once per process, and names the
    /// engines that are registered: none when the decoder's files are missing. GDI+ reads the page
    /// images (TIFF, BMP, JPEG, GIF, PNG).
    /// </summary>
    internal static IReadOnlyList<string> RegisterBarcodeEngines()
    {
        SystemDrawingImageCodec.Register();
        try
        {
            ZBarEngine.Register();
        }
        catch (Exception missing) when (missing is FileNotFoundException || missing.InnerException is FileNotFoundException)
        {
            // The decoder's assembly is not beside the engine: no engine, which the caller reports.
        }
        return BarcodeEngines.Names;
    }

    internal static BarVisionReader CreateSeparatorBarcodeReader()
        => new(new BarVisionReaderOptions { Symbologies = SeparatorSymbologies });

    internal static BarVisionReader CreateFullBarcodeReader()
        => new(new BarVisionReaderOptions { Thorough = true });
}
