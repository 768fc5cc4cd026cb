/*
 * Decides whether to switch the single line-item table field's two repair switches (column
 * shifting and unbalanced-quantity repair) away from the schema's current values, by replaying
 * operator-checked documents under each alternative. ProposeAsync scores every alternative on one
 * document set and returns the ones that pass. RunAsync takes candidate settings and scores them
 * on a search set. It picks at most one winner, reserves a final document set for it through the
 * caller and then scores the winner on that set alone. Both methods apply the same acceptance rule
 * that Passes states, and both check each reading's fingerprint against the one given up front.
 */
namespace ZaldaRen.DocumentEngine;

using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using static TableRepairReplay;

internal static class TableRepairExperiment
{
    internal sealed record Truth(IReadOnlyList<LineItemRow> Rows, IReadOnlyDictionary<string, string> Fields);
    internal sealed record Reading(BarcodeBlindReading Raw, LookupPlan? Lookups = null, SupplementalTableResult? SupplementalTable = null, LayoutLineItemDescriptionMapper.DescriptionMap? DescriptionMap = null);
    internal sealed record Measurement(Settings Candidate, IReadOnlyList<PipelineScore> Scores);
    internal sealed record Result(string Outcome, Settings Winner, IReadOnlyList<Measurement> Search, IReadOnlyList<PipelineScore> Final, int ReaderCalls,
        IReadOnlyList<PipelineScore>? Training = null, IReadOnlyList<ScalarCollateralScore>? Collateral = null)
    { public bool? Adopted { get; init; } }
    internal sealed record Proposals(IReadOnlyList<Settings> Candidates, IReadOnlyList<Measurement> Measurements, int ReaderCalls);

