// Stands in for Dravobex.Selmetec.BarVision.ZBar (the maker's binding of the ZBar symbol decoder);
// the symbols are decoded by ZXing.Net, which is managed and loads on x86-64 and Arm64 alike.
using ZXing;
using ZXing.Common;

namespace Dravobex.Selmetec.BarVision.ZBar
{
    /// <summary>The symbol-decoding engine behind the readers.</summary>
    public sealed class ZBarEngine : IBarcodeEngine
    {
        private static readonly (BarcodeSymbology Symbology, BarcodeFormat Format, BarcodeConfidence Confidence)[] Formats =
        [
            (BarcodeSymbology.Code128, BarcodeFormat.CODE_128, BarcodeConfidence.High),
            (BarcodeSymbology.Code39, BarcodeFormat.CODE_39, BarcodeConfidence.Low),
            (BarcodeSymbology.Code93, BarcodeFormat.CODE_93, BarcodeConfidence.High),
            (BarcodeSymbology.Codabar, BarcodeFormat.CODABAR, BarcodeConfidence.Low),
            (BarcodeSymbology.Ean8, BarcodeFormat.EAN_8, BarcodeConfidence.Medium),
            (BarcodeSymbology.Ean13, BarcodeFormat.EAN_13, BarcodeConfidence.Medium),
            (BarcodeSymbology.UpcA, BarcodeFormat.UPC_A, BarcodeConfidence.Medium),
            (BarcodeSymbology.UpcE, BarcodeFormat.UPC_E, BarcodeConfidence.Medium),
            (BarcodeSymbology.Interleaved2of5, BarcodeFormat.ITF, BarcodeConfidence.Low),
            (BarcodeSymbology.QR, BarcodeFormat.QR_CODE, BarcodeConfidence.High),
            (BarcodeSymbology.DataMatrix, BarcodeFormat.DATA_MATRIX, BarcodeConfidence.High),
            (BarcodeSymbology.Pdf417, BarcodeFormat.PDF_417, BarcodeConfidence.High),
            (BarcodeSymbology.Aztec, BarcodeFormat.AZTEC, BarcodeConfidence.High),
        ];

        private static int _registered;

        /// <summary>Registers the engine once per process.</summary>
        public static void Register()
        {
            if (Interlocked.Exchange(ref _registered, 1) == 0)
            {
                BarcodeEngines.Register(new ZBarEngine());
            }
        }

        public string Name => "ZBar";

        public IReadOnlyList<Barcode> Detect(GrayImage page, BarVisionReaderOptions options)
        {
            var wanted = Formats.Where(entry => options.Symbologies.Count == 0 || options.Symbologies.Contains(entry.Symbology)).ToList();
            var reader = new BarcodeReaderGeneric
            {
                AutoRotate = options.Thorough,
                Options = new DecodingOptions
                {
                    PossibleFormats = wanted.Select(entry => entry.Format).ToList(),
                    // Every row band is scanned, so a code in the page's top or bottom margin is
                    // found too; the quick scan only leaves out rotated and inverted codes.
                    TryHarder = true,
                    TryInverted = options.Thorough,
                },
            };
            var source = new RGBLuminanceSource(page.Pixels, page.Width, page.Height, RGBLuminanceSource.BitmapFormat.Gray8);
            var results = reader.DecodeMultiple(source) ?? [];
            return results
                .Select(result => (Result: result, Entry: wanted.FirstOrDefault(entry => entry.Format == result.BarcodeFormat)))
                .Where(found => found.Entry.Format == found.Result.BarcodeFormat && found.Result.Text is not null)
                .Select(found => new Barcode(found.Result.Text, found.Entry.Symbology, found.Entry.Confidence, Region(found.Result.ResultPoints)))
                .ToList();
        }

        /// <summary>The bounding box of the points ZXing reports (finder patterns, or the two ends of
        /// the scan line of a linear code, which give it a height of one pixel).</summary>
        private static BarcodeRegion Region(ResultPoint[]? points)
        {
            if (points is not { Length: > 0 })
            {
                return default;
            }
            var left = (int)Math.Floor(points.Min(point => point.X));
            var top = (int)Math.Floor(points.Min(point => point.Y));
            var right = (int)Math.Ceiling(points.Max(point => point.X));
            var bottom = (int)Math.Ceiling(points.Max(point => point.Y));
            return new BarcodeRegion(left, top, Math.Max(1, right - left), Math.Max(1, bottom - top));
        }
    }
}
