namespace ZaldaRen.DocumentEngine;

internal sealed partial class DocumentPipeline
{
    /// <summary>
    /// The desktop's pipeline: its own semantic reader, the host's page recogniser sized for this
    /// computer, the host's page imaging and barcode reader (EngineHostDefaults), the default barcode
    /// width, the configured data folder and its own supplemental table readers.
    /// </summary>
    internal DocumentPipeline()
        : this(null,
            DesktopReaders,
            EngineHostDefaults.PageRaster,
            EngineHostDefaults.BarcodeReader,
            PipelineOptions.Default.BarcodeConcurrency,
            null, null, true,
            new FocusedRecoveryAdmissionGate(),
            null)
    {
        // The pool of helper machines (empty until set-helpers names some), proven against this
        // build and the readers made above, and the transport that sends them work.
        _helpers = new HelperPool(ProductVersion, _semantic.ReaderIdentity, () => _ocr.RecognizerIdentity);
        _helperTransport = new HelperHttpTransport(_semantic.ReaderIdentity, expectedRecognizer: () => _ocr.RecognizerIdentity);
    }

    /// <summary>
    /// The desktop's readers, sized from one survey of this computer: the semantic reader on the
    /// local runtime with its bundled model, planned at the processor's width (it widens itself once
    /// a card proves able), and the host's page recogniser.
    /// </summary>
    private static (SemanticExtractionClient Semantic, IPageReader Ocr) DesktopReaders()
    {
        var budget = ResourceBudget.Detect();
        return (new SemanticExtractionClient(
                ProvisionedPacks.SemanticModel(SemanticExtractionClient.ModelFileName),
                ProvisionedPacks.DeliveredSemanticProjector(SemanticExtractionClient.MmprojFileName),
                null, budget.SemanticConcurrency(false)),
            EngineHostDefaults.LocalPageReader(budget, OcrContract.RequestedProvider));
    }
}
