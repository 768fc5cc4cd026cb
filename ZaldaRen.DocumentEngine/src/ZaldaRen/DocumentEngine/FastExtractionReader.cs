namespace ZaldaRen.DocumentEngine;

/// <summary>
/// The Faster readers' reading of a document (GLiNER scalars, the layout reader and the designed
/// table reader). Its results carry <see cref="Provider"/>; their table rows come from the designed
/// table reader, so no legacy supplemental table is laid over them.
/// </summary>
internal sealed partial class FastExtractionReader
{
    internal const string Provider = "ZaldaRen faster extraction";
    /// <summary>The most OCR text the GLiNER worker takes in one request.</summary>
    private const int MaxScalarText = 100_000;

    /// <summary>Whether a reading from this provider may take the legacy supplemental table.</summary>
    internal static bool AllowsLegacySupplements(string? provider) => provider != Provider;

    /// <summary>The text the scalar reader is sent, and whose offsets its candidates use: the pages'
    /// OCR text cut to the reader's limit, never inside a surrogate pair.</summary>
    internal static string ScalarText(string text)
    {
        if (text.Length <= MaxScalarText) return text;
        return text[..(char.IsHighSurrogate(text[MaxScalarText - 1]) ? MaxScalarText - 1 : MaxScalarText)];
    }
}
