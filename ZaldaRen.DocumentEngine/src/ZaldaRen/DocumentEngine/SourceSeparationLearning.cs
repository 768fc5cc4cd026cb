using System.Text.Json;
using Microsoft.Data.Sqlite;

namespace ZaldaRen.DocumentEngine;

/// <summary>
/// Measures the source-aware separation policies against the operator's own answers.
///
/// Confirmed files are divided into a search slice, the older ones, and a
/// held-back slice, the newest ones. A candidate is adopted only when there are
/// enough confirmed files, when it answers some confirmed gap differently from
/// the policy in force, and when each slice of the policy in force holds a
/// confirmed start and a confirmed continuation. It must also score above the
/// policy in force on both slices and turn no right answer wrong.
/// A gap the detector answered without the boundary model is left out of
/// 'split' and counted as excluded, never as a miss. When nothing is adopted,
/// the report names a retirement where the hint beats the policy in force on
/// the held-back files. The report only names the outcome.
/// </summary>
internal static class SourceSeparationLearning
{
    internal const int MinimumFiles = 12;
    internal const string Scope =
        "Measured on the boundary ledger: each gap's operator answer against what "
        + "each policy predicts. 'split' is the automatic detector's on-arrival "
        + "answer under the job's boundary settings at that time, not a replay "
        + "under today's. Gaps saved before source-aware separation carry no "
        + "source and are counted as unattributed, never as evidence. Gaps the "
        + "detector answered without the boundary model (a wave of files all kept "
        + "whole) are left out of 'split' and counted as its excludedGaps.";

    /// <summary>The tie a duplicated file keeps so its observations stay apart.</summary>
    internal static string? FileIdentity(PageResult page)
    {
        // The number after '@' is the output page on which this source file's first page landed.
        // For example, output page 7 holding source page 3 gives @5. A source page number below 1
        // is treated as 1.
        return string.IsNullOrWhiteSpace(page.SourcePath)
            ? null
            : $"{page.SourceOccurrenceId ?? page.SourcePath.ToLowerInvariant()}@{page.Number - Math.Max(page.SourcePageNumber, 1) + 1}";
    }

    internal static bool Predict(string policy, SeparationGap gap) => policy switch
    {
        "whole" => gap.FileStart || gap.PlacedStart,
        "split" => gap.DetectedStart,
        _ => SourceSeparation.Normalize(gap.Separation) == "whole"
            ? gap.FileStart || gap.PlacedStart
            : gap.DetectedStart
    };

