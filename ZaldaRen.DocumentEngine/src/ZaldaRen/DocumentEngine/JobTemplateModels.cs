/*
 * Immutable records for a job template's data tables and lookup rules; each rule names a table, a
 * column to search, columns to copy into fields, and match options.
 */
using System.Collections.Generic;

namespace ZaldaRen.DocumentEngine;

public sealed record JobTemplateDataTable(
	string Id,
	string Name,
	string SourceFileName,
	IReadOnlyList<string> Columns,
	IReadOnlyList<IReadOnlyList<string>> Rows);

/// <summary>
/// DataTableId is meant to name a JobTemplateDataTable by its Id, but nothing in this record checks
/// that such a table exists.
/// </summary>
public sealed record JobTemplateLookupRule(
	string Id,
	string Name,
	string DataTableId,
	string FindColumn,
	IReadOnlyList<JobTemplateLookupReturn> Returns,
	JobTemplateMatchLadder MatchLadder);

public sealed record JobTemplateLookupReturn(
	string Column,
	string FieldName,
	string FieldId);

public sealed record JobTemplateMatchLadder(
	bool Exact,
	bool CharacterConfusion,
	bool Fuzzy,
	double MinimumScore,
	double RunnerUpMargin,
	IReadOnlyDictionary<string, bool> Normalisation);
