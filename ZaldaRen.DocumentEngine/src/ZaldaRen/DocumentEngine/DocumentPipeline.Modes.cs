namespace ZaldaRen.DocumentEngine;

internal sealed partial class DocumentPipeline
{
    /// <summary>
    /// The processing mode of a claimed finite OCR session: the pages its owner prepares are read
    /// with the session's extraction preference and the OCR profile the session was granted.
    /// </summary>
    private sealed record FiniteProcessingMode(
        string Owner,
        string ExtractionPreference,
        string OcrProfile,
        bool ExtractionPreferenceAutomatic)
    {
        /// <summary>The context under this session's mode for its own owner; nothing for anyone else.</summary>
        internal SemanticWorkContext? Apply(string? preparationOwner, SemanticWorkContext? context) =>
            preparationOwner == Owner
                ? (context ?? SemanticWorkContext.ComputerDefault()) with
                {
                    ExtractionPreference = ExtractionPreference,
                    OcrProfile = OcrProfile,
                    ExtractionPreferenceAutomatic = ExtractionPreferenceAutomatic,
                }
                : null;
    }

    /// <summary>Whether the semantic reader is planned on the processor (no card holds it).</summary>
    private bool ReaderOnProcessor => _semantic.PlannedOnProcessor;

    /// <summary>Whether the semantic reader is running on the processor now, planned there or fallen back.</summary>
    private bool ReaderRunsOnProcessor => _semantic.UsesGpu == false;
}
