/*
 * Four immutable records hold learned job-template data (table rows, grouped shapes, per-file
 * routing, reader tallies) and carry no logic, so whatever code fills and reads them sets their
 * meaning.
 */
namespace ZaldaRen.DocumentEngine;

public sealed record JobTemplateLearnedRows(
    string Table,
    IReadOnlyList<string> Columns,
    IReadOnlyList<IReadOnlyList<string>> Rows);

public sealed record JobTemplateJunkShape(
    string Id,
    IReadOnlyList<IReadOnlyList<string>> Members);

/// <summary>
/// The two nullable doubles let a missing value differ from zero.
/// </summary>
public sealed record JobTemplateCaseRoute(
    string Sha256,
    string File,
    int RouteVersion,
    int Answers,
    IReadOnlyList<string> Types,
    bool PageBreaks,
    double? PageBreaksEarned,
    double? RetypeFrom,
    IReadOnlyList<string> Fields,
    IReadOnlyList<string> Judges,
    int Bytes);

public sealed record JobTemplateReaderComparison(
    string DocumentType,
    string Field,
    int Documents,
    int HeavyRight,
    int HeavyWrong,
    int LayoutRight,
    int LayoutWrong,
    int LayoutOnlyRight,
    int HeavyOnlyRight);
