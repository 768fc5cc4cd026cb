/*
 * Immutable records carrying an uploaded data table's summary, per-column profiling statistics,
 * the combined import result with warnings, and a catalog that lists tables alongside lookup rule
 * definitions.
 */
namespace ZaldaRen.DocumentEngine;

public sealed record DataTableSummary(string Id, string JobId, string Name, string SourceFileName, int RowCount, IReadOnlyList<string> ColumnNames, DateTimeOffset UploadedAt, string Checksum, IReadOnlyList<string> UsedByRuleNames);
/// <summary>
/// Pairs a proposed value kind and its confidence with supporting and contrary reasons; the records
/// do not validate or bound any count or ratio.
/// </summary>
public sealed record DataTableColumnProfile(string Column, string ProposedValueKind, double Confidence, IReadOnlyList<string> Reasons, IReadOnlyList<string> Contrary, int ProfiledRowCount, int NonEmptyCount, int DistinctCount, double MeanTokenCount, double WhitespaceRatio, double DigitRatio, double LengthVariation, double UniqueRatio, string SharedPrefix);
public sealed record DataTableImportResult(DataTableSummary Table, IReadOnlyList<DataTableColumnProfile> Columns, IReadOnlyList<string> Warnings);
public sealed record DataTableCatalog(IReadOnlyList<DataTableSummary> Tables, IReadOnlyList<LookupRuleDefinition> Rules);