    internal static SourceSeparationKindReport Measure(
        string kind,
        string inForce,
        IReadOnlyList<IReadOnlyList<SeparationGap>> files)
    {
        // A file counts as confirmed only when it has gaps and every one of them carries an
        // operator answer. Files with some answers missing stay out of both slices.
        var confirmed = files.Where(file => file.Count > 0 && file.All(gap => gap.Truth.HasValue)).ToArray();
        var unconfirmed = files.Count - confirmed.Length;
        // These gaps come from every file, partly answered ones included, so 'slice' and
        // 'wrongAnswers' can count gaps that the slice scores never see.
        var gaps = files.SelectMany(file => file).Where(gap => gap.Truth.HasValue).ToArray();
        var filesOneDocument = confirmed.Count(file => file.All(gap => gap.FileStart == gap.Truth!.Value));
        var filesHoldingSeveral = confirmed.Count(file => file.Any(gap => !gap.FileStart && gap.Truth!.Value));
        var documentsSpanningFiles = gaps.Count(gap => gap.FileStart && gap.Truth == false);

        // Oldest confirmations are the search slice; the newest files are held
        // back so the champion pick cannot spend its evidence on them.
        var held = confirmed.Length - 2 * (confirmed.Length / 3);
        var search = confirmed.Take(confirmed.Length - held).ToArray();
        var heldBack = confirmed.Skip(confirmed.Length - held).ToArray();

        var searchScore = RefitScore(inForce, search);
        var heldScore = RefitScore(inForce, heldBack);
        var candidates = new List<SourceSeparationCandidate>();
        foreach (var policy in new[] { "whole", "split", "hint" })
        {
            if (policy == inForce)
            {
                continue;
            }
            // 'split' answers only the boundaries it got a model verdict on; a
            // gap answered without the model is excluded and counted only as
            // excludedGaps.
            Func<SeparationGap, bool>? counts = policy switch
            {
                "split" => gap => !gap.RulesOnly,
                _ => null
            };
            var excluded = counts is null ? 0 : gaps.Count(gap => !counts(gap));
            var slice = counts is null ? gaps : gaps.Where(counts).ToArray();
            // When a filter applies, the policy in force is rescored on the same reduced gaps, so
            // both sides are compared on equal ground.
            var inForceSearch = counts is null ? searchScore : RefitScore(inForce, search, counts);
            var inForceHeld = counts is null ? heldScore : RefitScore(inForce, heldBack, counts);
            var candidateSearch = RefitScore(policy, search, counts);
            var candidateHeld = RefitScore(policy, heldBack, counts);
            // A gap counts here when the policy in force gets it right and the candidate gets it
            // wrong. One such gap holds the candidate back, whatever its score.
            var wrongAnswers = slice.Count(gap => Predict(inForce, gap) == gap.Truth && Predict(policy, gap) != gap.Truth);

            // The checks run in order and only the first failing one is kept, so a held candidate
            // shows a single reason. A null reason means the candidate passed every check.
            string? reason = null;
            if (confirmed.Length < MinimumFiles)
            {
                reason = $"too few confirmed files ({confirmed.Length} of {MinimumFiles})";
            }
            else if (!slice.Any(gap => Predict(policy, gap) != Predict(inForce, gap)))
            {
                reason = excluded > 0 && slice.Length == 0
                    ? $"no confirmed gap was read with the boundary model ({excluded} answered without it)"
                    : "it answers every confirmed gap the same as the policy in force";
            }
            else if (inForceSearch.Starts == 0 || inForceSearch.Continuations == 0
                     || inForceHeld.Starts == 0 || inForceHeld.Continuations == 0)
            {
                reason = "the evidence cannot express failure: each slice needs a confirmed start and a confirmed continuation";
            }
            else if (candidateSearch.Score <= inForceSearch.Score)
            {
                reason = $"not better on the search files ({candidateSearch.Score} against {inForceSearch.Score})";
            }
            else if (wrongAnswers > 0)
            {
                reason = $"it would turn {wrongAnswers} right answer{(wrongAnswers == 1 ? "" : "s")} wrong";
            }
            else if (candidateHeld.Score <= inForceHeld.Score)
            {
                reason = $"not better on the held-back files ({candidateHeld.Score} against {inForceHeld.Score})";
            }
            candidates.Add(new SourceSeparationCandidate(
                policy, candidateSearch, candidateHeld, wrongAnswers, reason, excluded));
        }

        // Among unheld candidates the best search score wins, and the held-back score only breaks
        // ties.
        var adopted = candidates
            .Where(candidate => candidate.Held is null)
            .OrderByDescending(candidate => candidate.Search.Score)
            .ThenByDescending(candidate => candidate.HeldBack.Score)
            .FirstOrDefault();

        string? retirement;
        // Retirement is checked only when no candidate was adopted. It returns "hint" as the named
        // policy and sets the last flag.
        if (adopted is null && (retirement = Retirement(inForce, confirmed.Length, heldScore, candidates)) is not null)
        {
            return new SourceSeparationKindReport(
                kind, inForce, confirmed.Length, unconfirmed, gaps.Length, filesOneDocument, filesHoldingSeveral,
                documentsSpanningFiles, searchScore, heldScore, candidates,
                retirement, "hint", true);
        }

        return new SourceSeparationKindReport(
            kind, inForce, confirmed.Length, unconfirmed, gaps.Length, filesOneDocument, filesHoldingSeveral,
            documentsSpanningFiles, searchScore, heldScore, candidates,
            adopted is not null ? "adopted"
                : "held: " + (candidates.OrderByDescending(candidate => candidate.Search.Score).FirstOrDefault()?.Held ?? "no candidate"),
            adopted?.Policy, false);
    }

    /// <summary>
    /// The retirement rule: with enough confirmed files and a policy in force
    /// other than the hint, the report names a retirement when the hint scores
    /// above the policy in force on the held-back files.
    /// </summary>
    private static string? Retirement(
        string inForce,
        int confirmedFiles,
        SourceSeparationSliceScore championHeld,
        IReadOnlyList<SourceSeparationCandidate> candidates)
    {
        // The hint cannot retire itself, and the same minimum file count applies as for adoption.
        if (inForce == "hint" || confirmedFiles < MinimumFiles)
        {
            return null;
        }
        var hint = candidates.FirstOrDefault(candidate => candidate.Policy == "hint");
        // The score used here is the unfiltered held-back score of the policy in force. A strict
        // greater-than is needed, so a tie keeps the policy in force.
        return hint is not null && hint.HeldBack.Score > championHeld.Score
            ? $"retired: the policy in force scores below the hint on the newest confirmations ({championHeld.Score} against {hint.HeldBack.Score} on the held-back files)"
            : null;
    }

