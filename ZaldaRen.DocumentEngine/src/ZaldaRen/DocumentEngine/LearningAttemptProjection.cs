/*
 * Turns stored learning-experiment results into one measurement row per attempt, for boundary,
 * barcode, table, table-repair and field experiments. Each entry point maps its trials into an
 * attempt number, per-document answers (after right, before right) and an adopted flag, then hands
 * them to Project with a score-scope label. Fields picks which result type to deserialize from a
 * key prefix. Project yields rows only when every non-empty attempt scored the same set of
 * documents.
 */
#pragma warning disable CS1591
namespace ZaldaRen.DocumentEngine;

using System;
using System.Collections.Generic;
using System.Linq;

using System.Text.Json;

/// <summary>
/// Regressions counts answers that were right before but wrong after; BeforeRight counts answers
/// right before.
/// </summary>
public sealed record LearningAttemptMeasurement(int Attempt, int Right, int Total, int Regressions, bool Adopted, string ScoreScope) {
    public int? BeforeRight { get; init; }
}

internal sealed record BarcodeSearchReceipt(string TargetFieldId, BarcodeExperimentResult Result);

internal static class LearningAttemptProjection {
    /// <summary>
    /// Keeps the first 60 recent candidates and adds the best one only if no kept candidate shares
    /// its round, so up to 61 come back, newest round first.
    /// </summary>
    internal static IReadOnlyList<LearningCandidate> RetainTypeAttempts(IReadOnlyList<LearningCandidate> recent, LearningCandidate best) {
        var items = recent.Take(60).ToList();
        if (best is not null && !items.Any(candidate => candidate.Round == best.Round)) items.Add(best);
        return items.OrderByDescending(candidate => candidate.Round).ToArray();
    }

    /// <summary>
    /// Trials with unmeasured semantic gaps or unconfirmed gaps are dropped, but attempt numbers
    /// come from the unfiltered index, so they can skip. A page is identified by JSON of stream id,
    /// page number and stream page index, and counts as right when its start flag matches the
    /// expected one. Adoption requires a "validated" outcome and the winning candidate.
    /// </summary>
    internal static IReadOnlyList<LearningAttemptMeasurement> Boundaries(BoundaryDocumentExperimentResult result, bool adopted) => Project(result.Search
        .Select((trial, index) => (trial, index))
        .Where(item => item.trial.Measurement.UnmeasuredSemanticGaps == 0 && item.trial.Measurement.UnconfirmedGaps == 0)
        .Select(item => (item.index + 1, item.trial.Measurement.Answers.Select(a => (
            System.Text.Json.JsonSerializer.Serialize(new { a.StreamId, a.PageNumber, a.StreamPageIndex }),
            a.AfterStart == a.ExpectedStart, a.BeforeStart == a.ExpectedStart)), adopted && result.Outcome == "validated" && item.trial.Candidate == result.Winner)),
        "Document boundaries");

    /// <summary>
    /// Only answers for the given field are scored.
    /// </summary>
    internal static IReadOnlyList<LearningAttemptMeasurement> Barcodes(BarcodeExperimentResult result, string fieldId, bool applied) => Project(result.Search
        .Select((trial, index) => (index + 1, trial.Measurement.Answers.Where(a => a.FieldId == fieldId).Select(a => (a.DocumentId, a.AfterRight, a.BeforeRight)), applied && trial.Candidate == result.Winner)), "Target field values");

    /// <summary>
    /// With no Attempts list, a single trial is built from Candidate and Search, or none when
    /// either is missing or empty.
    /// </summary>
    internal static IReadOnlyList<LearningAttemptMeasurement> Tables(DedicatedTableExperiment.Result result, bool applied) => Project((result.Attempts ?? (result.Candidate is null || result.Search.Count == 0 ? Array.Empty<DedicatedTableExperiment.Trial>() : [new(result.Candidate, result.Search)]))
        .Select((trial, index) => (index + 1, trial.Scores.Select(a => (a.DocumentId, a.CandidateRight, a.ChampionRight)), applied && trial.Candidate == result.Candidate)), "Complete tables");

    internal static IReadOnlyList<LearningAttemptMeasurement> TableRepairs(TableRepairExperiment.Result result, bool applied) => Project(result.Search.Select((trial, index) => (index + 1, trial.Scores.Select(a => (a.Table.DocumentId, a.Table.AfterRight, a.Table.BeforeRight)), applied && trial.Candidate == result.Winner)), "Complete tables");

