/*
 * Declares the layout reader's refusal words and two option enums: index parts and layout marks.
 */
namespace ZaldaRen.DocumentEngine;

/// <summary>The layout reader's refusal reasons.</summary>
internal static class LayoutReaderRefusal
{
    internal const string Reset = "reset";
    internal const string IncumbentChanged = "incumbent-changed";
}

internal enum LayoutIndexParts
{
    List,
    Full
}

public enum LayoutMarks
{
    Shipped,
    TableAware
}