    internal static async Task<Proposals> ProposeAsync(
        DocumentTypeSchema champion, IReadOnlyList<string> proposal,
        IReadOnlyDictionary<string, string> fingerprints,
        IReadOnlyDictionary<string, Truth> truth,
        Func<string, DocumentTypeSchema, CancellationToken, Task<Reading>> read,
        CancellationToken token = default)
    {
        token.ThrowIfCancellationRequested();
        // Snapshots the field list into a read-only wrapper so the schema handed to read and
        // MeasurePipeline stays the same for the whole run.
        champion = champion with { Fields = Array.AsReadOnly(champion.Fields.ToArray()) };
        string[] ids = [.. proposal]; Dictionary<string, string> sources = fingerprints.ToDictionary(x => x.Key, x => x.Value, StringComparer.Ordinal);
        // Copies the truth rows and fields into ordinal dictionaries, so later changes to the
        // caller's collections don't alter the expected answers mid-run.
        Dictionary<string, Truth> answers = truth.ToDictionary(x => x.Key, x => new Truth([.. x.Value.Rows], x.Value.Fields.ToDictionary(f => f.Key, f => f.Value, StringComparer.Ordinal)), StringComparer.Ordinal);
        FieldSchema[] tableFields = [.. champion.Fields.Where(x => x.Kind.Equals("line-items", StringComparison.OrdinalIgnoreCase))];
        // Needs at least four documents, each with a 64-hex-digit fingerprint and non-empty, fully
        // verified truth rows. Ids must be unique, and fingerprints must be unique ignoring case,
        // so two ids can't name the same source. The sources and answers counts must equal the id
        // count.
        if (tableFields.Length != 1 || ids.Length < 4 || sources.Count != ids.Length || answers.Count != ids.Length || ids.Any(string.IsNullOrWhiteSpace) || ids.Distinct(StringComparer.Ordinal).Count() != ids.Length || ids.Any(id => !sources.TryGetValue(id, out string? fingerprint) || fingerprint.Length != 64 || !fingerprint.All(Uri.IsHexDigit) || !answers.TryGetValue(id, out Truth? expected) || expected.Rows.Count == 0 || expected.Rows.Any(row => !row.Verified)) || ids.Select(id => sources[id]).Distinct(StringComparer.OrdinalIgnoreCase).Count() != ids.Length)
            throw new InvalidDataException("Table repair proposals need independent original training documents and operator truth.");
        Settings current = new(tableFields[0].ShiftLineItemColumns, tableFields[0].RepairUnbalancedQuantity);
        // Builds the four on/off combinations and drops the one equal to the schema's current
        // pair, so only real changes are measured.
        Settings[] alternatives = [.. new[]{ new Settings(false,false), new Settings(false,true), new Settings(true,false), new Settings(true,true) }.Where(x => x != current)];
        List<PipelineScore>[] scores = alternatives.Select(_ => new List<PipelineScore>()).ToArray();
        foreach (string id in ids)
        {
            token.ThrowIfCancellationRequested();
            // Each document is read once under the champion schema, and every alternative is
            // scored against that same reading; that is why ReaderCalls is just ids.Length.
            Reading source = await read(id, champion, token); token.ThrowIfCancellationRequested();
            // A fingerprint that differs from the one supplied up front means the source changed
            // after selection, and the whole proposal is rejected.
            if (!sources[id].Equals(source.Raw.SourceFingerprint, StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("Original training sources changed during table learning.");
            for (int i = 0; i < alternatives.Length; i++)
                scores[i].Add(MeasurePipeline(id, champion, alternatives[i], source.Raw.Pages, source.Raw.Answer, answers[id].Rows, answers[id].Fields, source.Lookups, source.SupplementalTable, source.DescriptionMap));
        }
        Measurement[] measurements = [.. alternatives.Select((setting, i) => new Measurement(setting, scores[i].AsReadOnly()))];
        // Keeps an alternative only if it scored every document and had at least two documents
        // already right before it. It must leave every table right with no regressed cells,
        // regressed or unconfirmed fields or new findings, and it must fix at least one table that
        // was wrong before.
        return new(measurements.Where(x =>
                x.Scores.Count == ids.Length
                && x.Scores.Count(score => score.Table.BeforeRight) >= 2
                && x.Scores.All(score => score.Table.AfterRight && score.Table.RegressedCells == 0
                    && score.RegressedFields == 0 && score.UnconfirmedFields == 0 && score.NewFindings == 0)
                && x.Scores.Any(score => !score.Table.BeforeRight)).Select(x => x.Candidate).ToArray(),
            measurements, ids.Length);
    }

    internal static async Task<Result> RunAsync(
        DocumentTypeSchema champion, IReadOnlyList<string> proposal, IReadOnlyList<string> search, IReadOnlyList<string> final,
        IReadOnlyDictionary<string, string> fingerprints,
        IReadOnlyDictionary<string, Truth> truth,
        IReadOnlyList<Settings> candidates,
        Func<string, DocumentTypeSchema, CancellationToken, Task<Reading>> read,
        Func<Settings, IReadOnlyList<FinalSource>, CancellationToken, Task<bool>> reserve,
        CancellationToken token = default)
    {
        token.ThrowIfCancellationRequested();
        champion = champion with { Fields = Array.AsReadOnly(champion.Fields.ToArray()) };
        string[] proposalIds = [.. proposal]; string[] searchIds = [.. search]; string[] finalIds = [.. final];
        string[] allIds = [.. proposalIds.Concat(searchIds).Concat(finalIds)];
        Dictionary<string, string> sources = fingerprints.ToDictionary(x => x.Key, x => x.Value, StringComparer.Ordinal);
        Dictionary<string, Truth> answers = truth.ToDictionary(x => x.Key, x => new Truth([.. x.Value.Rows], x.Value.Fields.ToDictionary(f => f.Key, f => f.Value, StringComparer.Ordinal)), StringComparer.Ordinal);
        FieldSchema[] tableFields = [.. champion.Fields.Where(x => x.Kind.Equals("line-items", StringComparison.OrdinalIgnoreCase))];
        // Proposal ids are checked together with search and final ids, so no id or fingerprint can
        // appear in two partitions; each partition needs at least four documents.
        if (tableFields.Length != 1 || proposalIds.Length < 4 || searchIds.Length < 4 || finalIds.Length < 4 || allIds.Any(string.IsNullOrWhiteSpace) || allIds.Distinct(StringComparer.Ordinal).Count() != allIds.Length || sources.Count != allIds.Length || allIds.Any(id => !sources.TryGetValue(id, out string? fingerprint) || fingerprint.Length != 64 || !fingerprint.All(Uri.IsHexDigit) || !answers.TryGetValue(id, out Truth? expected) || expected.Rows.Count == 0 || expected.Rows.Any(row => !row.Verified)) || sources.Values.Distinct(StringComparer.OrdinalIgnoreCase).Count() != allIds.Length)
            throw new InvalidDataException("Table repair learning requires distinct original training, search and final documents with operator truth.");
        // Candidates are deduplicated, the current pair is dropped, and the rest are ordered false
        // before true on ShiftColumns and then RepairQuantity. This order breaks ties in the
        // winner choice below.
        Settings current = new(tableFields[0].ShiftLineItemColumns, tableFields[0].RepairUnbalancedQuantity); Settings[] settings = [.. candidates.Distinct().Where(x => x != current).OrderBy(x => x.ShiftColumns).ThenBy(x => x.RepairQuantity)];
        List<Measurement> measurements = []; int calls = 0;
        // Returns a null winner when nothing differs from the current settings; no document is
        // read.
        if (settings.Length == 0) return new("no-candidates", null!, [], [], 0);
        // Reads each document of a partition once and scores every given setting on that reading.
        // calls counts reads across both the search and final replays.
        async Task<IReadOnlyList<Measurement>> Replay(string[] partition, IReadOnlyList<Settings> settings)
        {
            List<PipelineScore>[] scores = settings.Select(_ => new List<PipelineScore>()).ToArray();
            foreach (string id in partition)
            {
                token.ThrowIfCancellationRequested();
                Reading source = await read(id, champion, token); calls++;
                token.ThrowIfCancellationRequested();
                if (!sources[id].Equals(source.Raw.SourceFingerprint, StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("Original table sources changed during learning.");
                for (int i = 0; i < settings.Count; i++)
                {
                    token.ThrowIfCancellationRequested();
                    scores[i].Add(MeasurePipeline(id, champion, settings[i], source.Raw.Pages, source.Raw.Answer, answers[id].Rows, answers[id].Fields, source.Lookups, source.SupplementalTable, source.DescriptionMap));
                }
            }
            return [.. settings.Select((setting, i) => new Measurement(setting, scores[i].AsReadOnly()))];
        }
        measurements.AddRange(await Replay(searchIds, settings));
        // Applies the acceptance rule to the search set, then prefers the candidate that fixed the
        // most tables. For example, if A fixes one of four search tables and B fixes two, B wins.
        // On a tie, the stable sort keeps the earlier candidate in the ordering above.
        Measurement? winner = measurements.Where(x => x.Scores.Count == searchIds.Length
                && x.Scores.Count(score => score.Table.BeforeRight) >= 2
                && x.Scores.All(score => score.Table.AfterRight && score.Table.RegressedCells == 0
                    && score.RegressedFields == 0 && score.UnconfirmedFields == 0 && score.NewFindings == 0)
                && x.Scores.Any(score => !score.Table.BeforeRight))
            .OrderByDescending(x => x.Scores.Count(score => !score.Table.BeforeRight && score.Table.AfterRight))
            .FirstOrDefault();
        // No candidate met the rule on the search set, so the final documents are never read.
        if (winner is null) return new("search-held", null!, measurements.AsReadOnly(), [], calls);
        token.ThrowIfCancellationRequested();
        // The final ids with their fingerprints are passed to reserve, so the caller can record
        // which documents this winner will be validated on.
        ReadOnlyCollection<FinalSource> sealedSources = Array.AsReadOnly(finalIds.Select(id => new FinalSource(id, sources[id])).ToArray());
        bool reserved = await reserve(winner.Candidate, sealedSources, token);
        token.ThrowIfCancellationRequested();
        // When reserve returns false, the run stops with the winner named but no final scores and
        // no final reads.
        if (!reserved) return new("validation-already-reserved", winner.Candidate, measurements.AsReadOnly(), [], calls);
        // Only the winner is replayed on the final set, so those documents play no part in
        // choosing it.
        IReadOnlyList<PipelineScore> validation = (await Replay(finalIds, [winner.Candidate]))[0].Scores;
        return new(Passes(validation) ? "validated" : "validation-held", winner.Candidate, measurements.AsReadOnly(), validation, calls);
    }

    /// <summary>
    /// Needs at least four scores, and at least two tables must have been right before the change.
    /// Every table must be right after it with no regressions, unconfirmed fields or new findings,
    /// and at least one table must have been fixed. For example, three tables right before and one
    /// wrong, all four right after, passes. All four right before fails, since nothing was fixed.
    /// </summary>
    internal static bool Passes(IReadOnlyList<PipelineScore> scores) =>
        scores.Count >= 4 && scores.Count(x => x.Table.BeforeRight) >= 2 && scores.All(x => x.Table.AfterRight && x.Table.RegressedCells == 0
            && x.RegressedFields == 0 && x.UnconfirmedFields == 0 && x.NewFindings == 0)
        && scores.Any(x => !x.Table.BeforeRight);
}
