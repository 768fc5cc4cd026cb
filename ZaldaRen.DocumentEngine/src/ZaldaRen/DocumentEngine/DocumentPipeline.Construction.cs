namespace ZaldaRen.DocumentEngine;

internal sealed partial class DocumentPipeline
{
    /// <summary>
    /// The constructor every host chains to: the helper machines (none when null) and the transport
    /// that reaches them, the readers (built here, once), page imaging, the barcode reader made for
    /// <paramref name="barcodeConcurrency"/> lanes, the data folder (the configured or desktop one when
    /// null), whether this pipeline runs its own supplemental table readers, the focused-recovery gate,
    /// and the table reader (the supplemental pool's when none is supplied).
    /// </summary>
    private DocumentPipeline(
        HelperPool? helpers,
        Func<(SemanticExtractionClient Semantic, IPageReader Ocr)> readers,
        IPageRaster raster,
        Func<int, IBarcodeReader> barcodes,
        int barcodeConcurrency,
        string? dataRoot,
        HelperHttpTransport? helperTransport,
        bool ownsSupplementalReaders,
        FocusedRecoveryAdmissionGate focusedRecoveryAdmission,
        ITableReader? tables)
    {
        ArgumentNullException.ThrowIfNull(readers);
        _raster = raster ?? throw new ArgumentNullException(nameof(raster));
        _barcodeConcurrency = Math.Max(1, barcodeConcurrency);
        _barcodes = (barcodes ?? throw new ArgumentNullException(nameof(barcodes)))(_barcodeConcurrency);
        _barcodeGate = new SemaphoreSlim(_barcodeConcurrency, _barcodeConcurrency);
        _dataRoot = dataRoot!;
        _helpers = helpers!;
        _helperTransport = helperTransport!;
        _focusedRecoveryAdmission = focusedRecoveryAdmission ?? throw new ArgumentNullException(nameof(focusedRecoveryAdmission));
        (_semantic, _sharedOcr) = readers();
        _supplemental = ownsSupplementalReaders ? new SupplementalEvidencePool() : null!;
        _tables = tables ?? _supplemental;
    }

    /// <summary>The barcode reader's restarts so far; a reader that never restarts reports zero.</summary>
    private int BarcodeDecoderRestarts => _barcodes.Restarts;

    public void Dispose()
    {
        _layoutFieldReaderPool?.Dispose();
        _fastScalarClient?.Dispose();
        _supplemental?.Dispose();
        _helperTransport?.Dispose();
        if (_tableVlm.IsValueCreated) _tableVlm.Value.Dispose();
        // Readers a host supplied are the host's to stop; only this pipeline's own readers end here.
        if (OwnsLocalReaders)
        {
            _semantic.Dispose();
            (_sharedOcr as IDisposable)?.Dispose();
        }
        (_barcodes as IDisposable)?.Dispose();
        _barcodeGate.Dispose();
    }
}
