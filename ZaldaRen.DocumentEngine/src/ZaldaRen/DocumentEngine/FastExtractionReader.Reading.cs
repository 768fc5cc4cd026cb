namespace ZaldaRen.DocumentEngine;

internal sealed partial class FastExtractionReader
{
    /// <summary>One reading of a document: its result, what the layout reader supplied, what GLiNER
    /// was asked and supplied, the designed table reader's proposal (null when it was not called)
    /// and why the layout reader was missing (null when it answered).</summary>
    internal sealed record Reading(
        SemanticExtractionResult Result,
        int LayoutValues,
        int GlinerAsked,
        int GlinerValues,
        FastTableProposal? TableEvidence,
        string? LayoutUnavailable);
}
