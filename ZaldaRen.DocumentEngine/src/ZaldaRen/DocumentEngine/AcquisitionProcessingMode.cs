namespace ZaldaRen.DocumentEngine;

/// <summary>
/// The Processing mode an acquisition was pinned to, as the wave journal keeps it, so a later
/// wave of the same acquisition reads the same way.
/// </summary>
internal sealed record AcquisitionProcessingMode(
    string ExtractionPreference,
    string OcrProfile,
    bool ExtractionPreferenceAutomatic)
{
    /// <summary>The context with this mode's preference and OCR profile in place of its own.</summary>
    internal SemanticWorkContext Apply(SemanticWorkContext context) => context with
    {
        ExtractionPreference = ExtractionPreference,
        OcrProfile = OcrProfile,
        ExtractionPreferenceAutomatic = ExtractionPreferenceAutomatic,
    };
}
