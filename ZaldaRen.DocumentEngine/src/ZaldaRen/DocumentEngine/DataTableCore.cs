using System;
using System.Collections.Generic;
using System.Linq;

namespace ZaldaRen.DocumentEngine;

/// <summary>One bounded page of DataTable rows, with the table's column names.</summary>
public sealed record DataTablePreview(
    DataTableSummary Table,
    IReadOnlyList<string> ColumnNames,
    IReadOnlyList<IReadOnlyList<string>> Rows,
    int TotalRowCount,
    int Offset,
    int Limit,
    IReadOnlyList<int> RowNumbers = null,
    string Query = null);

/// <summary>Matching settings for a lookup rule: an ordered ladder of rungs, tried
/// from the strictest matching to the loosest matching.</summary>
public sealed record MatchLadderSettings(
    bool Exact = true,
    bool CharacterConfusion = false,
    bool Fuzzy = false,
    double MinimumScore = 0.92,
    double RunnerUpMargin = 0.05,
    IReadOnlyDictionary<string, bool> Normalisation = null)
{
    /// <summary>Whether two ladders are the same where it matters for a run. The runner
    /// and the UI each hold their own instance of the switch dictionary, so identity
    /// comparison never reports two equal ladders as equal; the switches compare as a
    /// set instead — a missing switch reads as the default ON, so the two sides agree
    /// wherever the engine samples them.</summary>
    public bool Equals(MatchLadderSettings other)
    {
        if (other == null)
            return false;
        if (Exact != other.Exact
            || CharacterConfusion != other.CharacterConfusion
            || Fuzzy != other.Fuzzy
            || !MinimumScore.Equals(other.MinimumScore)
            || !RunnerUpMargin.Equals(other.RunnerUpMargin))
            return false;
        // The switch dictionaries are compared last, and only once every scalar setting matches.
        return SameSwitches(Normalisation, other.Normalisation);
    }

    /// <summary>
    /// Only the count of switches turned off goes into the hash, because equal ladders may
    /// hold different dictionaries: one with {case: true} and one with none compare equal, and
    /// both have no switch turned off.
    /// </summary>
    public override int GetHashCode() =>
        HashCode.Combine(Exact, CharacterConfusion, Fuzzy, MinimumScore, RunnerUpMargin,
            Normalisation?.Count(kv => !kv.Value) ?? 0);

    private static bool SameSwitches(
        IReadOnlyDictionary<string, bool> left,
        IReadOnlyDictionary<string, bool> right)
    {
        // Shortcut for the same instance, and for both sides being null.
        if (ReferenceEquals(left, right))
            return true;
        // A null dictionary stands for all switches at their default, so it compares like an empty
        // one rather than failing.
        left ??= new Dictionary<string, bool>();
        right ??= new Dictionary<string, bool>();
        // Keys from both sides are walked once each, ordinally, so a switch set on only one side
        // is still compared against the default on the other.
        foreach (var id in left.Keys.Concat(right.Keys).Distinct(StringComparer.Ordinal))
        {
            // A switch missing from one side reads as ON, the same default IsOn applies, so
            // {punctuation: true} on the left matches an empty dictionary on the right, while
            // {punctuation: false} does not.
            var onLeft = !left.TryGetValue(id, out var l) || l;
            var onRight = !right.TryGetValue(id, out var r) || r;
            if (onLeft != onRight)
                return false;
        }
        return true;
    }
}

/// <summary>The normalisation switches: each drops one family of insignificant
/// characters when a key is prepared, and each is an independent switch — turning one
/// OFF keeps that family where it stands. The Name and Code kinds of value honour
/// different switches, because what is insignificant in prose is not insignificant in
/// a code.</summary>
public static class LookupSpellingSwitches
{
    public const string Case = "case";
    public const string Punctuation = "punctuation";
    public const string Spaces = "spaces";
    public const string LegalSuffix = "legal-suffix";
    public const string Separators = "separators";
    public const string LeadingZeros = "leading-zeros";

    /// <summary>The switches that mean something for a column of the given kind.</summary>
    public static IReadOnlyList<string> For(string valueKind) =>
        valueKind == "code" ? ForCode : ForName;

    /// <summary>The switches a Name column's value key honours.</summary>
    public static readonly IReadOnlyList<string> ForName = new[]
        { Case, Punctuation, Spaces, LegalSuffix };

    /// <summary>The switches a Code column's value key honours.</summary>
    public static readonly IReadOnlyList<string> ForCode = new[]
        { Case, Separators, Spaces, LeadingZeros };

    /// <summary>Whether a switch is on. A missing switch, or a missing ladder, reads as
    /// ON, so a switch a client didn't send never silently weakens a key.</summary>
    public static bool IsOn(MatchLadderSettings ladder, string id)
    {
        var switches = ladder?.Normalisation;
        // A null dictionary or an absent id both give true; only an explicit false turns a switch
        // off.
        return switches == null || !switches.TryGetValue(id, out var on) || on;
    }
}

/// <summary>One value in the rules that return a value into one field: the Data
/// Table column it is taken from and the ZaldaRen field it goes into.
/// FieldId names this job's own field — two Capture Points may share a field name, so
/// the name alone cannot say which one is meant.</summary>
public sealed record LookupReturn(
    string Column,
    string FieldName,
    string FieldId = null);

/// <summary>One lookup rule: key the rows of one Data Table on one column —
/// the Find column — and return one or more of its other columns into
/// ZaldaRen fields.</summary>
public sealed record LookupRuleDefinition(
    string Id,
    string JobId,
    string Name,
    string DataTableId,
    string FindColumn,
    IReadOnlyList<LookupReturn> Returns,
    MatchLadderSettings MatchLadder,
    DateTimeOffset CreatedAt = default,
    DateTimeOffset UpdatedAt = default)
{
    /// <summary>Whether another rule is the same rule. Identity comparison is wrong
    /// wherever the two rules were each read separately and then compared — the runner
    /// and the UI each hold their own settings instance.</summary>
    public bool Equals(LookupRuleDefinition other) =>
        other != null
        && Id == other.Id
        && JobId == other.JobId
        && Name == other.Name
        && DataTableId == other.DataTableId
        && FindColumn == other.FindColumn
        && CreatedAt == other.CreatedAt
        && UpdatedAt == other.UpdatedAt
        && MatchLadder == other.MatchLadder
        && Returns.SequenceEqual(other.Returns);

    /// <summary>
    /// Returns adds only its count to the hash while Equals compares it item by item, so rules with
    /// equal hashes can still differ.
    /// </summary>
    public override int GetHashCode() =>
        HashCode.Combine(Id, JobId, Name, DataTableId, FindColumn, MatchLadder, Returns.Count);
}

/// <summary>What one return of a lookup rule read for one document: the column, the
/// field it goes into, and the value.</summary>
public sealed record LookupReturnValue(string Column, string FieldName, string Value);
