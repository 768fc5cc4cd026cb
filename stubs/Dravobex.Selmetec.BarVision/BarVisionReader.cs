// Stands in for Dravobex.Selmetec.BarVision (the maker's barcode library): the reader a host creates,
// what it finds, and the process-wide list of symbol-decoding engines it hands the pages to.
using System.Collections;

namespace Dravobex.Selmetec.BarVision
{
    public enum BarcodeSymbology
    {
        Code128, Code39, Code93, Codabar, Ean8, Ean13, UpcA, UpcE, Interleaved2of5,
        QR, DataMatrix, Pdf417, Aztec,
    }

    /// <summary>High: the symbology carries error correction or a mandatory check character; Medium:
    /// a weak check digit; Low: no check at all.</summary>
    public enum BarcodeConfidence { Low, Medium, High }

    /// <summary>Where on the page, in pixels.</summary>
    public readonly record struct BarcodeRegion(int X, int Y, int Width, int Height);

    public sealed record Barcode(string Value, BarcodeSymbology Symbology, BarcodeConfidence Confidence, BarcodeRegion Region);

    /// <summary>What a reader is asked for: the symbologies (none named means all) and whether to
    /// spend the slower, thorough scan (rotated and inverted codes too).</summary>
    public sealed class BarVisionReaderOptions
    {
        public IReadOnlyList<BarcodeSymbology> Symbologies { get; init; } = [];
        public bool Thorough { get; init; }
    }

    /// <summary>Decodes the symbols on a grey page.</summary>
    public interface IBarcodeEngine
    {
        string Name { get; }
        IReadOnlyList<Barcode> Detect(GrayImage page, BarVisionReaderOptions options);
    }

    /// <summary>The engines of this process; readers use those registered before they were created.</summary>
    public static class BarcodeEngines
    {
        private static readonly object Gate = new();
        private static IBarcodeEngine[] _engines = [];

        /// <summary>Adds the engine unless one of the same name is already registered.</summary>
        public static void Register(IBarcodeEngine engine)
        {
            ArgumentNullException.ThrowIfNull(engine);
            lock (Gate)
            {
                if (_engines.All(known => known.Name != engine.Name))
                {
                    _engines = [.. _engines, engine];
                }
            }
        }

        public static IReadOnlyList<string> Names => Volatile.Read(ref _engines).Select(engine => engine.Name).ToArray();

        internal static IBarcodeEngine[] Snapshot => Volatile.Read(ref _engines);
    }

    /// <summary>The outcome of one read: Succeeded is false when the image could not be decoded,
    /// with Error saying why; the barcodes found are the items.</summary>
    public sealed class BarcodeReadResult : IReadOnlyList<Barcode>
    {
        private readonly IReadOnlyList<Barcode> _barcodes;

        internal BarcodeReadResult(bool succeeded, IReadOnlyList<Barcode> barcodes, string? error)
        {
            Succeeded = succeeded;
            _barcodes = barcodes;
            Error = error;
        }

        public bool Succeeded { get; }
        public string? Error { get; }
        public int Count => _barcodes.Count;
        public Barcode this[int index] => _barcodes[index];
        public IEnumerator<Barcode> GetEnumerator() => _barcodes.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    /// <summary>Reads the barcodes of a page image: decoded through ImageCodecs, each grey page handed
    /// to every engine registered when the reader was created.</summary>
    public sealed class BarVisionReader : IDisposable
    {
        private readonly BarVisionReaderOptions _options;
        private readonly IBarcodeEngine[] _engines = BarcodeEngines.Snapshot;
        private bool _disposed;

        public BarVisionReader(BarVisionReaderOptions options)
        {
            _options = options ?? throw new ArgumentNullException(nameof(options));
        }

        public BarcodeReadResult Read(string imagePath, CancellationToken cancellationToken)
        {
            ObjectDisposedException.ThrowIf(_disposed, this);
            if (_engines.Length == 0)
            {
                return new BarcodeReadResult(false, [], "No barcode engine is registered.");
            }

            IReadOnlyList<GrayImage> pages;
            try
            {
                pages = ImageCodecs.Decode(imagePath);
            }
            catch (ImageDecodeException e)
            {
                return new BarcodeReadResult(false, [], e.Message);
            }

            var found = new List<Barcode>();
            foreach (var page in pages)
            {
                foreach (var engine in _engines)
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    found.AddRange(engine.Detect(page, _options).Where(barcode => !found.Contains(barcode)));
                }
            }
            return new BarcodeReadResult(true, found, null);
        }

        public void Dispose() => _disposed = true;
    }
}