    /// <summary>
    /// Held-out trials are never marked adopted.
    /// </summary>
    internal static IReadOnlyList<LearningAttemptMeasurement> HeldTableRepairs(IReadOnlyList<TableRepairExperiment.Measurement> trials, bool training) => Project(trials.Select((trial, index) => (index + 1, trial.Scores.Select(a => (a.Table.DocumentId, a.Table.AfterRight, a.Table.BeforeRight)), false)), training ? "Training tables" : "Complete tables");

    /// <summary>
    /// Dispatches on key prefix; any other key is read as the older dedicated field result.
    /// </summary>
    internal static IReadOnlyList<LearningAttemptMeasurement> Fields(string key, string json, bool applied, JsonSerializerOptions options, Func<string>? historicalTarget = null) {
        if (key.StartsWith("barcode-search:", StringComparison.Ordinal)) return JsonSerializer.Deserialize<BarcodeSearchReceipt>(json, options) is { } run ? Barcodes(run.Result, run.TargetFieldId, false) : [];
        if (key.StartsWith("instruction:", StringComparison.Ordinal)) {
            var result = JsonSerializer.Deserialize<ProductionInstructionResult>(json, options);
            if (result is null || result.Search.Count == 0) return [];
            // The recorded target wins, then the historical callback, then the single field
            // present in the answers.
            var target = Target(result.TargetFieldId ?? historicalTarget?.Invoke(), result.Search.SelectMany(t => t.Measurement.Answers).Select(a => a.FieldId));
            if (target is null) return [];
            return Project(result.Search.Select((trial, index) => (index + 1, trial.Measurement.Answers.Where(a => a.FieldId == target).Select(a => (a.DocumentId, a.AfterRight, a.BeforeRight)), applied && trial.Instruction == result.Winner)), "Target field values");
        }
        if (key.StartsWith("format:", StringComparison.Ordinal)) {
            var result = JsonSerializer.Deserialize<FieldFormatExperimentResult>(json, options);
            if (result is null || result.Search.Count == 0) return [];
            var target = Target(result.TargetFieldId ?? historicalTarget?.Invoke(), result.Search.SelectMany(t => t.Measurement.Answers).Select(a => a.FieldId));
            if (target is null) return [];
            return Project(result.Search.Select((trial, index) => (
                index + 1,
                trial.Measurement.Answers.Where(a => a.FieldId == target).Select(a => (a.DocumentId, a.AfterRight, a.BeforeRight)),
                applied && trial.Candidate == result.Winner)), "Target field values");
        }
        // A null deserialization yields no rows.
        return JsonSerializer.Deserialize<DedicatedFieldResult>(json, options) is { } legacy
            ? Project(legacy.Search.Select((trial, index) => (index + 1, trial.Answers.Select(a => (a.DocumentId, a.AfterRight, a.BeforeRight)), applied && trial.Instruction == legacy.SelectedInstruction)), "Target field values")
            : [];
    }

    /// <summary>
    /// Two distinct fields are enough to tell one from many: answers for A, A, B give null, answers
    /// for A, A give A, and no answers give null.
    /// </summary>
    private static string? Target(string? recorded, IEnumerable<string> fields) {
        if (!string.IsNullOrWhiteSpace(recorded)) return recorded;
        var unique = fields.Distinct(StringComparer.Ordinal).Take(2).ToArray();
        return unique.Length == 1 ? unique[0] : null;
    }

    private static IReadOnlyList<LearningAttemptMeasurement> Project(IEnumerable<(int Attempt, IEnumerable<(string DocumentId, bool Right, bool Before)> Answers, bool Adopted)> trials, string scope) {
        var rows = new List<LearningAttemptMeasurement>();
        HashSet<string>? documents = null;
        // At most 128 trials are projected.
        foreach (var (attempt, raw, adopted) in trials.Take(128)) {
            // Empty attempts add no row and do not fix the document set.
            var answers = raw.ToArray(); if (answers.Length == 0) continue;
            var set = answers.Select(a => a.DocumentId).ToHashSet(StringComparer.Ordinal);
            // A duplicate document in one attempt, or a set differing from the first non-empty
            // attempt, discards every row.
            if (set.Count != answers.Length || (documents is not null && !documents.SetEquals(set))) return [];
            documents ??= set;
            // Answers (after right, before right) of (yes, yes), (no, yes), (yes, no) give Right
            // 2, Total 3, Regressions 1, BeforeRight 2.
            rows.Add(new(attempt, answers.Count(a => a.Right), answers.Length, answers.Count(a => a.Before && !a.Right), adopted, scope) {
                BeforeRight = answers.Count(a => a.Before)
            });
        }
        return rows;
    }
}
