/*
 * Runs one time-boxed round of rule search for a job and returns one report per field it reached a
 * result for. It loads the job's evidence, splits examples into train, validation and test slices
 * by document, and orders the fields. Each field is then trained with a share of the budget, and
 * cross-type decisions follow. Every rule set, new or already in force, is re-scored with checks
 * that need no truth over the verified documents. Results and per-field search state are written
 * in a single transaction, and fields whose learning was reset during the round are left out. The
 * shared _barrageSeen map, keyed by job and upper-cased type and field, gets a "0:" mark when a
 * field is first met. After the commit it takes the stamp of each settled field, and a field whose
 * stamp still matches is skipped.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Microsoft.Data.Sqlite;

namespace ZaldaRen.DocumentEngine;

internal sealed partial class DocumentStore : IDisposable
{
    /// <summary>
    /// Sets unfinished when a budget or yield stop leaves fields with test examples unsearched, or
    /// when a searched field does not settle. Sets markedSearched to the number of settled fields
    /// that were stamped, which stays zero when the job may not be written.
    /// </summary>
    private IReadOnlyList<RuleSearchReport> SearchRulesUnderGate(
        string jobId,
        int budgetSeconds,
        Func<bool>? yield,
        out bool unfinished,
        out int markedSearched)
    {
        var started = Stopwatch.StartNew();
        // A zero or negative budgetSeconds becomes one second.
        var budget = TimeSpan.FromSeconds(Math.Max(1, budgetSeconds));
        unfinished = false;
        markedSearched = 0;
        // Taken before the evidence is loaded, so answers retired after this point can be found in
        // the save transaction and their fields held back.
        var resetMark = LearningResetMark(jobId);
        var evidence = LoadBarrageEvidence(jobId);
        MeasureAndRecordOwnNames(jobId, evidence);
        var (job, saved, verifiedResults, _, verifiedTypes, fields, examples) = evidence;
        // Each example joins the split under its document id. A missing Source falls back to
        // "document:" plus that id, so documents without a source are still split one by one.
        var split = LearningSplitFor(jobId, examples
            .SelectMany(pair => pair.Value.Select(example => 
                new LearningSplit.Member(example.Original, 
                    example.Source ?? "document:" + example.Original, pair.Key.Type))));
        var states = ReadFieldSearchStates(jobId);
        // The slice an example's document falls in; documents outside the split train.
        LearningSlice LearningSliceOf(SearchExample example) => split.GetValueOrDefault(example.Original);
        // Only the document id decides; the type argument is not consulted.
        bool IsTest(string documentId, string type) => split.GetValueOrDefault(documentId) == LearningSlice.Test;
        List<SearchExample> TestingExamples(string type, string field) =>
            [.. examples[(type, field)].Where(example => LearningSliceOf(example) == LearningSlice.Test)];
        // A field none of whose examples trains can only be verified.
        bool IsVerifyOnly(string type, string field) =>
            !examples[(type, field)].Any(example => LearningSliceOf(example) == LearningSlice.Train);
        // Takes the Kind of the first matching field record, and falls back to "text" when there
        // is no match or the Kind is null.
        string RecordedSimpleField(string id, string type, string field) =>
            fields.FirstOrDefault(item => item.Type == type && item.Field == field).Kind ?? "text";
        // The same field under the job's other types, of the same kind: its examples are pooled.
        IEnumerable<(string Type, string Field)> PooledNamesAcross(string id, string type, string field) =>
            examples.Keys.Where(key => !key.Type.Equals(type, StringComparison.OrdinalIgnoreCase)
                && key.Field.Equals(field, StringComparison.OrdinalIgnoreCase)
                && RecordedSimpleField(id, key.Type, key.Field).Equals(RecordedSimpleField(id, type, field), StringComparison.OrdinalIgnoreCase));
        IEnumerable<SearchExample> ExamplesForName(string id, (string Type, string Field) name) => examples[name];
        // What the field's confirmed answers looked like when searched; a settled field whose
        // stamp has not moved is not searched again.
        string SearchStamp(string id, string type, string field) =>
            evidence.Stamps.GetValueOrDefault((type, field)) ?? "0:";
        (string, string, string) SeenKey(string id, string type, string field) =>
            (id, type.ToUpperInvariant(), field.ToUpperInvariant());
        // TryAdd writes "0:" only for a key not yet seen, so a stamp kept from an earlier round is
        // not overwritten. For example, with no stored stamp the mark and SearchStamp are both
        // "0:" and the field is skipped. With a stamp of "3:x" they differ, and the field is
        // searched.
        void MarkSearchStarted(string id, string type, string field)
        {
            lock (_barrageSeen) _barrageSeen.TryAdd(SeenKey(id, type, field), "0:");
        }
        bool ShouldSearchField(string id, string type, string field)
        {
            // _barrageSeen outlives this call and is reached from other calls, so it is only
            // touched under its own lock here.
            lock (_barrageSeen)
                return _barrageSeen.GetValueOrDefault(SeenKey(id, type, field)) != SearchStamp(id, type, field);
        }
        // Fields with training examples come first, because false sorts before true. Ties go to
        // more test examples, then more non-test examples, then more examples overall.
        var order = examples
            .OrderBy(item => IsVerifyOnly(item.Key.Type,
                                                item.Key.Field))
            .ThenByDescending(item => TestingExamples(
                item.Key.Type, item.Key.Field).Count)
            .ThenByDescending(item => item.Value.Count(example =>
                !IsTest(example.Original, item.Key.Type)))
            .ThenByDescending(item => item.Value.Count)
            .ToList();
        var reports = new List<RuleSearchReport>();
        var adopted = new Dictionary<(string DocumentType, string Field), (AdoptedFieldRules? Rules, RuleSearchReport Report)>();
        var retiredDuring = new HashSet<(string DocumentType, string Field)>();
        var trainingState = new
            List<(string DocumentType, string Field, FieldSearchState State)>();
        // Counts fields with at least one test example. It sets each field's share of the time and
        // tells whether a stop early leaves the round unfinished.
        var budgeted = order.Count(item => TestingExamples(
            item.Key.Type, item.Key.Field).Count > 0);
        // Restarting here keeps evidence loading out of the search budget.
        started.Restart();
        // The lookup snapshot is opened only when some field has a test example; otherwise Limit
        // receives null.
        using var lookups = budgeted > 0 ? OpenLookupSnapshotPlanQuietly(jobId) : null;
        // The job's lookup delivery for a field, when it has one.
        Func<string, string>? Limit(string type, string field) => LookupDelivery(lookups, job, type, field);
        var searched = new List<((string JobId, string DocumentType, string Field) Scope, string Stamp)>();
        var errors = 0;
        var premised = 0;
        var confirmedLabels = 0;
        var confirmedSpellings = 0;
        var alwaysSpaced = 0;
        foreach (var ((documentType, field), found) in order)
        {
            // && binds tighter than ||, so the time budget stops the loop only after at least one
            // field has started, while a yield request stops it at once.
            if (premised > 0 && started.Elapsed > budget || yield?.Invoke() == true)
            {
                // Once no field with test examples is left, stopping does not mark the round
                // unfinished.
                if (budgeted <= 0)
                {
                    break;
                }
                unfinished = true;
                break;
            }
            MarkSearchStarted(jobId, documentType, field);
            if (!ShouldSearchField(jobId, documentType, field))
            {
                continue;
            }
            var kind = RecordedSimpleField(jobId, documentType, field);
            // Saved rule sets are keyed by upper-cased type and field.
            var rulesInForce = saved.TryGetValue(
                (documentType.ToUpperInvariant(), field.ToUpperInvariant()), out var inForce)
                ? inForce
                : null;
            // Document ids of the field's own examples. Pooled examples from those documents are
            // dropped, so each document counts once.
            var ownExamples = found
                .Select(example => example.Original)
                .ToHashSet(StringComparer.Ordinal);
            var pooledExamples = PooledNamesAcross(jobId, documentType, field)
                .SelectMany(name => ExamplesForName(jobId, name))
                .Where(example => !ownExamples.Contains(example.Original))
                .ToList();
            var pooledIds = pooledExamples
                .Select(example => example.Original)
                .ToHashSet(StringComparer.Ordinal);
            // When nothing is pooled, the own examples are used without copying.
            var usedExamples = pooledExamples.Count == 0 ? found
                               : found.Concat(pooledExamples).ToList();
            var remaining = budget - started.Elapsed;
            // Share the remaining budget across the fields still to search,
            // so the round is bounded by the budget and every field gets an
            // equal slice of it; a field that settles early leaves its share
            // to the next.
            var fieldBudget = TimeSpan.FromSeconds(Math.Max(2, 
                remaining.TotalSeconds / Math.Max(1, budgeted)));
            // Both counters move before training, so a field that fails still uses up its share
            // and still allows the time check at the loop head.
            budgeted--;
            premised++;
            FieldTrainingDecision decision;
            BarrageOutcome report;
            try
            {
                BeforeFieldRuleSearchForTests?.Invoke(documentType, field);
                // Training resumes from the field's saved state, looked up under the upper-cased
                // key. It starts from the job's lookup delivery, and a budget set for tests
                // replaces the time share.
                decision = RuleSearch.TrainAndDecide(
                    Keyed(usedExamples, lookups, job, documentType, field, verifiedResults),
                    LearningSliceOf, kind, rulesInForce,
                    budget: FieldRuleTrainingBudgetForTests ?? TrainingBudget.OfTime(fieldBudget),
                    yield: yield,
                    resume: states.GetValueOrDefault((documentType.ToUpperInvariant(), field.ToUpperInvariant())),
                    isTest: example => IsTestExample(split, example),
                    initial: Limit(documentType, field));
                report = decision.Outcome;
            }
            catch (Exception exception) when (exception is not OutOfMemoryException and not OperationCanceledException)
            {
                errors++;
                MarkStuck(jobId, documentType, field, true, "failed");
                EngineFailureLog.Handled(EngineFailureSite.FieldRuleSearch,
                    (exception as AggregateException)?.Flatten().InnerException ?? exception);
                continue;
            }
            // Runs only when rules were adopted and the field has confirmed answers to relearn
            // them against.
            if (report.Adopted is { } learnedSubset &&
                evidence.Confirmed.TryGetValue(
                    (documentType, field), out var allConfirmed))
            {
                // Reduction saw at most the training slice, so it can keep a
                // label, an alternative, or a discovered form unique to unseen
                // documents. Learn the adopted set again against the whole
                // confirmed set.
                var revised = RuleSearch.LearnedFromAll(learnedSubset, allConfirmed);
                report = report with { Adopted = revised };
                if (revised.Labels is { Count: > 0 })
                {
                    Interlocked.Increment(ref confirmedLabels);
                }
                if (revised.Spellings is { Count: > 0 } spellings)
                {
                    Interlocked.Add(ref confirmedSpellings, spellings.Count);
                }
                if (revised.Spaced)
                {
                    Interlocked.Increment(ref alwaysSpaced);
                }
            }
            // The state is saved at once under the snapshot name. It is also kept so the
            // transaction below can save it again under the field's current name.
            var training = decision.Training;
            trainingState.Add(
                (documentType, field, training.State));
            SaveFieldSearchStateNow(
                jobId, job, documentType, field, training.State);
            // An unsettled field makes the round unfinished and is not stamped, so the next round
            // offers it again.
            if (!RuleSearch.Settled(training.Stop))
            {
                unfinished = true;
            }
            else
            {
                // A field that ran to a verdict is stamped, so the same
                // material is not searched again.
                searched.Add(((jobId, documentType.ToUpperInvariant(),
                               field.ToUpperInvariant()),
                              SearchStamp(jobId, documentType, field)));
            }
            // A field that settled or tried candidates is no longer stuck.
            if (RuleSearch.Settled(training.Stop) || report.CandidatesTried > 0)
            {
                MarkStuck(jobId, documentType, field, false, null);
            }
            else if (training.Stop != "yielded")
            {
                MarkStuck(jobId, documentType, field, true, training.Stop);
            }
            // Falls back to the challenger, so a report still shows held-back and model scores
            // when nothing was adopted.
            var adoptedR = report.Adopted ?? report.Challenger;
            var gate = adoptedR?.Gate;
            // Count arrays run right, wrong, declined. The two zeros are the check pass and
            // failure counts, filled in after the truthless checks below. Each rule is listed as
            // its description with its right and wrong counts, and an adopted rewrite adds one
            // more line.
            var searchReport = new RuleSearchReport(documentType, field, report.Examples,
                report.HeldBackExamples, report.Adopted is not null, report.Decision,
                report.Adopted?.Rules.Count ?? 0, report.Rounds, report.CandidatesTried, 
                Math.Round(report.Seconds, 2),
                adoptedR is null ? Array.Empty<int>() : [adoptedR.HeldBack.Right,
                                                         adoptedR.HeldBack.Wrong,
                                                         adoptedR.HeldBack.Declined],
                adoptedR is null ? Array.Empty<int>() :
                [adoptedR.ModelOnAnswered.Right,
                 adoptedR.ModelOnAnswered.Wrong,
                 adoptedR.ModelOnAnswered.Declined],
                adoptedR?.Disagreed ?? 0, 
                0,
                0,
                report.Errors,
                [..(report.Adopted?.Rules ?? Array.Empty<SearchedRule>()).Select(rule => (string)$"{rule.Description} (right {rule.Right}, wrong {rule.Wrong})"),
                 ..(report.Adopted?.Rewrite is { } revision
                     ? [$"written {revision.Describe()} ({revision.Support} corrections, {revision.Against} against)"]
                     : Array.Empty<string>())]
                )
                {
                    // The Test array runs put right, turned wrong, other changes, gain, and is
                    // null when there is no gate.
                    Stop = training.Stop,
                    Slices = [decision.Train, decision.Validation, decision.Test],
                    Pooled = pooledExamples.Count,
                    BestValidation = training.State.BestValidation,
                    Test = gate is null ? null : [gate.PutRight,
                    gate.TurnedWrong, gate.OtherChanges, gate.Gain],
                };
            // Stored even when nothing was adopted (Rules null), so the field's report is still
            // returned and saved.
            adopted[(documentType, field)] = (report.Adopted, searchReport);
        }
        // Cross-type decisions get a quarter of the time left, at least 2 seconds. For example, 40
        // seconds left gives 10.
        DecideAcrossTypes(job, examples, adopted, saved,
            (type, name) => RecordedSimpleField(jobId, type, name),
            LearningSliceOf, Limit, lookups, verifiedResults, evidence,
            TimeSpan.FromSeconds(Math.Max(2, (budget - started.Elapsed).TotalSeconds / 4)),
            yield);
        // Handles fields with no examples and no report this round; only retirement of their
        // answers is acted on.
        foreach (var (documentType, field, kind) in fields)
        {
            if (examples.ContainsKey((documentType, field)) ||
                adopted.ContainsKey((documentType, field)))
            {
                continue;
            }
            if (!saved.TryGetValue(
                    (documentType.ToUpperInvariant(), field.ToUpperInvariant()), out var inForce))
            {
                // With no saved rule set, a field gets a report only when its answers were retired
                // since its last search.
                if (FieldAnswersRetiredSinceSearch(job, documentType, field))
                {
                    adopted[(documentType, field)] = (null,
                        new RuleSearchReport(documentType, field, 0, 0, false,
                            "no confirmed answer is left for this field: its answers were withdrawn or taken out of learning",
                            0, 0, 0, 0, [], [], 0, 0, 0,
                            new Dictionary<string, int>(), []));
                    retiredDuring.Add((documentType, field));
                }
            }
            else if (FieldAnswersRetiredSinceSearch(job, documentType, field))
            {
                // A saved set whose answers were retired is withdrawn if it carries a gate, or if
                // running it with no examples and no time adopts nothing. retiredDuring later
                // forces a full write for it.
                if (inForce.Gate is not null ||
                    RuleSearch.Barrage(Array.Empty<SearchExample>(), kind, inForce,
                        TimeSpan.Zero, null, 60000, null).Adopted is null)
                {
                    adopted[(documentType, field)] = (null,
                        new RuleSearchReport(documentType, field, 0, 0, false,
                            "no confirmed answer is left for the set in force",
                            0, 0, 0, 0, [], [], 0, 0, 0,
                            new Dictionary<string, int>(), []));
                    retiredDuring.Add((documentType, field));
                }
            }
        }
        // Only documents whose type is verified are answered for the checks below.
        var rows = verifiedResults.Values
            .Where(item => item.DocumentTypeVerified)
            .ToList();

        foreach (var schema in job.DocumentTypes)
        {
            // Starts from the sets with rules that were decided this round for this type.
            var result = adopted
                .Where(item => item.Key.DocumentType == schema.Name &&
                        item.Value.Rules is not null)
                .ToDictionary(item => item.Key.Field,
                              item => item.Value.Rules!,
                              StringComparer.OrdinalIgnoreCase);
            // Adds saved sets for fields that got no result this round. TryAdd keeps this round's
            // set when names collide.
            foreach (var ((type, label), found) in saved)
            {
                // Saved keys are upper-cased, so the schema name is upper-cased to compare.
                if (type != schema.Name.ToUpperInvariant() ||
                    adopted.Keys.Any(item =>
                        item.DocumentType.ToUpperInvariant() == type &&
                        item.Field.ToUpperInvariant() == label))
                {
                    continue;
                }
                var field = schema.Fields.FirstOrDefault(item =>
                    item.Name.ToUpperInvariant() == label);
                if (field is not null)
                {
                    result.TryAdd(field.Name, found);
                }
            }
            // A type with no rule sets has nothing to check.
            if (result.Count == 0)
            {
                continue;
            }
            // Answer the type's documents with every rule set, then score the
            // checks that need no truth once per document over the joint result.
            var checkPasses = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            var checkFailures = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            var truthless = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var document in rows.Where(item => item.DocumentType.Equals(
                         schema.Name, StringComparison.OrdinalIgnoreCase)))
            {
                var answers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                foreach (var (name, rule) in result)
                {
                    // After one failure a rule set is skipped for the rest of this type's
                    // documents.
                    if (truthless.Contains(name))
                    {
                        continue;
                    }
                    try
                    {
                        BeforeTruthlessAnswerForTests?.Invoke(schema.Name, name);
                        // A document with no recognised layout is answered as "unrecognised". A
                        // null answer leaves the field unanswered for the checks.
                        var recited = RuleSearch.Answer(
                            rule, document.Pages,
                            document.RecognisedLayoutId ?? "unrecognised", out _,
                            evidence.Facts.GetValueOrDefault(document.Id));
                        if (recited is not null)
                        {
                            answers[name] = recited.Value;
                        }
                    }
                    catch (Exception exception) when (exception is not OutOfMemoryException and not OperationCanceledException)
                    {
                        // A rule set that fails once is not asked again for this type.
                        truthless.Add(name);
                        EngineFailureLog.Handled(
                            EngineFailureSite.FieldRuleSearch, exception);
                    }
                }
                // Checks see every schema field with its kind, but only this document's answers. A
                // check whose Passed is null did not apply and counts for no field.
                foreach (var check in TruthlessChecks.Run(
                             [.. schema.Fields.Select(field => (field.Name, field.Kind))],
                             name => answers.GetValueOrDefault(name), document.Pages))
                {
                    if (check.Passed is not { } passed)
                    {
                        continue;
                    }
                    // Only fields that this document's answers include are credited or charged.
                    foreach (var name in check.Fields.Where(answers.ContainsKey))
                    {
                        if (passed)
                        {
                            checkPasses[name] = checkPasses.GetValueOrDefault(name) + 1;
                        }
                        else
                        {
                            checkFailures[name] = checkFailures.GetValueOrDefault(name) + 1;
                        }
                    }
                }
            }
            foreach (var (name, rule) in result)
            {
                // A field with no report this round yields the default tuple, whose DocumentType
                // is null.
                var key = adopted.Keys.FirstOrDefault(item =>
                    item.DocumentType == schema.Name &&
                    item.Field.Equals(name, StringComparison.OrdinalIgnoreCase));
                // Wins is read only after the new check counts are set on the copy.
                var updated = rule with
                {
                    ChecksPassed = checkPasses.GetValueOrDefault(name),
                    ChecksFailed = checkFailures.GetValueOrDefault(name),
                };
                if (key.DocumentType is null)
                {
                    // A field that was not searched this round gets a report
                    // only when its checks changed.
                    if (updated.ChecksFailed != rule.ChecksFailed ||
                        updated.ChecksPassed != rule.ChecksPassed)
                    {
                        // A set that no longer wins is recorded with null rules, which the save
                        // below writes as "null".
                        adopted[(schema.Name, name)] = (updated.Wins ? updated : null,
                            new RuleSearchReport(schema.Name, name, rule.Examples, 0, updated.Wins,
                                updated.Wins
                                    ? "the set in force still wins"
                                    : "checks that need no truth failed on unconfirmed documents",
                                updated.Wins ? rule.Rules.Count : 0, 0, 0,
                                0, [rule.HeldBack.Right, rule.HeldBack.Wrong,
                                    rule.HeldBack.Declined], [rule.ModelOnAnswered.Right,
                rule.ModelOnAnswered.Wrong, rule.ModelOnAnswered.Declined],
                            rule.Disagreed, updated.ChecksPassed, updated.ChecksFailed,
                            new Dictionary<string, int>(), []));
                    }
                    continue;
                }
                // This round's report keeps its figures. If the set no longer wins, its rules are
                // dropped and its rule count becomes zero.
                var current = adopted[key];
                adopted[key] = (updated.Wins ? updated : null,
                                current.Report with
                                {
                                    Adopted = updated.Wins,
                                    ChecksPassed = updated.ChecksPassed,
                                    ChecksFailed = updated.ChecksFailed,
                                    Decision = updated.Wins ? current.Report.Decision
                                        : "checks that need no truth failed on unconfirmed documents",
                                    Rules = updated.Wins ? current.Report.Rules : 0,
                                });
            }
        }
        // Gathered after the checks, so each report carries its check counts. These reports are
        // returned even when nothing is saved.
        reports.AddRange(adopted.Values.Select(item => item.Report));
        LearnFieldPageEvidence(
            jobId, evidence, LearningSliceOf);
        // The transaction is opened only when there is a result or a training state to write.
        if (adopted.Count > 0 || trainingState.Count > 0)
        {
            using var row = Enter(nameof(SearchRulesUnderGate));
            using var run = _connection.BeginTransaction();
            // The ledger version and the current job are read inside the transaction, so what is
            // saved matches what it is checked against.
            var currentVersion = AnswerLedgerVersion(run, jobId);
            var currentJob = ReadJob(run, jobId);
            // Returning here disposes the transaction without a commit. Nothing is saved, no
            // stamps are recorded, and markedSearched stays zero.
            if (!JobMayBeWritten(run, jobId))
            {
                return reports;
            }
            // Results measured against answers retired after the round began
            // are stale; those fields are not saved.
            var retiredDuringRound = new HashSet<(string DocumentType, string Field)>();
            // Covers fields with a report and fields that only have a training state, each once.
            foreach (var (type, field) in adopted.Keys.Concat(
                trainingState.Select(item => (item.DocumentType, item.Field)))
                .Distinct())
            {
                // Resolves the snapshot names to ids, skipping removed types, so retirement is
                // checked against the reset mark by id.
                var thenType = job.DocumentTypes.FirstOrDefault(item =>
                                       item.Status != "removed" && item.Name == type);
                var thenField = thenType?.Fields.FirstOrDefault(item =>
                                        item.Name == field);
                if (thenType is not null && thenField is not null &&
                    FieldAnswersRetiredAfter(run, jobId, thenType.Id,
                                             thenField.Id, resetMark))
                {
                    retiredDuringRound.Add((type, field));
                }
            }
            if (retiredDuringRound.Count > 0)
            {
                EngineLog.Write($"Rule barrage for {EngineLogTerm.Word(jobId)}: {retiredDuringRound.Count} field(s) not saved; their learning was reset during the round.");
                // Their stamps are dropped, so these fields are searched again in a later round.
                searched.RemoveAll(item => retiredDuringRound.Any(gone =>
                    item.Scope == (jobId, gone.DocumentType.ToUpperInvariant(),
                                   gone.Field.ToUpperInvariant())));
            }
            // Saves each training state under the field's current name. A field no longer present
            // in the current job is skipped.
            foreach (var gone in trainingState)
            {
                if (!retiredDuringRound.Contains(
                    (gone.DocumentType, gone.Field)) &&
                    FieldNow(job, currentJob,
                             gone.DocumentType, gone.Field) is { } now)
                {
                    SaveFieldSearchState(run, jobId, 
                        now.Item1, now.Item2, gone.State);
                }
            }
            foreach (var ((searchedType, searchedField), (args, asks)) in adopted)
            {
                if (retiredDuringRound.Contains((searchedType, searchedField)))
                {
                    continue;
                }
                // The snapshot name is mapped to ids, and those ids to the current type and field.
                // If either has gone, nothing is saved for it.
                var typeThen = job.DocumentTypes.FirstOrDefault(item =>
                    item.Status != "removed" && item.Name == searchedType);
                var fieldThen = typeThen?.Fields.FirstOrDefault(item =>
                {
                    return item.Name == searchedField;
                });
                var typeNow = typeThen is null ? null
                    : currentJob?.DocumentTypes.FirstOrDefault(item =>
                        item.Id == typeThen.Id);
                var fieldNow = fieldThen is null ? null
                    : typeNow?.Fields.FirstOrDefault(item =>
                        item.Id == fieldThen.Id);
                if (typeNow is not null && fieldNow is not null)
                {
                    var (storedType, storedField) = (typeNow.Name, fieldNow.Name);
                    var savedReport = asks;
                    if ((storedType, storedField) != 
                        (searchedType, searchedField))
                    {
                        // A field renamed since the snapshot is saved and
                        // stamped under the name it carries now.
                        savedReport = asks with
                        {
                            DocumentType = storedType,
                            Field = storedField,
                        };
                        // The stamp is moved to the new name as well, so the _barrageSeen key
                        // matches the row saved.
                        for (var index = 0; index < searched.Count; index++)
                        {
                            if (searched[index].Scope == (jobId, 
                                searchedType.ToUpperInvariant(),
                                searchedField.ToUpperInvariant()))
                            {
                                searched[index] = ((jobId, storedType.ToUpperInvariant(),
                                    storedField.ToUpperInvariant()),
                                    searched[index].Stamp);
                            }
                        }
                    }
                    // A field with no rule set is stored as the JSON literal "null".
                    var serialised = args is null ? "null"
                        : JsonSerializer.Serialize(args, _json);
                    var reportJson = JsonSerializer.Serialize(savedReport, _json);
                    string? currentRules = null, currentReport = null;
                    // Reads the stored row so the change can be measured against it.
                    using (var existing = _connection.CreateCommand())
                    {
                        existing.Transaction = run;
                        existing.CommandText =
                            "SELECT rules_json, report_json FROM searched_rules WHERE job_id = $j AND document_type = $t AND field_name = $f;";
                        existing.Parameters.AddWithValue("$j", jobId);
                        existing.Parameters.AddWithValue("$t", storedType);
                        existing.Parameters.AddWithValue("$f", storedField);
                        using var found = existing.ExecuteReader();
                        if (found.Read())
                        {
                            (currentRules, currentReport) = (found.GetString(0), found.GetString(1));
                        }
                    }
                    // A field whose answers were retired is always written in full. Otherwise
                    // SavedRuleChange compares the stored and new JSON.
                    var change = retiredDuring.Contains((searchedType, searchedField)) ? SavedRuleChangeKind.Full : SavedRuleChange(
                        currentRules, currentReport, serialised, reportJson);
                    // A re-run that changes nothing saves nothing.
                    if (change != SavedRuleChangeKind.None)
                    {
                        using var command = _connection.CreateCommand();
                        command.Transaction = run;
                        command.Parameters.AddWithValue("$j", jobId);
                        command.Parameters.AddWithValue("$t", storedType);
                        command.Parameters.AddWithValue("$f", storedField);
                        command.Parameters.AddWithValue("$p", reportJson);
                        command.Parameters.AddWithValue("$v", currentVersion);
                        // A report-only change leaves rules_json and searched_at as they were.
                        if (change == SavedRuleChangeKind.ReportOnly)
                        {
                            command.CommandText =
                                """
                                UPDATE searched_rules SET report_json = $p, ledger_version = $v
                                WHERE job_id = $j AND document_type = $t AND field_name = $f;
                                """;
                            command.ExecuteNonQuery();
                        }
                        else
                        {
                            // Upserts on the job, type and field key, so a first save and a later
                            // one both end in one row.
                            command.CommandText =
                                """
                                INSERT INTO searched_rules(job_id, document_type, field_name, rules_json, report_json, ledger_version, searched_at)
                                VALUES ($j, $t, $f, $r, $p, $v, $at)
                                ON CONFLICT(job_id, document_type, field_name) DO UPDATE SET
                                    rules_json = excluded.rules_json, report_json = excluded.report_json,
                                    ledger_version = excluded.ledger_version, searched_at = excluded.searched_at;
                                """;
                            command.Parameters.AddWithValue("$r", serialised);
                            // The search time is stored as UTC in round-trip ("O") format.
                            command.Parameters.AddWithValue("$at", DateTimeOffset.UtcNow.ToString("O"));
                            command.ExecuteNonQuery();
                        }
                    }
                }
            }
            BeforeFieldRuleSaveForTests?.Invoke(jobId);
            // If the commit fails, the exception leaves before any stamp is recorded.
            run.Commit();
        }
        // Remember the stamp of each settled field, so material that did not
        // move is not offered again.
        lock (_barrageSeen)
        {
            // Written after the commit, overwriting each "0:" mark with the field's stamp.
            foreach (var (key, stamp) in searched)
            {
                _barrageSeen[key] = stamp;
            }
        }
        markedSearched = searched.Count;
        // Counts come from the reports returned, so they include reports added by cross-type
        // decisions and the truthless checks, not only fields trained in the loop.
        EngineLog.Write($"Rule barrage for {EngineLogTerm.Word(jobId)}: {reports.Count} field(s) searched, {reports.Count(report => report.Adopted)} answered by rules, {reports.Sum(report => report.CandidatesTried)} candidates in {started.ElapsedMilliseconds} ms; {confirmedLabels} field(s) with learned labels, {confirmedSpellings} confirmed spellings, {alwaysSpaced} field(s) always spaced.");
        if (errors > 0)
        {
            // Failed fields keep their rules in force, because the loop skips them before any
            // report is stored.
            EngineLog.Write($"Rule barrage for {EngineLogTerm.Word(jobId)}: {errors} field(s) could not be searched and keep the rules in force.");
        }
        return reports;
    }
}