    internal static (Dictionary<string, List<IReadOnlyList<SeparationGap>>> Kinds, int Unattributed) ReadLedger(
        SqliteConnection connection, SqliteTransaction? transaction, string jobId)
    {
        using var command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = """
            SELECT o.batch_id, o.right_page_number, o.verified_start, o.features_json
            FROM boundary_observations o LEFT JOIN batches b ON b.job_id = o.job_id AND b.batch_id = o.batch_id
            WHERE o.job_id = $job
            ORDER BY b.started_at, o.batch_id, o.right_page_number;
            """;
        command.Parameters.AddWithValue("$job", jobId);
        var observations = new Dictionary<string, (string Kind, List<SeparationGap> Gaps)>(StringComparer.Ordinal);
        var order = new List<string>();
        var unattributed = 0;
        using (var reader = command.ExecuteReader())
        {
            while (reader.Read())
            {
                var truth = reader.IsDBNull(2) ? (bool?)null : reader.GetInt32(2) != 0;
                using var document = JsonDocument.Parse(reader.GetString(3));
                bool Flag(string name, JsonElement source) =>
                    source.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.True;
                if (document.RootElement.TryGetProperty("source", out var source) && source.ValueKind == JsonValueKind.Object
                    && SourceSeparation.NormalizeKind(source.TryGetProperty("kind", out var kindElement)
                        && kindElement.ValueKind == JsonValueKind.String ? kindElement.GetString() : null) is { } kind
                    && source.TryGetProperty("file", out var fileElement)
                    && fileElement.ValueKind == JsonValueKind.String)
                {
                    var batchId = reader.GetString(0);
                    // The batch id is part of the key, so the same file arriving in two batches
                    // forms two separate files. The newline keeps the two parts from running
                    // together.
                    var key = batchId + "\n" + fileElement.GetString();
                    if (!observations.TryGetValue(key, out var observation))
                    {
                        // The kind of the first row seen for a key is used for the whole file.
                        observations[key] = observation = (kind, new List<SeparationGap>());
                        order.Add(key);
                    }
                    observation.Gaps.Add(new SeparationGap(
                        batchId,
                        reader.GetInt32(1),
                        kind,
                        source.TryGetProperty("separation", out var sep) && sep.ValueKind == JsonValueKind.String ? sep.GetString()! : "unknown",
                        fileElement.GetString()!,
                        Flag("fileStart", source),
                        Flag("detectedStart", source),
                        Flag("placedStart", source),
                        truth,
                        Flag("rulesOnly", source)));
                }
                else if (truth.HasValue)
                {
                    unattributed++;
                }
            }
        }
        var byKind = new Dictionary<string, List<IReadOnlyList<SeparationGap>>>(StringComparer.Ordinal);
        // Walking 'order' rather than the dictionary keeps the files of each kind in ledger order,
        // oldest first.
        foreach (var key in order)
        {
            var (kind, gaps) = observations[key];
            if (!byKind.TryGetValue(kind, out var files))
            {
                byKind[kind] = files = new List<IReadOnlyList<SeparationGap>>();
            }
            files.Add(gaps);
        }
        return (byKind, unattributed);
    }

    internal static SourceSeparationSliceScore RefitScore(
        string policy, IReadOnlyList<IReadOnlyList<SeparationGap>> slice, Func<SeparationGap, bool>? counts = null)
    {
        // Only these gaps are answerable; a gap the policy sat out on costs
        // neither a right answer nor a wrong one.
        var gaps = slice.SelectMany(file => file).Where(gap => counts?.Invoke(gap) ?? true).ToArray();
        // Truth is nullable, so a gap that a filter lets through without an answer is never
        // counted as correct.
        var correct = gaps.Count(gap => Predict(policy, gap) == gap.Truth);
        return new SourceSeparationSliceScore(
            slice.Count,
            gaps.Length,
            gaps.Count(gap => gap.Truth == true),
            gaps.Count(gap => gap.Truth == false),
            correct,
            gaps.Length - correct);
    }
}
