namespace ZaldaRen.DocumentEngine;

/// <summary>How the content sent to a reader names its pages.</summary>
internal static class ExtractionContentBuilder
{
    /// <summary>A page's place in its document from its zero-based index: "2 of 3".</summary>
    internal static string PageLabel(int index, int count) => $"{index + 1} of {count}";
}
