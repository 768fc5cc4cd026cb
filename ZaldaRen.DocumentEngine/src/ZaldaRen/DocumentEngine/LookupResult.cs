namespace ZaldaRen.DocumentEngine;

/// <summary>
/// The outcome of a lookup: the rung that decided it, its explanation, the matched row and value,
/// the scores, and the candidate rows.
/// </summary>
public sealed record LookupMatch(
    string Outcome, string Rung, string Explanation,
    string? Value = null,
    string? MatchedValue = null,
    int? RowNumber = null,
    double Score = 0,
    double RunnerUpScore = 0,
    IReadOnlyList<string>? Candidates = null,
    IReadOnlyList<LookupReturnValue>? Returns = null,
    IReadOnlyList<LookupCandidateRow>? CandidateRows = null);

/// <summary>One tied candidate — what a re-match can change the document to by choosing.</summary>
public sealed record LookupCandidateRow(int RowNumber, string MatchedValue, IReadOnlyList<LookupReturnValue> Returns);

/// <summary>One row the ladder weighed.</summary>
public sealed record LookupChoice(int RowNumber, string Value);

/// <summary>
/// What a replaced value is built from: the rule, the data table, the source field and value,
/// the rung that matched and the row it chose.
/// </summary>
public sealed record LookupEvidence(
    string RuleId, string RuleName,
    string DataTableId, string DataTableName,
    string SourceFieldId, string SourceValue,
    string Rung, string Explanation,
    int? RowNumber = null,
    string? MatchedValue = null,
    string? ReturnColumn = null,
    bool BlankOnMatchedRow = false,
    IReadOnlyList<LookupChoice>? Choices = null);
