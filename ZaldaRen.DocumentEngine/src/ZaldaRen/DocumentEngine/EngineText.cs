namespace ZaldaRen.DocumentEngine;

/// <summary>
/// User-visible wording that differs between products, injectable once at startup so
/// engine messages never hard-code a single product's name.
/// </summary>
public static class EngineText
{
    /// <summary>Product name used in user-visible wording. Default: "ZaldaRen".</summary>
    public static string ProductName { get; set; } = "ZaldaRen";
    /// <summary>The synthetic workbook page's caption. Default: "separator sheet".</summary>
    public static string SeparatorSheet { get; set; } = "separator sheet";
    /// <summary>Sentence used when the local reading runtime cannot be reached. Default: "The local reading runtime could not be reached".</summary>
    public static string ReadingRuntimeUnreachable { get; set; } = "The local reading runtime could not be reached";
    /// <summary>Whether interrupted reading-runtime work names its phase, lifecycle, and transport count. Default: true.</summary>
    public static bool AppendsTransportText { get; set; } = true;
    /// <summary>Clause for a reading-runtime connection lost in the middle of an answer. Default: "The local reading runtime connection was interrupted before it answered.".</summary>
    public static string ReadingRuntimeInterrupted { get; set; } = "The local reading runtime connection was interrupted before it answered.";
    /// <summary>Customer-visible clause for Ask AI on a machine without a suitable graphics card. Default: "Ask AI needs a graphics card with 12 GB or more; this computer left the field blank.".</summary>
    public static string AskAiUnavailable { get; set; } = "Ask AI needs a graphics card with 12 GB or more; this computer left the field blank.";
}
