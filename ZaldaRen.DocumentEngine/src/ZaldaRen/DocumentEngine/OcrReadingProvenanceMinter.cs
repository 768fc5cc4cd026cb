namespace ZaldaRen.DocumentEngine;

/// <summary>What an OCR fragment may be cited for as a reading's provenance.</summary>
internal static class OcrReadingProvenanceMinter
{
    /// <summary>
    /// A table's ruling read as text: a fragment with no letter or digit, only rules and
    /// punctuation such as "|", "—", "___" or "::". It is never cited as a cell's evidence.
    /// </summary>
    internal static bool IsTableGridNoise(string? text) =>
        !string.IsNullOrWhiteSpace(text) && !text.Any(char.IsLetterOrDigit);
}
