namespace ZaldaRen.DocumentEngine;

internal sealed partial class DocumentStore
{
    /// <summary>The per-batch inputs the shared renderer needs, reconstructed rather
    /// than re-authored: which kinds came from which source document, the operator's
    /// workflow actions, and the ML ballast. Assembled in BatchShape order so the
    /// renderer's counting (kindNumber, nextSegment) lands the same kind and segment
    /// numbers the loader assigned.</summary>
    private sealed partial class AcquisitionExportView
    {
        private sealed partial record BatchView;
    }
}
