using System.Globalization;
using System.Text;

namespace ZaldaRen.DocumentEngine;

/// <summary>
/// The host's globalization capability, verified at document-engine construction. The engine's
/// accent folding and containment decisions run ICU-backed normalization; under invariant
/// globalization both are the identity mapping, so a host without ICU data would fail to fold
/// accented values. The check fails closed: an engine that cannot tell whether its folding works
/// refuses rather than answering wrongly on every accented document.
/// </summary>
internal static class HostGlobalization
{
    /// <summary>
    /// Whether this process runs with full ICU globalization data. A two-character token proof:
    /// the compare and the decomposition are both observable only with ICU present.
    /// </summary>
    internal static bool HasFullIcu =>
        CultureInfo.InvariantCulture.CompareInfo.Compare("é", "e", CompareOptions.IgnoreNonSpace) == 0
        && "é".Normalize(NormalizationForm.FormD).Length == 2;

    /// <summary>
    /// Fails the construction when this process cannot tell whether its accent folding works.
    /// </summary>
    internal static void RequireFullIcu()
    {
        // Both probes must pass. With invariant globalization the accent-insensitive compare does
        // not equate "é" with "e", and FormD normalization leaves the single precomposed character
        // at length 1 instead of splitting it into a base letter and a combining mark, length 2.
        if (!HasFullIcu)
        {
            // Throwing here stops construction instead of letting the engine run with accent
            // folding that silently does nothing on every accented document.
            throw new InvalidOperationException(
                "The document engine needs full ICU globalization data. This process runs with "
                + "invariant globalization, under which accents are never folded; turn "
                + "InvariantGlobalization off for the host.");
        }
    }
}
