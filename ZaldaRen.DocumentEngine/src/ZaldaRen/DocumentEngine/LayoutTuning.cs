namespace ZaldaRen.DocumentEngine;

/// <summary>
/// The layout-grouping gates, named. Every path reads a value off this one record, the
/// documented values are the default construction, and a sweep varies the record.
/// </summary>
public sealed record LayoutTuning(
    // the link gate: fragments inside a page attach to some layout only at or above LinkBar.
    double LinkBar = 0.25,
    // the furniture line: a mark on more than this fraction of forms is page furniture (logo,
    // portal banner).
    double Furniture = 0.8,
    // floors for "a familiar layout claiming these marks"
    double ScoreFloor = 0.35, double TypeFloor = 0.45,
    // the consolidation margin: a candidate merge applies only when its confident half's type
    // agreement clears the other half's by this much.
    double Margin = 0.12,
    // the hierarchical consolidation policy on (off ⇒ flat)
    bool Consolidate = false,
    // which marks a candidate layout carries (Shipped = the plain marks; anything else is table-aware)
    LayoutMarks Marks = LayoutMarks.Shipped )
{
    /// <summary>
    /// The default construction, so it carries exactly the documented values; a sweep builds its
    /// own records instead of changing this one.
    /// </summary>
    public static readonly LayoutTuning InForce = new();

    /// <summary>
    /// Summarises every gate on one line; thresholds print with at most two decimals, so 0.25 shows
    /// as 0.25 and 0.8 as 0.8, and the marks entry appears only when it differs from Shipped.
    /// </summary>
    public string Describe() =>
        $"link>={LinkBar:0.##}, furniture>={Furniture:0.##}, floor>={ScoreFloor:0.##}, "
        + $"type>={TypeFloor:0.##}, margin>={Margin:0.##}, consolidation={(Consolidate ? "on" : "off")}"
        + (Marks == LayoutMarks.Shipped ? "" : ", marks=table-aware");
}

/// <summary>
/// One family's marks in the eliminative split.
/// </summary>
public sealed record LayoutSplit( string Family, IReadOnlyCollection<string> Marks );
/// <summary>
/// A layout's naming contrast flag together with the marks it was named from.
/// </summary>
public sealed record LayoutNaming( bool HasContrast, IReadOnlyCollection<string> Marks );
