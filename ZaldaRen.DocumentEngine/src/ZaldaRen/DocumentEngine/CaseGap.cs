using System.Collections.Generic;

namespace ZaldaRen.DocumentEngine;

// Where the document's discrepancy sits: between page Left and page Right, with SoFar the pages read
// up to that point.
public sealed record CaseGap(CasePage Left, CasePage Right, IReadOnlyList<CasePage>? SoFar = null)
{
    // Whether the document is read whole. On by default.
    public static bool ReadsWholeDocument { get; set; } = true;
}
