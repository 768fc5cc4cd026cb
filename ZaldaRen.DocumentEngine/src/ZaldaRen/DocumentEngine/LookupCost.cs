using System.Collections.Generic;

namespace ZaldaRen.DocumentEngine;

/// <summary>
/// What kind of value a table column actually holds, sampled from its live
/// values. The lookup fit check's main currency: a lead feed's reading field
/// (a medication NAME) only makes sense against a source column whose values
/// are names — a column of strengths or doses is real data that says nothing
/// about the pairing the rule was asked to find.
/// </summary>
public sealed record LookupColumnShape(
    string Column,
    string ValueKind,
    int RowCount,
    int BlankRowCount,
    IReadOnlyList<string> Examples,
    DataTableColumnProfile? Profile)
{
    /// <summary>
    /// Each positional parameter is redeclared as an init property so the record can be copied with
    /// a with-expression while the constructor still assigns every value.
    /// </summary>
    public string Column { get; init; } = Column;
    public string ValueKind { get; init; } = ValueKind;
    public int RowCount { get; init; } = RowCount;
    /// <summary>
    /// BlankRowCount is counted within RowCount, so it should stay between zero and RowCount; with
    /// 10 rows and 4 blank, 6 rows are left to sample.
    /// </summary>
    public int BlankRowCount { get; init; } = BlankRowCount;
    public IReadOnlyList<string> Examples { get; init; } = Examples;
    public DataTableColumnProfile? Profile { get; init; } = Profile;
}

/// <summary>
/// The lookup fit check's verdict: does the source column a rule's lookup
/// wish names actually FIT the reading the lead feed has there?
///
/// fits: the source column holds the same KIND of value the reading names
/// hold — lookup it, and the rung finds what the readings claim.
/// mismatch: the column is real and has names in it, but not these names —
/// a successful lookup against it would still be the wrong rung.
/// unknown: nothing to judge against — no lead facts yet, or the source
/// column has no values to sample.
/// </summary>
public sealed record LookupFitVerdict(
    string Fit,
    string Headline,
    string Detail,
    string DataTableId,
    string Column,
    string SourceFieldName,
    string SourceValueKind,
    string? ColumnValueKind,
    IReadOnlyList<string> SourceExamples,
    IReadOnlyList<string> ColumnExamples,
    int ReadingCount)
{
    /// <summary>
    /// The verdict is a plain string, so Fit should only ever be one of these three values; a
    /// misspelled literal would match none of them and drop silently out of any comparison made
    /// against these constants.
    /// </summary>
    public const string Fits = "fits";
    public const string Mismatch = "mismatch";
    public const string Unknown = "unknown";

    public string Fit { get; init; } = Fit;
    public string Headline { get; init; } = Headline;
    public string Detail { get; init; } = Detail;
    public string DataTableId { get; init; } = DataTableId;
    public string Column { get; init; } = Column;
    public string SourceFieldName { get; init; } = SourceFieldName;
    public string SourceValueKind { get; init; } = SourceValueKind;
    /// <summary>
    /// Nullable because an unknown verdict can come from a column with no values to sample, which
    /// leaves no kind to report.
    /// </summary>
    public string? ColumnValueKind { get; init; } = ColumnValueKind;
    public IReadOnlyList<string> SourceExamples { get; init; } = SourceExamples;
    public IReadOnlyList<string> ColumnExamples { get; init; } = ColumnExamples;
    public int ReadingCount { get; init; } = ReadingCount;
}

/// <summary>
/// One rung of the chain, counted against the actual readings.
/// </summary>
public sealed record LookupRungCost(
    string Rung,
    bool Enabled,
    int Filled,
    int OutOf,
    int WrongRows,
    string Sentence)
{
    public string Rung { get; init; } = Rung;
    public bool Enabled { get; init; } = Enabled;
    /// <summary>
    /// Filled is counted out of OutOf readings, so 7 of 10 means three readings passed this rung
    /// unfilled.
    /// </summary>
    public int Filled { get; init; } = Filled;
    public int OutOf { get; init; } = OutOf;
    public int WrongRows { get; init; } = WrongRows;
    public string Sentence { get; init; } = Sentence;
}

/// <summary>
/// The whole price tag for one derived rule: the chain walked against real
/// numbers.
///
/// MeasuredFrom says which corpus the numbers came from: field-readings
/// (the per-reading distributions) or table-simulation (a materialized
/// lookup table).
/// </summary>
public sealed record LookupCostReport(
    string RuleId,
    string SourceFieldName,
    string MeasuredFrom,
    int ReadingCount,
    int Filled,
    int Held,
    int WrongRows,
    IReadOnlyList<LookupRungCost> Rungs,
    IReadOnlyList<string> Notes)
{
    /// <summary>
    /// MeasuredFrom is expected to hold one of these two strings, naming which corpus produced the
    /// counts.
    /// </summary>
    public const string FieldReadings = "field-readings";
    public const string TableSimulation = "table-simulation";

    public string RuleId { get; init; } = RuleId;
    public string SourceFieldName { get; init; } = SourceFieldName;
    public string MeasuredFrom { get; init; } = MeasuredFrom;
    public int ReadingCount { get; init; } = ReadingCount;
    /// <summary>
    /// Filled, Held and WrongRows are totals over the whole chain for ReadingCount readings, while
    /// each rung keeps its own counts in Rungs.
    /// </summary>
    public int Filled { get; init; } = Filled;
    public int Held { get; init; } = Held;
    public int WrongRows { get; init; } = WrongRows;
    public IReadOnlyList<LookupRungCost> Rungs { get; init; } = Rungs;
    public IReadOnlyList<string> Notes { get; init; } = Notes;
}
