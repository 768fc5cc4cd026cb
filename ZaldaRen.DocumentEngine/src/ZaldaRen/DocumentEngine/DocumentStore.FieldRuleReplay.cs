/*
 * Replays, re-measures and compares searched field rules over a job's checked examples, and loads
 * the evidence they share. ReplayFieldRules moves a training window through arrival order and
 * grades each field's search on the files that follow it. It carries each adopted set into the
 * next window and can compare results with a baseline database read by ReadBaselineFields.
 * RemeasureFieldRules trains and decides one field on a source-grouped split, then scores the
 * answers on edited and unedited examples separately. WeekOneFieldRules searches every field once
 * over all examples and lists what each document needing review got from the transfer, the model,
 * the searched-ahead set and a fresh run. Evidence comes from the store's snapshot through
 * LoadBarrageEvidence or from a bare connection through ReadBarrageEvidenceReadOnly, and both
 * finish in BuildBarrageEvidence.
 */
using System.Buffers;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO.Compression;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Threading.Channels;
using Microsoft.Data.Sqlite;
using SQLitePCL;
using SkiaSharp;
using ZaldaRen.SemanticReader;

namespace ZaldaRen.DocumentEngine;

internal sealed partial class DocumentStore : IDisposable
{
    /// <summary>
    /// Replays the searched-rule barrage over a job's checked examples one week at a time. Week N
    /// learns from the first N × <paramref name="cycleSize"/> files in arrival order and is measured
    /// on the next <paramref name="cycleSize"/> files. When a baseline database is given, each held
    /// example is also compared with the baseline's value for the same file.
    /// </summary>
    public object ReplayFieldRules(string jobId, int cycleSize = 25, string? profile = null, int secondsPerField = 3,
        string? baselineDatabase = null)
    {
        // Evidence is read once, so every week is cut from the same snapshot of examples and
        // documents.
        var evidence = LoadBarrageEvidence(jobId);
        // Without a baseline database the dictionary is empty, which skips the per-field
        // comparison below and reports FrozenBaseline as null.
        var baseline = baselineDatabase is null
            ? new Dictionary<string, Dictionary<string, string>>(StringComparer.OrdinalIgnoreCase)
            : ReadBaselineFields(baselineDatabase);
        var tuning = SearchProfile.Named(profile);
        // Only files with a verified type are kept, still in arrival order, so window sizes count
        // checked files only.
        var arrival = evidence.Arrival.Where(evidence.VerifiedTypes.ContainsKey).ToList();
        var adopted = new Dictionary<(string Type, string Field), AdoptedFieldRules>();
        var weeks = new List<object>();
        // The loop continues while at least one file lies past the training window. With 60 files
        // and a cycle of 25, the first pass trains on 25 and holds 25, the second trains on 50 and
        // holds the last 10, and a third is not run because 75 is not below 60.
        for (var week = 1; week * cycleSize < arrival.Count; week++)
        {
            var known = arrival.Take(week * cycleSize).ToHashSet(StringComparer.Ordinal);
            // The held window is the cycleSize files right after the training window, or fewer on
            // the last pass.
            var next = arrival.Skip(week * cycleSize).Take(cycleSize).ToHashSet(StringComparer.Ordinal);
            // This counts every field whose search returned a set this pass, including fields
            // already adopted in earlier passes.
            var newlyAdopted = 0;
            var on = 0; var wrong = 0; var unknowns = 0; var attempts = 0;
            var examples = 0; var priorCorrect = 0; var realised = 0; var regressed = 0; var rescued = 0;
            var clock = Stopwatch.StartNew();
            foreach (var (key, whole) in evidence.Examples)
            {
                // First throws when the evidence lists no field entry for this key.
                var label = evidence.Fields.First(item => item.Type == key.Type && item.Field == key.Field).Kind;
                var forTraining = whole.Where(example => known.Contains(example.Original)).ToList();
                var held = whole.Where(example => next.Contains(example.Original)).ToList();
                // The set adopted on the previous pass, or null on the first pass or after a
                // rejection, is handed to the search as its prior set.
                adopted.TryGetValue(key, out var hands);
                var ground = RuleSearch.Barrage(forTraining, label, hands, TimeSpan.FromSeconds(secondsPerField),
                        null, 60000, tuning);
                attempts += ground.CandidatesTried;
                var set = ground.Adopted;
                // When nothing is adopted, the earlier set is dropped so the next pass starts
                // without it, and every held example counts as unknown.
                if (set is null)
                {
                    adopted.Remove(key);
                    unknowns += held.Count;
                }
                else
                {
                    adopted[key] = set;
                    newlyAdopted++;
                    // Item1 holds the right, wrong and declined tallies for the held examples.
                    var evaluation = RuleSearch.Evaluate(set.Rules, held, label, set.Shape, set.Repair, set.Form).Item1;
                    on += evaluation.Right;
                    wrong += evaluation.Wrong;
                    unknowns += evaluation.Declined;
                }
                if (baseline.Count == 0) continue;
                foreach (var example in whole.Where(example => next.Contains(example.Original)))
                {
                    // The baseline is keyed by bare file name, compared without regard to case, so
                    // files of the same name in different folders share one baseline entry.
                    var answer = Path.GetFileName(evidence.Documents[example.Original].SourceName ?? "");
                    // Held files that the baseline lacks are skipped and left out of the examples
                    // count.
                    if (!baseline.TryGetValue(answer, out var fields)) continue;
                    var before = fields.GetValueOrDefault(key.Field);
                    var model = set is null ? null : RuleSearch.Answer(set, example.AllPages, example.Layout, out _, example.Facts)?.Value;
                    var beforeRight = Spaced(before, example.Answer, label);
                    // When the model gives no answer, the baseline value stands in, so a decline
                    // can neither regress nor rescue. For example, a wrong baseline and a right
                    // model answer count once under realised and once under rescued.
                    var afterRight = Spaced(model ?? before, example.Answer, label);
                    examples++;
                    if (beforeRight) priorCorrect++;
                    if (afterRight) realised++;
                    if (model is not null && beforeRight && !afterRight) regressed++;
                    if (model is not null && !beforeRight && afterRight) rescued++;
                }
            }
            // The reported Week is the loop index plus one, so the first pass appears as Week 2.
            // Graded leaves out unknowns.
            weeks.Add(new
            {
                Week = week + 1,
                Training = known.Count,
                Held = next.Count,
                NewlyAdopted = newlyAdopted,
                On = on,
                Wrong = wrong,
                Unknown = unknowns,
                Graded = on + wrong,
                Attempts = attempts,
                Seconds = Math.Round(clock.Elapsed.TotalSeconds, 1),
                FrozenBaseline = baseline.Count == 0 ? null : new { examples, priorCorrect, modelCorrect = realised,
                    regressed, rescued },
            });
        }
        return new { Profile = tuning.Name, SecondsPerField = secondsPerField, weeks };
    }
    /// <summary>
    /// Returns the decision, then four scores and two counts. The scores are model answers on all
    /// answered examples, confirmed answers on those same examples, model answers on edited
    /// examples and confirmed answers on unedited ones. The counts are the numbers of edited and
    /// unedited examples.
    /// </summary>
    internal (FieldTrainingDecision, OwnNameScore, OwnNameScore, OwnNameScore, OwnNameScore, int, int) RemeasureFieldRules(
        string jobId, string type, string field, int seconds)
    {
        var evidence = LoadBarrageEvidence(jobId);
        // The lookup snapshot stays open until the method returns and supplies both the initial
        // delivery and the keyed examples.
        using var readAhead = OpenLookupSnapshotPlanQuietly(jobId);
        var deliver = LookupDelivery(readAhead, evidence.Job, type, field);
        // First throws if the job's evidence has no entry for this type and field.
        var kind = evidence.Fields.First(item => item.Type == type && item.Field == field).Kind;
        // Examples are split by source where one exists and otherwise by the original file,
        // so examples from one source stay together on the same side of the split.
        var slices = LearningSplitFor(jobId, evidence.Examples[(type, field)].Select(example =>
            new LearningSplit.Member(example.Original, example.Source ?? "document:" + example.Original, type)));
        var examples = Keyed(evidence.Examples[(type, field)], readAhead, evidence.Job, type, field, evidence.Documents);
        // In-force sets are keyed by upper-cased type and field, and a miss leaves inForce null.
        evidence.InForce.TryGetValue((type.ToUpperInvariant(), field.ToUpperInvariant()), out var inForce);
        var decision = RuleSearch.TrainAndDecide(examples, slices, kind, inForce,
            budget: TrainingBudget.OfTime(TimeSpan.FromSeconds(seconds)), initial: deliver);
        // If the decision adopted nothing, the set already in force answers instead. If neither
        // exists, no example is answered and all scores and counts run over an empty sequence.
        var set = decision.Outcome.Adopted ?? inForce;
        // Examples the set declines are dropped, so every score and count below covers answered
        // examples only.
        var generalised = examples.Select(example => (Example: example,
                Answer: set is null ? null : RuleSearch.Answer(set, example.AllPages, example.Layout ?? "unrecognised", out _)?.Value))
                                  .Where(item => item.Answer is not null).ToList();
        return (decision,
                RuleSearch.Score(generalised.Select(item => (item.Answer, item.Example))),
                RuleSearch.Score(generalised.Select(item => (item.Example.Answer, item.Example))),
                RuleSearch.Score(generalised.Select(item => (item.Answer, item.Example))
                                            .Where(item => Wrote(item.Example))),
                RuleSearch.Score(generalised.Select(item => (item.Example.Answer, item.Example))
                                            .Where(item => !Wrote(item.Example))),
                generalised.Count(item => Wrote(item.Example)),
                generalised.Count(item => !Wrote(item.Example)));
        // An example was written when its confirmed answer is not the value first predicted for it.
        bool Wrote(SearchExample example) => example.Predicted is null || !example.Answers(example.Predicted, kind);
    }
    /// <summary>
    /// Runs the barrage once per field over all of a job's examples, then compares the adopted and
    /// searched-ahead answers for each document with the fields a fresh run wrote for the same file.
    /// </summary>
    public object WeekOneFieldRules(string jobId, string freshDatabase, int secondsPerField = 8)
    {
        // A fresh database is required here, unlike in the replay, so its values always appear in
        // the gaps.
        var evidence = LoadBarrageEvidence(jobId);
        var baseline = ReadBaselineFields(freshDatabase);
        var adopted = new Dictionary<(string Type, string Field), AdoptedFieldRules>();
        var searchedAhead = new Dictionary<(string Type, string Field), AdoptedFieldRules>();
        var fields = new List<object>();
        foreach (var ((type, field), whole) in evidence.Examples)
        {
            var label = evidence.Fields.First(item => item.Type == type && item.Field == field).Kind;
            // Each field is searched over all of its examples with no prior set and only a time
            // budget.
            var barrage = RuleSearch.Barrage(whole, label,
                    null, TimeSpan.FromSeconds(secondsPerField));
            var won = barrage.Adopted;
            // Keys are upper-cased so the lookups below match whatever case the evidence uses. A
            // challenger is kept only when nothing was adopted, so no key appears in both maps.
            if (won is not null)
                adopted[(type.ToUpperInvariant(), field.ToUpperInvariant())] = won;
            else if (barrage.Challenger is { } ahead)
                searchedAhead[(type.ToUpperInvariant(), field.ToUpperInvariant())] = ahead;
            // Tallies come from the adopted set when there is one and otherwise from the
            // challenger. Rules are listed only for an adopted set, so a field answered only by a
            // challenger shows an empty rule list.
            var answering = won ?? barrage.Challenger;
            fields.Add(new
            {
                Type = type, Field = field, Adopted = won is not null, barrage.Decision,
                HeldBack = answering is null ? null : new[] { answering.HeldBack.Right, answering.HeldBack.Wrong, answering.HeldBack.Declined },
                Searched = answering is null ? null : new[] { answering.ModelOnAnswered.Right, answering.ModelOnAnswered.Wrong, answering.ModelOnAnswered.Declined },
                Rules = barrage.Adopted?.Rules.Select(rule => rule.Description).ToArray() ?? Array.Empty<string>(),
                ByLayout = answering is null ? null : LayoutTallies(answering, whole, label),
            });
        }
        var gaps = new List<object>();
        // Gaps are listed only for documents that still need review.
        foreach (var document in evidence.Documents.Values.Where(document => document.NeedsReview))
        {
            var source = Path.GetFileName(document.SourceName ?? "");
            // A file missing from the fresh run gives a null map, and its Baseline values then
            // come out null.
            var before = baseline.GetValueOrDefault(source);
            // The field list is matched to the document type with exact, case-sensitive equality.
            foreach (var (type, field, label) in evidence.Fields.Where(item => item.Type == document.DocumentType))
            {
                // The first field on the document whose name matches, ignoring case, supplies the
                // transferred value and source.
                var transferred = document.Fields.FirstOrDefault(transferred => transferred.Name.Equals(field, StringComparison.OrdinalIgnoreCase));
                var model = adopted.TryGetValue((type.ToUpperInvariant(), field.ToUpperInvariant()), out var rules)
                    ? RuleSearch.Answer(rules, document.Pages, document.RecognisedLayoutId ?? "unrecognised", out _)?.Value : null;
                var research = searchedAhead.TryGetValue((type.ToUpperInvariant(), field.ToUpperInvariant()), out var ahead)
                    ? RuleSearch.Answer(ahead, document.Pages, document.RecognisedLayoutId ?? "unrecognised", out _)?.Value : null;
                gaps.Add(new
                {
                    Source = source, Type = type, Field = field, Label = label,
                    document.RecognisedLayoutId,
                    TransferredUnmodified = transferred?.Value,
                    ResearchValue = research,
                    TransferredFromSearchedSource = transferred?.Source?.StartsWith(SearchedSourcePrefix, StringComparison.Ordinal) is true,
                    document.NeedsReview,
                    ModelValue = model,
                    Baseline = before?.GetValueOrDefault(field),
                });
            }
        }
        return new { Week = 2, SecondsPerField = secondsPerField, fields, gaps };
    }
    /// <summary>
    /// Splits the examples into fixed held-back and remaining files, then evaluates the set on each
    /// part within every layout group. Examples with no layout are grouped under "unrecognised".
    /// </summary>
    private static Dictionary<string, object> LayoutTallies(AdoptedFieldRules set,
        IReadOnlyList<SearchExample> examples, string kind)
    {
        var (held, unused) = RuleSearch.FixedHeldBack(examples);
        var tallies = new Dictionary<string, object>(StringComparer.Ordinal);
        foreach (var group in examples.GroupBy(example => example.Layout ?? "unrecognised", StringComparer.Ordinal))
            tallies[group.Key] = new
            {
                HeldBack = RuleSearch.Evaluate(set.Rules, [.. group.Where(example => held.Contains(example.Original))], kind, set.Shape, set.Repair, set.Form).Tally,
                Rest = RuleSearch.Evaluate(set.Rules, [.. group.Where(example => unused.Contains(example.Original))], kind, set.Shape, set.Repair, set.Form).Tally,
            };
        return tallies;
    }
    // Whether a value read for a file is its confirmed answer; no value is never right.
    private static bool Spaced(string? value, string answer, string kind) =>
        value is not null && RuleSearch.Same(value, answer, kind, held: false);
    /// <summary>
    /// Opens the database read-only and maps each document's bare file name to its fields, keyed by
    /// field name without regard to case.
    /// </summary>
    private Dictionary<string, Dictionary<string, string>> ReadBaselineFields(string database)
    {
        var result = new Dictionary<string, Dictionary<string, string>>(StringComparer.OrdinalIgnoreCase);
        var builder = new SqliteConnectionStringBuilder { DataSource = database, Mode = SqliteOpenMode.ReadOnly };
        using var connection = new SqliteConnection(builder.ToString());
        connection.Open();
        using var command = connection.CreateCommand();
        command.CommandText = "SELECT document_json FROM batch_documents;";
        using var reader = command.ExecuteReader();
        while (reader.Read())
        {
            DocumentResult? document;
            // Rows whose JSON does not parse, or parses to null, are skipped instead of ending the
            // read.
            try { document = JsonSerializer.Deserialize<DocumentResult>(reader.GetString(0), _json); }
            catch (JsonException) { continue; }
            if (document is null) continue;
            // A later row for the same file name replaces an earlier one. Within one document,
            // duplicate field names keep the first value, so a document with Total twice and then
            // TOTAL keeps the first Total value.
            result[Path.GetFileName(document.SourceName ?? "")] = document.Fields.GroupBy(field => field.Name, StringComparer.OrdinalIgnoreCase)
                .ToDictionary(group => group.Key, group => group.First().Value, StringComparer.OrdinalIgnoreCase);
        }
        return result;
    }
    private BarrageEvidence LoadBarrageEvidence(string jobId)
    {
        // The evidence is built inside ReadSnapshot, with the connection and transaction it
        // supplies.
        return ReadSnapshot(delegate(SqliteConnection connection, SqliteTransaction? transaction)
        {
            return LoadBarrageEvidence(connection, transaction, jobId);
        });
    }
    private BarrageEvidence LoadBarrageEvidence(SqliteConnection connection, SqliteTransaction? transaction, string jobId)
    {
        // A job deleted since the call began ends the read with an InvalidDataException.
        var job = ReadJob(transaction, jobId) ?? throw new InvalidDataException("The job no longer exists.");
        var searched = ReadAdoptedFieldRules(transaction, jobId);
        // When a handler is attached, it is told whether the current thread holds the _gate lock
        // while the evidence is read.
        Diagnostics.BarrageEvidenceRead?.Invoke(Monitor.IsEntered(_gate));
        return BuildBarrageEvidence(connection, transaction, job, searched, _json, CompanyTimeZone);
    }
    /// <summary>
    /// Builds the same evidence from a bare connection with no store instance. It reads the job
    /// definition directly and rebuilds the in-force rule map from the stored search rows.
    /// </summary>
    internal static BarrageEvidence ReadBarrageEvidenceReadOnly(SqliteConnection connection, string jobId,
        JsonSerializerOptions json, TimeZoneInfo? zone = null)
    {
        JobDefinition job;
        using (var command = connection.CreateCommand())
        {
            command.CommandText = "SELECT definition_json FROM jobs WHERE job_id = $j;";
            command.Parameters.AddWithValue("$j", jobId);
            // A missing row makes the scalar something other than a string, which throws "does not
            // exist". JSON that deserializes to null throws "cannot be read".
            job = JsonSerializer.Deserialize<JobDefinition>(command.ExecuteScalar() as string ?? throw new InvalidDataException("The job does not exist."), json)
                  ?? throw new InvalidDataException("The job cannot be read.");
        }
        var searched = new Dictionary<(string, string), AdoptedFieldRules>();
        using (var command = connection.CreateCommand())
        {
            // Rows are read oldest first, with rowid breaking ties, so for each type and field the
            // latest row decides what stays in force.
            command.CommandText = "SELECT document_type, field_name, rules_json FROM searched_rules WHERE job_id = $j ORDER BY searched_at, rowid;";
            command.Parameters.AddWithValue("$j", jobId);
            using var reader = command.ExecuteReader();
            while (reader.Read())
            {
                // Keys are upper-cased to match the in-force lookups made elsewhere with
                // upper-cased names.
                var key = (reader.GetString(0).ToUpperInvariant(), reader.GetString(1).ToUpperInvariant());
                AdoptedFieldRules? adopted = null;
                var text = reader.GetString(2).TrimStart();
                // Only text that begins with a brace after leading whitespace is parsed. Any other
                // text counts as no adopted set.
                if (text.StartsWith('{'))
                    try
                    {
                        var parsed = JsonSerializer.Deserialize<AdoptedFieldRules>(text, json);
                        // A set is kept only when it acts, is current, is whole and wins.
                        // Otherwise it is treated the same as unreadable JSON.
                        if (parsed is { Acts: true, Current: true } && RuleSearch.Whole(parsed) && parsed.Wins)
                            adopted = parsed;
                    }
                    catch (JsonException)
                    {
                    }
                // A later row that fails these checks removes an earlier kept set for the same
                // key. If the first row is valid and the second is not, the key ends up with no
                // entry.
                if (adopted is null) searched.Remove(key);
                else searched[key] = adopted;
            }
        }
        // No transaction is passed, and without a zone the local time zone is used instead of the
        // store's company zone.
        return BuildBarrageEvidence(connection, null, job, searched, json, zone ?? TimeZoneInfo.Local);
    }
}
