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
            () => (new SemanticExtractionClient(),
                EngineHostDefaults.LocalPageReader(ResourceBudget.Detect(), OcrContract.RequestedProvider)),
            EngineHostDefaults.PageRaster,
            EngineHostDefaults.BarcodeReader,
            PipelineOptions.Default.BarcodeConcurrency,
            null, null, true,
            new FocusedRecoveryAdmissionGate(),
            null)
    {
    }
}
