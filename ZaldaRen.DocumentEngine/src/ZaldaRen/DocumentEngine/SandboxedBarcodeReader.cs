/*
 * Finds the desktop barcode engines, records the decoder as not working and takes a fallback when
 * none are found, and sends every decode to a BarcodeSandbox sized by the given lane count.
 */
using Dravobex.Selmetec.BarVision.Drawing;
using Dravobex.Selmetec.BarVision.ZBar;
using SkiaSharp;

namespace ZaldaRen.DocumentEngine;

/// <summary>
/// The barcode readers, each of them somewhere a failure cannot follow.
/// </summary>
internal sealed class SandboxedBarcodeReader : IBarcodeReader, IDisposable
{
    private readonly BarcodeSandbox _sandbox;

    internal SandboxedBarcodeReader(int lanes)
    {
        Engines = DesktopBarcodeReaders.RegisterBarcodeEngines();
        if (Engines.Count == 0)
        {
            // With no engines, the component is still built and the sandbox still created; only
            // health and fallback record the missing decoder.
            ComponentHealth.MarkNotWorking("barcode-decoder", "missing-file");
            FallbackRegister.Take("barcodes-unread", "barcode-decoder", "missing-file");
        }

        _sandbox = new BarcodeSandbox(lanes, null);
    }

    public IReadOnlyList<string> Engines { get; }
    public int Restarts => _sandbox.Restarts;

    /// <summary>
    /// Passes straight to the sandbox, cancellation token included.
    /// </summary>
    public Task<IReadOnlyList<BarcodeResult>> DecodeAsync(string imagePath, bool thorough, CancellationToken cancellationToken)
        => _sandbox.DecodeAsync(imagePath, thorough, cancellationToken);

    public void Dispose() => _sandbox.Dispose();
}
