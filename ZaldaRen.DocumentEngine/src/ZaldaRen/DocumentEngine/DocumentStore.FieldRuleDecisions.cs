/*
 * Decides rule sets for fields that several document types share, persists each field's search
 * state, works out a job's filing use, and scores a job's reads against a truth file.
 * DecideAcrossTypes pools examples by field kind and name and trains one set per group. It gates
 * that set on each type's own test documents and then on all of them together. It writes every
 * outcome into the shared `decided` map through RecordClause, RecordHeld and AdoptAcrossTypes,
 * where a set a type's own search already adopted always stands. The search-state helpers,
 * LearningSplitFor, the scoring and the decision reader run their SQL under Enter guards or inside
 * ReadSnapshot transactions.
 */
using System.IO;
using System.Globalization;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading;
using Microsoft.Data.Sqlite;

namespace ZaldaRen.DocumentEngine
{
    internal sealed partial class DocumentStore : IDisposable
    {
        /// <summary>
        /// The rule decisions recorded for a job, one per document type and field.
        /// </summary>
        internal System.Collections.Generic.IReadOnlyList<DocumentStore.FieldRuleDecision> ReadFieldRuleDecisions(string jobId)
        {
            // ReadSnapshot hands the delegate a connection and a transaction. The command is bound
            // to that transaction, so every row comes from the same snapshot.
            return ReadSnapshot(delegate (SqliteConnection connection, SqliteTransaction transaction)
            {
                List<FieldRuleDecision> list = new List<FieldRuleDecision>();
                using (SqliteCommand command = connection.CreateCommand())
                {
                    command.Transaction = transaction;
                    // Rows come back sorted by document type and then field name, so callers get a
                    // stable order.
                    command.CommandText = "SELECT document_type, field_name, rules_json, report_json, searched_at FROM searched_rules\nWHERE job_id = $j ORDER BY document_type, field_name;";
                    command.Parameters.AddWithValue("$j", jobId);
                    using SqliteDataReader reader = command.ExecuteReader();
                    while (reader.Read())
                    {
                        RuleSearchReport? report = null;
                        try
                        {
                            // A SQL NULL report gives a null report. A report that is not valid
                            // JSON is swallowed by the empty catch, so that decision is still
                            // listed with a null report and the rest of the read goes on.
                            report = reader.IsDBNull(3) ? null : JsonSerializer.Deserialize<RuleSearchReport>(reader.GetString(3), _json);
                        }
                        catch (JsonException)
                        { }
                        // The third argument is true whenever rules_json, once trimmed, is
                        // anything other than the JSON literal null. For example, "null" gives
                        // false and "[...]" gives true.
                        list.Add(new FieldRuleDecision(reader.GetString(0), reader.GetString(1), reader.GetString(2).Trim() != "null", reader.GetString(4), report));
                    }
                    return list;
                }
            });
        }
        #region Pooled across documents, and across types

        /// <summary>
        /// Trains one rule set on the examples of a field pooled across the document types that share it,
        /// then gates it on each type's own held-back documents and on the pooled test side together.
        /// Types with no held-back documents of their own are judged on their train answers and on the
        /// job-wide agreement of the set.
        /// </summary>
        private void DecideAcrossTypes(
            JobDefinition job,
            IReadOnlyDictionary<ValueTuple<string, string>, List<SearchExample>> examples,
            Dictionary<ValueTuple<string, string>, ValueTuple<AdoptedFieldRules, RuleSearchReport>> decided,
            IReadOnlyDictionary<ValueTuple<string, string>, AdoptedFieldRules> inForce,
            Func<string, string, string> kindOf,
            Func<SearchExample, LearningSlice> sliceOf,
            Func<string, string, Func<string, string>> deliverFor,
            LookupPlan lookups,
            IReadOnlyDictionary<string, DocumentResult> documents,
            BarrageEvidence evidence,
            TimeSpan budget,
            Func<bool>? @yield)
        {
            // Type/field keys are grouped by the field's kind and its exact field name, and only
            // groups with two or more types are pooled. For example, ("Invoice","Total") and
            // ("Receipt","Total") of the same kind form one group of two. A field used by one type
            // is left to that type's own search. ToList fixes the groups before any training
            // starts.
            foreach (IGrouping<ValueTuple<string, string>, ValueTuple<string, string>> keyGroup in examples.Keys.GroupBy(key => (kindOf(key.Item1, key.Item2), key.Item2)).Where(group => group.Count() >= 2).ToList())
            {
                // The yield callback is checked before each group. When it returns true, the whole
                // pass ends, and groups not yet reached get no entry in `decided`.
                if (@yield != null && @yield())
                    return;
                List<ValueTuple<string, string>> keys = keyGroup.ToList();
                // The group is pooled only if none of its types already has a set in force with a
                // SearchedAt stamp. inForce is looked up by upper-cased type and field names.
                if (!keys.Any(key => inForce.TryGetValue((key.Item1.ToUpperInvariant(), key.Item2.ToUpperInvariant()), out AdoptedFieldRules? existing) && !string.IsNullOrEmpty(existing.SearchedAt)))
                {
                    // Grouping puts every key of the group under the same kind, so the first key's
                    // kind stands for all of them.
                    string kind = kindOf(keys[0].Item1, keys[0].Item2);
                    Dictionary<ValueTuple<string, string>, IReadOnlyList<SearchExample>> byKey = keys.ToDictionary(key => key, key => (IReadOnlyList<SearchExample>)examples[key]);
                    List<SearchExample> pooled = byKey.Values.SelectMany(list => list).ToList();
                    FieldTrainingDecision decision;
                    try
                    {
                        // Training runs on the pooled examples with no separate held-back sets.
                        // Each group gets a fresh time budget of the full `budget`.
                        decision = RuleSearch.TrainAndDecide(pooled, sliceOf, kind, heldBack: null, heldBackCold: null, TrainingBudget.OfTime(budget), @yield);
                    }
                    catch (Exception exception) when (exception is not OutOfMemoryException and not OperationCanceledException)
                    {
                        // A failed search is logged and the group is skipped with no clause
                        // recorded. Out-of-memory and cancellation are not caught and end the
                        // pass.
                        EngineFailureLog.Handled(EngineFailureSite.FieldRuleSearch, exception);
                        continue;
                    }
                    // The adopted set is used when there is one, else the challenger. With
                    // neither, each type of the group gets a clause carrying the training's own
                    // decision text.
                    AdoptedFieldRules? shared = decision.Outcome.Adopted ?? decision.Outcome.Challenger;
                    if (shared == null)
                    {
                        foreach (ValueTuple<string, string> key in keys)
                            RecordClause(decided, key, $"across {keys.Count} types: {decision.Outcome.Decision}");
                    }
                    else
                    {
                        // These are the types whose own gate passed, with that gate. CouldBeat
                        // marks that an incumbent different from the shared set took part in the
                        // gate.
                        List<(ValueTuple<string, string> Key, FieldGate Gate, bool CouldBeat)> answering = new List<(ValueTuple<string, string> Key, FieldGate Gate, bool CouldBeat)>();
                        // A set made of intake facts only may still answer for a type that has no
                        // held-back document of its own; such types are judged after the gate.
                        bool intakeFacts = IntakeFactsOnly(shared);
                        List<ValueTuple<string, string>> factsOnly = new List<(string, string)>();
                        foreach (ValueTuple<string, string> key in keys)
                        {
                            // A type's held-back documents are its examples in the Test slice.
                            List<SearchExample> held = byKey[key].Where(example => sliceOf(example) == LearningSlice.Test).ToList();
                            if (held.Count == 0 && intakeFacts)
                            {
                                factsOnly.Add(key);
                                continue;
                            }
                            if (held.Count == 0)
                            {
                                RecordClause(decided, key, $"across {keys.Count} types: not for this type, which has no held-back document of its own");
                                continue;
                            }
                            // The incumbent counts only if the job still defines the field. When
                            // it holds exactly the shared rules, the gate runs with no incumbent,
                            // so the set is not weighed against itself.
                            AdoptedFieldRules? incumbent = RunIncumbent(inForce, job, key);
                            AdoptedFieldRules? incumbentRan = incumbent is { } other && !SameRules(other, shared) ? other : null;
                            FieldGate gated = RuleSearch.GateOnTest(shared, incumbentRan, held, kind, heldBackIncumbent: incumbentRan is not null, heldBackIncumbentCold: null);
                            // A negative gain vetoes the set for this type alone, while a gain of
                            // zero still lets the type answer. For example, gain -1 on 3 test
                            // documents records a veto here, and the other types go on.
                            if (gated.Gain < 0)
                            {
                                RecordClause(decided, key, $"across {keys.Count} types: vetoed here, a net loss on its own {held.Count} test document(s) (gain {gated.Gain})");
                                continue;
                            }
                            answering.Add((key, gated, incumbentRan is not null));
                        }
                        // With no type passing its own gate, the facts-only types are also turned
                        // down. Job-wide agreement is weighed only after at least one type has
                        // answered on held-back documents.
                        if (answering.Count == 0)
                        {
                            foreach (ValueTuple<string, string> key in factsOnly)
                                RecordClause(decided, key, $"across {keys.Count} types: not for this type, which has no held-back document of its own");
                            continue;
                        }
                        // A shared set has to be right on the test side of every answering type together.
                        List<SearchExample> pooledTest = answering.SelectMany(item => byKey[item.Key].Where(example => sliceOf(example) == LearningSlice.Test)).ToList();
                        // PooledGate judges the set on the answering types' gates together. The
                        // flag tells it whether any of them had a distinct incumbent.
                        FieldGate gate = RuleSearch.PooledGate(new(answering.Select(item => item.Gate).ToList()), answering.Any(item => item.CouldBeat));
                        // A shared set needs a licensed gate and a gain of at least 1, stricter
                        // than the per-type check. For example, a pooled gain of 0 is vetoed with
                        // "a shared set needs 1", and a gain of 1 passes.
                        string? veto = !gate.Licensed ? gate.Reason : gate.Gain < 1 ? $"it puts nothing right that the reader did not (gain {gate.Gain}; a shared set needs 1)" : null;
                        if (veto != null)
                        {
                            // On a veto, the answering and facts-only types alike record the set
                            // as held. RecordHeld leaves any set a type's own search adopted in
                            // place.
                            foreach (ValueTuple<string, string> key in answering.Select(item => item.Key).Concat(factsOnly))
                                RecordHeld(decided, key, shared, $"across {keys.Count} types: held on the {answering.Count} it would answer for " + $"({veto}: put right {gate.PutRight}, turned wrong {gate.TurnedWrong} on {pooledTest.Count} held-back documents)");
                            continue;
                        }
                        // Each answering type adopts the shared set, and its report carries the
                        // put-right and turned-wrong counts of its own gate.
                        foreach ((ValueTuple<string, string> key, FieldGate itemGate, _) in answering)
                            AdoptAcrossTypes(job, decided, key, shared, kind, deliverFor, lookups, documents, evidence, $"here put right {itemGate.PutRight}, turned wrong {itemGate.TurnedWrong}");
                        // The job-wide agreement the types without held-back documents are measured against.
                        TrainAgreementResult? jobWide = intakeFacts ? TrainAgreement(shared, pooled, kind) : null;
                        foreach (ValueTuple<string, string> key in factsOnly)
                        {
                            // A facts-only type is scored on its own non-test examples only.
                            TrainAgreementResult own = TrainAgreement(shared, byKey[key].Where(example => sliceOf(example) != LearningSlice.Test), kind);
                            int right = own.Right;
                            int against = own.Against.Count;
                            string disagreements = DescribeDisagreements(own.Against, against);
                            // The note for unscored answers says what the documents lack. It names
                            // the capture date when any rule reads the "capture-date" fact, and a
                            // value from live intake otherwise.
                            string unscored = own.Declined != 0
                                ? $"; {own.Declined} of its {own.Answers} train answer(s) were not scored: their documents have no {(shared.Rules.Any(rule => rule.Fact?.Fact == "capture-date") ? "capture date (no imported date, not a live arrival)" : "value from live intake")}"
                                : "";
                            // The checks run in order: the type's own disagreements, then any
                            // job-wide disagreement, then at least one right answer. Only a type
                            // passing all three adopts. For example, own 3 right and 0 against,
                            // but 1 job-wide disagreement, is held as "not extended".
                            if (against > 0)
                                RecordHeld(decided, key, shared, $"across {keys.Count} types: vetoed here, its train answers disagree ({right} right, {against} against: {disagreements}){unscored}");
                            else if (jobWide!.Against.Count > 0)
                                RecordHeld(decided, key, shared, $"across {keys.Count} types: not extended to this type: the set disagrees with {jobWide.Against.Count} of the job's {jobWide.Right + jobWide.Against.Count} confirmed answer(s) it can score ({DescribeDisagreements(jobWide.Against, jobWide.Against.Count)}), " + "and extends beyond the held-back gate only where it disagrees with none");
                            else if (right < 1)
                                RecordHeld(decided, key, shared, $"across {keys.Count} types: not for this type, which has no held-back document of its own and no train answer the set " + $"agrees with (it has {own.Answers} confirmed train answer(s) of its own){unscored}");
                            else
                                AdoptAcrossTypes(job, decided, key, shared, kind, deliverFor, lookups, documents, evidence, $"answers here on job-wide agreement ({right} right, 0 against)");
                        }
                        // Intake-fact sets can also reach types that carry the field but had no
                        // examples at all.
                        if (intakeFacts)
                        {
                            // Types of the job that carry the field but have no answers for it yet.
                            foreach (JobDocumentTypeDefinition type in job.DocumentTypes.Where(item => item.Status != "removed"))
                            {
                                // The field is matched by name without regard to case. The new key
                                // keeps the type's and field's own spelling, which may differ in
                                // case from the group's keys.
                                JobFieldDefinition? field = type.Fields.FirstOrDefault(item => item.Name.Equals(keys[0].Item2, StringComparison.OrdinalIgnoreCase));
                                if (field == null)
                                    continue;
                                ValueTuple<string, string> added = (type.Name, field.Name);
                                // Types already in the group were decided above and are skipped,
                                // compared without regard to case.
                                if (keys.Any(item => item.Item1.Equals(type.Name, StringComparison.OrdinalIgnoreCase)))
                                    continue;
                                // Such a type is adopted only when the set disagrees with none of
                                // the job's confirmed answers it can score.
                                if (jobWide!.Against.Count > 0)
                                    RecordHeld(decided, added, shared, $"across {keys.Count} types: not extended to this type, which has no answers yet: the set disagrees with {jobWide.Against.Count} of the job's {jobWide.Right + jobWide.Against.Count} confirmed answer(s) it can score " + $"({DescribeDisagreements(jobWide.Against, jobWide.Against.Count)})");
                                else
                                    AdoptAcrossTypes(job, decided, added, shared, kind, deliverFor, lookups, documents, evidence, $"answers here on job-wide agreement (no answers for this type yet; job {jobWide.Right} right, 0 against)");
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Whether two rule sets hold the same rules in the same order.
        /// </summary>
        internal static bool SameRules(AdoptedFieldRules left, AdoptedFieldRules right)
        {
            // Rules are compared pairwise in order on description, page, layout and fact stamp,
            // where two missing facts count as equal. The same rules in another order compare as
            // different. Only the rule lists are compared, not the reader, guard or other
            // attachments.
            return left.Rules.Count == right.Rules.Count && left.Rules.Zip(right.Rules).All(pair => pair.First.Description == pair.Second.Description && pair.First.Page == pair.Second.Page && pair.First.Layout == pair.Second.Layout && (pair.First.Fact == null ? pair.Second.Fact == null : pair.Second.Fact != null && DocumentFactRule.Stamp(pair.First.Fact) == DocumentFactRule.Stamp(pair.Second.Fact)));
        }

        /// <summary>
        /// Whether a set reads intake facts only: every rule is a fact rule and nothing else is attached.
        /// </summary>
        internal static bool IntakeFactsOnly(AdoptedFieldRules set)
        {
            // An empty set never counts as intake facts only.
            return set.Rules.Count > 0 && set.Rules.All(rule => rule.Fact != null) && set.Reader == null && set.Guard == null && set.Affix == null && set.Echo == null && set.Rewrite == null;
        }

        /// <summary>
        /// Runs one set over a list of examples and tallies the agreements, the disagreements with the
        /// value the set read, and the examples it declined to answer.
        /// </summary>
        internal static TrainAgreementResult TrainAgreement(AdoptedFieldRules set, IEnumerable<SearchExample> train, string kind)
        {
            // `answers` counts every example, including those the set declines.
            int answers = 0, right = 0, declined = 0;
            List<ValueTuple<SearchExample, string>> against = new();
            foreach (SearchExample example in train)
            {
                answers++;
                // A null answer is a decline. It is counted apart and is neither right nor
                // against.
                RuleSearch.IntakeAnswer? answer = RuleSearch.Answer(set, example.AllPages, example.Layout, out _, example.Facts);
                if (answer == null)
                    declined++;
                else
                {
                    string want = example.Answer.Trim();
                    // A blank expected value is right only when the answer is blank too. Otherwise
                    // the answer must be non-blank and the same value for the kind. For example,
                    // want "" with answer "  " is right, and want "12" with answer "" is against.
                    if (want.Length == 0 ? answer.Value.Trim().Length == 0 : answer.Value.Trim().Length > 0 && AnswerComparison.SameValue(answer.Value, want, kind, false))
                        right++;
                    else
                        against.Add((example, answer.Value));
                }
            }
            // Against keeps each disagreeing example together with the value the set read.
            return new TrainAgreementResult(answers, right, against, declined);
        }

        /// <summary>
        /// The learning slice of each member document of a job.
        /// </summary>
        internal IReadOnlyDictionary<string, LearningSlice> LearningSplitFor(string jobId, IEnumerable<LearningSplit.Member> members)
        {
            // The members are gathered into a list before the guard is entered, so a lazy source
            // is enumerated outside it.
            List<LearningSplit.Member> memberList = members.ToList();
            using Guard guard = Enter(nameof(LearningSplitFor));
            using SqliteTransaction transaction = _connection.BeginTransaction();
            // The slices are resolved inside this transaction, and it is committed rather than
            // left to roll back on dispose.
            Dictionary<string, LearningSlice> slices = LearningSplit.ResolveDocuments(_connection, transaction, jobId, memberList, true);
            transaction.Commit();
            return slices;
        }

        /// <summary>
        /// Each field's recorded search state for a job, keyed on the upper-cased type and field names.
        /// </summary>
        private System.Collections.Generic.Dictionary<ValueTuple<string, string>, FieldSearchState> ReadFieldSearchStates(string jobId)
        {
            // Keys are upper-cased so lookups ignore the case of the stored names.
            Dictionary<ValueTuple<string, string>, FieldSearchState> states = new();
            using Guard gate = Enter(nameof(ReadFieldSearchStates));
            using SqliteCommand command = _connection.CreateCommand();
            // Rows come oldest first by updated_at and then rowid. When names that differ only in
            // case collide after upper-casing, the latest state overwrites the earlier ones.
            command.CommandText = "SELECT document_type, field_name, state_json FROM field_rule_search_state WHERE job_id = $j ORDER BY updated_at, rowid;";
            command.Parameters.AddWithValue("$j", jobId);
            using SqliteDataReader reader = command.ExecuteReader();

            while (reader.Read())
            {
                try
                {
                    // A record that deserializes to null is left out.
                    FieldSearchState? state = JsonSerializer.Deserialize<FieldSearchState>(reader.GetString(2), _json);
                    if (state != null)
                        states[new(reader.GetString(0).ToUpperInvariant(), reader.GetString(1).ToUpperInvariant())] = state; // last write wins
                }
                catch (JsonException)
                { } // an unreadable record is skipped
            }
            return states;
        }

        /// <summary>
        /// The state is upserted on job, type and field within the caller's transaction, so it
        /// commits or rolls back with the caller's other writes.
        /// </summary>
        private void SaveFieldSearchState(SqliteTransaction transaction, string jobId, string type, string field, FieldSearchState state)
        {
            using SqliteCommand command = _connection.CreateCommand();
            command.Transaction = transaction;
            command.CommandText = "INSERT INTO field_rule_search_state(job_id, document_type, field_name, state_json, updated_at)\nVALUES ($j, $t, $f, $s, $at)\nON CONFLICT(job_id, document_type, field_name) DO UPDATE SET state_json = excluded.state_json, updated_at = excluded.updated_at;";
            command.Parameters.AddWithValue("$j", jobId);
            command.Parameters.AddWithValue("$t", type);
            command.Parameters.AddWithValue("$f", field);
            command.Parameters.AddWithValue("$s", JsonSerializer.Serialize(state, _json));
            // The timestamp is UTC in round-trip "O" form. Its text sorts in time order, which the
            // ORDER BY in ReadFieldSearchStates relies on.
            command.Parameters.AddWithValue("$at", DateTimeOffset.UtcNow.ToString("O"));
            command.ExecuteNonQuery();
        }

        /// <summary>
        /// Saves a field's search state in its own transaction, under the field's current names, unless a
        /// writer holds or waits for the gate; a field that no longer exists is not saved.
        /// </summary>
        private void SaveFieldSearchStateNow(string jobId, JobDefinition jobThen, string type, string field, FieldSearchState state)
        {
            // When a writer holds the gate (a non-zero start time) or is waiting for it, the save
            // returns at once and the state is dropped, not queued.
            if (Volatile.Read(ref _writerGateHeldSince) != 0L || Volatile.Read(ref _writerGateWaiters) > 0)
                return;
            try
            {
                using Guard guard = Enter(nameof(SaveFieldSearchStateNow));
                using SqliteTransaction transaction = _connection.BeginTransaction();
                // The names are mapped from the job as it stood to the job as stored now. A
                // renamed field is saved under its new names. When the field is gone, nothing is
                // written, but the empty transaction still commits.
                if (FieldNow(jobThen, ReadJob(transaction, jobId), type, field) is { } now)
                    SaveFieldSearchState(transaction, jobId, now.Item1, now.Item2, state);
                transaction.Commit();
            }
            catch (Exception exception) when (exception is SqliteException or InvalidOperationException)
            {
                // Only SQLite and invalid-operation errors are logged and absorbed; any other
                // exception reaches the caller.
                EngineFailureLog.Handled(EngineFailureSite.FieldRuleSearch, exception);
            }
        }

        /// <summary>
        /// The current type and field names of a field as the job stood earlier, matched by id.
        /// </summary>
        private static (string, string)? FieldNow(JobDefinition jobThen, JobDefinition? jobNow, string type, string field)
        {
            // In the earlier job, the type must not be removed and names match case-sensitively.
            // In the current job, the type and field are found by Id alone. For example, a field
            // "Total" later renamed "Amount" keeps its Id and comes back as "Amount".
            JobDocumentTypeDefinition? typeThen = jobThen.DocumentTypes.FirstOrDefault(item => item.Status != "removed" && item.Name == type);
            JobFieldDefinition? fieldThen = typeThen?.Fields.FirstOrDefault(item => item.Name == field);
            JobDocumentTypeDefinition? typeNow = typeThen == null ? null : jobNow?.DocumentTypes.FirstOrDefault(item => item.Id == typeThen.Id);
            JobFieldDefinition? fieldNow = fieldThen == null ? null : typeNow?.Fields.FirstOrDefault(item => item.Id == fieldThen.Id);
            return typeNow != null && fieldNow != null ? (typeNow.Name, fieldNow.Name) : null;
        }

        private void ForgetFieldSearchState(SqliteTransaction transaction, string jobId, string type, string field)
        {
            using SqliteCommand command = _connection.CreateCommand();
            command.Transaction = transaction;
            // COLLATE NOCASE on both names removes the state whatever case it was saved under.
            command.CommandText = "DELETE FROM field_rule_search_state WHERE job_id=$j AND document_type=$t COLLATE NOCASE AND field_name=$f COLLATE NOCASE;";
            command.Parameters.AddWithValue("$j", jobId);
            command.Parameters.AddWithValue("$t", type);
            command.Parameters.AddWithValue("$f", field);
            command.ExecuteNonQuery();
        }

        /// <summary>
        /// The filing use a job's settle reads: the host's ruling where the host gives one, else
        /// the job's own export settings.
        /// </summary>
        private JobFilingUse FilingUseFor(SqliteConnection connection, SqliteTransaction transaction, JobDefinition job)
        {
            // Whenever a host filing use is set, its ruling is used, and the job's export settings
            // are read only when there is no host.
            return _hostFilingUse != null ? HostFilingUse(_hostFilingUse, job) : JobFilingUse.From(ReadExportSettings(connection, transaction, job.Id), job);
        }

        /// <summary>
        /// Adds a pooled clause to a type's decision. A set the type's own search adopted stands; the
        /// clause is added to its report, or makes the report when the type has none.
        /// </summary>
        private static void RecordClause(
            Dictionary<ValueTuple<string, string>, ValueTuple<AdoptedFieldRules, RuleSearchReport>> decided,
            ValueTuple<string, string> key, string clause)
        {
            // An existing entry keeps its set, which may be null, and the clause is appended to
            // its decision text after "; ".
            if (decided.TryGetValue(key, out ValueTuple<AdoptedFieldRules, RuleSearchReport> existing))
            {
                decided[key] = (existing.Item1, existing.Item2 with { Decision = existing.Item2.Decision + "; " + clause });
                return;
            }
            // With no entry yet, a report is created with zero counts, and null stands for no
            // adopted set.
            decided[key] = (null!, new RuleSearchReport(key.Item1, key.Item2, 0, 0, false, clause, 0, 0, 0, 0, [], [], 0, 0, 0,
                new Dictionary<string, int>(), []));
        }

        /// <summary>
        /// Records a pooled set held back for a type: not adopted, with the rules it would have used.
        /// </summary>
        private static void RecordHeld(
            Dictionary<ValueTuple<string, string>, ValueTuple<AdoptedFieldRules, RuleSearchReport>> decided,
            ValueTuple<string, string> key, AdoptedFieldRules held, string clause)
        {
            // Only an entry with an adopted set is extended. An earlier clause-only entry is
            // replaced by the held report, not appended to.
            if (decided.TryGetValue(key, out ValueTuple<AdoptedFieldRules, RuleSearchReport> existing) && existing.Item1 != null)
            {
                RecordClause(decided, key, clause);
                return;
            }
            // The report is marked not adopted, but it carries the held set's example count, rule
            // count, held-back right, wrong and declined counts, and each rule's description with
            // its own tallies.
            decided[key] = (null!, new RuleSearchReport(key.Item1, key.Item2, held.Examples, 0, false, clause, held.Rules.Count, 0, 0, 0,
                [held.HeldBack.Right, held.HeldBack.Wrong, held.HeldBack.Declined], [], held.Disagreed, 0, 0,
                new Dictionary<string, int>(), [.. held.Rules.Select(rule => $"{rule.Description} (right {rule.Right}, wrong {rule.Wrong})")]));
        }

        /// <summary>
        /// The set in force for a type's field, where the job still has that field.
        /// </summary>
        private static AdoptedFieldRules? RunIncumbent(IReadOnlyDictionary<ValueTuple<string, string>, AdoptedFieldRules> inForce,
            JobDefinition job, ValueTuple<string, string> key)
        {
            // The type must not be removed and must still define the field; both names are
            // compared without regard to case.
            bool defined = job.DocumentTypes.Any(type => type.Status != "removed"
                && type.Name.Equals(key.Item1, StringComparison.OrdinalIgnoreCase)
                && type.Fields.Any(field => field.Name.Equals(key.Item2, StringComparison.OrdinalIgnoreCase)));
            // The set in force is looked up by upper-cased names, matching how that map is keyed.
            return defined && inForce.TryGetValue((key.Item1.ToUpperInvariant(), key.Item2.ToUpperInvariant()), out AdoptedFieldRules? rules)
                ? rules
                : null;
        }

        /// <summary>
        /// Adopts a pooled set for one type's field: learned again against the type's whole confirmed
        /// answer set, and reported as adopted across types.
        /// </summary>
        private static void AdoptAcrossTypes(
            JobDefinition job,
            Dictionary<ValueTuple<string, string>, ValueTuple<AdoptedFieldRules, RuleSearchReport>> decided,
            ValueTuple<string, string> key,
            AdoptedFieldRules shared,
            string kind,
            Func<string, string, Func<string, string>> deliverFor,
            LookupPlan lookups,
            IReadOnlyDictionary<string, DocumentResult> documents,
            BarrageEvidence evidence,
            string clause)
        {
            // A type's own adopted search stands over a pooled set.
            if (decided.TryGetValue(key, out ValueTuple<AdoptedFieldRules, RuleSearchReport> existing) && existing.Item1 != null)
                return;
            // When confirmed answers exist for this exact key, the set is learned again from all
            // of them; otherwise the shared set is used as it is. The lookup uses the key's own
            // spelling, so it is not upper-cased.
            AdoptedFieldRules adopted = evidence.Confirmed is not null
                && evidence.Confirmed.TryGetValue(key, out List<(IReadOnlyList<PageResult> Pages, string Value)>? confirmed)
                ? RuleSearch.LearnedFromAll(shared, confirmed)
                : shared;
            // The report is marked adopted, and the decision text names the kind and the clause.
            decided[key] = (adopted, new RuleSearchReport(key.Item1, key.Item2, shared.Examples, 0, true,
                $"adopted across types ({kind}): {clause}", shared.Rules.Count, 0, 0, 0,
                [shared.HeldBack.Right, shared.HeldBack.Wrong, shared.HeldBack.Declined], [], shared.Disagreed, 0, 0,
                new Dictionary<string, int>(), [.. shared.Rules.Select(rule => $"{rule.Description} (right {rule.Right}, wrong {rule.Wrong})")]));
        }

        private JobDefinition? WithFilingUse(SqliteConnection connection, SqliteTransaction transaction, JobDefinition? job)
        {
            // A null job passes through as null; otherwise a copy is returned whose Filing holds
            // the current filing use.
            return job is null ? null : job with { Filing = FilingUseFor(connection, transaction, job) };
        }

        /// <summary>
        /// Records that the host's filing-use ruling for this job changed, and notes the review settings as moved.
        /// </summary>
        public void FilingUseChanged(string jobId)
        {
            // A null or empty id throws before the counter is touched.
            ArgumentException.ThrowIfNullOrEmpty(jobId);
            lock (_filingHoldsSettled)
            {
                // The count starts from zero per job, so the first call records 1.
                _hostFilingUseMoves[jobId] = (_hostFilingUseMoves.TryGetValue(jobId, out long moves) ? moves : 0L) + 1L;
            }
            // The review settings are noted as moved after the lock is released.
            NoteReviewSettingsMoved(jobId);
        }

        /// <summary>
        /// How many FilingUseChanged calls this job has had this run.
        /// </summary>
        private long HostFilingUseMoves(string jobId)
        {
            lock (_filingHoldsSettled)
            {
                // The counter is held in memory only; a job with no change this run reads 0.
                return _hostFilingUseMoves.TryGetValue(jobId, out long moves) ? moves : 0L;
            }
        }

        /// <summary>
        /// The host's filing use for a job; a host that throws counts as no filing use, logged once.
        /// </summary>
        private JobFilingUse HostFilingUse(IFilingUse host, JobDefinition job)
        {
            try
            {
                // A host that returns null gives no filing use.
                return host.FilingUseOf(job) ?? JobFilingUse.None;
            }
            catch (Exception exception) when (exception is not OutOfMemoryException)
            {
                // The host asks freely; a throw from it must not cost the filing pass.
                if (Interlocked.Exchange(ref _hostFilingUseThrewLogged, 1) == 0)
                    EngineFailureLog.Handled(EngineFailureSite.HostFilingUse, exception);
                return JobFilingUse.None;
            }
        }
        #endregion

        /// <summary>
        /// Whether the unsettled filing values change what a document shows or what it waits for.
        /// </summary>
        private static bool FilingAnswerMoved(DocumentResult document, IReadOnlyList<FilingPlanEvaluator.UnsettledFilingValue> unsettled, bool releasesWithoutPerson)
        {
            // A document counts as waiting only when its wait reasons include
            // "filing-value-missing"; null wait reasons count as not waiting.
            bool waitingForValue = document.WaitReasons?.Contains("filing-value-missing") ?? false;
            // A new fields instance from MarkFilingValues means the marks the document shows would
            // change. The same reference means they stay.
            if (!ReferenceEquals(ReviewState.MarkFilingValues(document.Fields, unsettled), document.Fields))
                return true;
            // A document waiting for a filing value with nothing now unsettled would stop waiting.
            if (waitingForValue && unsettled.Count == 0)
                return true;
            // A document not waiting, with values now unsettled and no release without a person,
            // would start waiting. For example, 2 unsettled values and releasesWithoutPerson false
            // give true.
            return !waitingForValue && unsettled.Count > 0 && !releasesWithoutPerson;
        }

        private static string Text(JsonElement root, string name)
        {
            // A missing property or a JSON null reads as "none". Any other value gives its
            // ToString text.
            return root.TryGetProperty(name, out JsonElement value) && value.ValueKind != JsonValueKind.Null ? value.ToString() : "none";
        }

        /// <summary>
        /// Scores a job's reading against a truth file: a JSON array of truth rows, each naming its
        /// document by a source key (the content hash, the source path or file name, the source name
        /// or the document id), with the type and the field values people confirmed, and the fields
        /// they confirmed blank. A row that names no document, or several, is not scored.
        /// </summary>
        private static FreshReadScore ScoreFreshReads(SqliteConnection connection, SqliteTransaction? transaction, JobDefinition job, string truthFile)
        {
            // Relative or blank paths are refused before any file is read.
            if (string.IsNullOrWhiteSpace(truthFile) || !Path.IsPathFullyQualified(truthFile))
                throw new InvalidDataException("The truth file must be given as a full path.");
            // Web defaults match property names without regard to case. A file holding only null
            // gives no rows.
            List<TruthRow> rows = JsonSerializer.Deserialize<List<TruthRow>>(File.ReadAllText(truthFile),
                new JsonSerializerOptions(JsonSerializerDefaults.Web)) ?? [];
            // Each read document is kept by id with its read type, its confirmed-as-whole flag and
            // its field values.
            var documents = new Dictionary<string, (string? Type, bool Confirmed, Dictionary<string, string?> Fields)>(StringComparer.Ordinal);
            // Each source key points, without regard to case, to the set of document ids it names.
            // A set with more than one id makes a truth row using that key ambiguous.
            var byKey = new Dictionary<string, HashSet<string>>(StringComparer.OrdinalIgnoreCase);
            void Index(string? key, string documentId)
            {
                // Blank keys are not indexed, and keys are trimmed both when stored and when
                // looked up.
                if (string.IsNullOrWhiteSpace(key)) return;
                if (!byKey.TryGetValue(key.Trim(), out HashSet<string>? set)) byKey[key.Trim()] = set = new HashSet<string>(StringComparer.Ordinal);
                set.Add(documentId);
            }
            using (SqliteCommand command = connection.CreateCommand())
            {
                command.Transaction = transaction;
                // Only non-deleted documents whose JSON is valid are read. The hash and source
                // path come from the first page.
                command.CommandText = "SELECT document_id, json_extract(document_json, '$.documentType'), json_extract(document_json, '$.sourceName'),\n"
                    + "    json_extract(document_json, '$.pages[0].teachingSourceHash'), json_extract(document_json, '$.pages[0].sourcePath'),\n"
                    + "    COALESCE(json_extract(document_json, '$.confirmedAsWhole'), 0), json_extract(document_json, '$.fields')\n"
                    + "FROM batch_documents WHERE job_id = $j AND workflow_state <> 'deleted' AND json_valid(document_json);";
                command.Parameters.AddWithValue("$j", job.Id);
                using SqliteDataReader reader = command.ExecuteReader();
                while (reader.Read())
                {
                    string id = reader.GetString(0);
                    // This local Text shadows the static Text(JsonElement, string) and yields null
                    // for SQL NULL or any non-string value.
                    string? Text(int index) => reader.IsDBNull(index) ? null : reader.GetValue(index) as string;
                    var fields = new Dictionary<string, string?>(StringComparer.OrdinalIgnoreCase);
                    if (Text(6) is { } fieldsJson)
                    {
                        using JsonDocument parsed = JsonDocument.Parse(fieldsJson);
                        // The first field of each name wins through TryAdd, and a value that is
                        // not a string is stored as null.
                        foreach (JsonElement field in parsed.RootElement.EnumerateArray())
                            if (field.TryGetProperty("name", out JsonElement name) && name.ValueKind == JsonValueKind.String)
                                fields.TryAdd(name.GetString()!, field.TryGetProperty("value", out JsonElement value) && value.ValueKind == JsonValueKind.String ? value.GetString() : null);
                    }
                    // A missing confirmedAsWhole reads as 0, so the document counts as not
                    // confirmed.
                    documents[id] = (Text(1), Convert.ToInt64(reader.GetValue(5), CultureInfo.InvariantCulture) != 0, fields);
                    Index(id, id);
                    Index(Text(2), id);
                    // The hash is indexed both bare and with a "content:" prefix. For example,
                    // hash "h1" is found by "h1" or by "content:h1".
                    if (Text(3) is { } hash) { Index(hash, id); Index("content:" + hash, id); }
                    // The full path and the bare file name are both indexed. Two documents with
                    // the same file name in different folders make that name ambiguous.
                    if (Text(4) is { Length: > 0 } path) { Index(path, id); Index(Path.GetFileName(path), id); }
                }
            }
            // Who confirmed each document whole: the machine reviewer, or a person.
            var machine = new HashSet<string>(StringComparer.Ordinal);
            using (SqliteCommand command = connection.CreateCommand())
            {
                command.Transaction = transaction;
                // Only a document-confirmed event whose metadata has confirmedBy set to
                // "ai-reviewer" counts as the machine's. Any other whole-confirmed document counts
                // as confirmed by a person.
                command.CommandText = "SELECT target_id FROM correction_events WHERE job_id = $j AND kind = 'document-confirmed'\n"
                    + "  AND json_valid(metadata_json) AND json_extract(metadata_json, '$.confirmedBy') = 'ai-reviewer';";
                command.Parameters.AddWithValue("$j", job.Id);
                using SqliteDataReader reader = command.ExecuteReader();
                while (reader.Read()) machine.Add(reader.GetString(0));
            }
            var firstTypes = new Dictionary<string, string?>(StringComparer.Ordinal);
            using (SqliteCommand command = connection.CreateCommand())
            {
                command.Transaction = transaction;
                // These are the predicted types kept per document. When a document has several
                // rows, the last one read is kept.
                command.CommandText = "SELECT document_id, predicted_type FROM document_type_observations WHERE job_id = $j;";
                command.Parameters.AddWithValue("$j", job.Id);
                using SqliteDataReader reader = command.ExecuteReader();
                while (reader.Read()) firstTypes[reader.GetString(0)] = reader.IsDBNull(1) ? null : reader.GetString(1);
            }
            int matched = 0, ambiguous = 0, typesRight = 0, typesOf = 0, firstTypesRight = 0, machineConfirmed = 0, personConfirmed = 0;
            var typeMisses = new List<string>();
            var scores = new Dictionary<(string Type, string Field), (int Right, int Of)>();
            foreach (TruthRow row in rows)
            {
                // A row whose key names no document is counted as neither matched nor ambiguous.
                // It shows up as "named none" in the summary.
                if (!byKey.TryGetValue((row.SourceKey ?? "").Trim(), out HashSet<string>? matching) || matching.Count == 0) continue;
                if (matching.Count > 1) { ambiguous++; continue; }
                matched++;
                string documentId = matching.First();
                var document = documents[documentId];
                if (document.Confirmed)
                {
                    if (machine.Contains(documentId)) machineConfirmed++;
                    else personConfirmed++;
                }
                // The truth row's type overrides the read type. Without one, the read type picks
                // the schema and score key, and no type score is taken.
                string? type = string.IsNullOrWhiteSpace(row.Type) ? document.Type : row.Type.Trim();
                if (!string.IsNullOrWhiteSpace(row.Type))
                {
                    typesOf++;
                    if (string.Equals(document.Type?.Trim(), type, StringComparison.OrdinalIgnoreCase)) typesRight++;
                    else if (typeMisses.Count < 100) typeMisses.Add($"{row.SourceKey}: {type}, read as {document.Type ?? "(none)"}");
                    // The first predicted type is scored against the same truth type as the final
                    // read.
                    if (string.Equals(firstTypes.GetValueOrDefault(documentId)?.Trim(), type, StringComparison.OrdinalIgnoreCase)) firstTypesRight++;
                }
                // The schema gives each field's kind for comparison. Fields the schema does not
                // know are compared as "text".
                JobDocumentTypeDefinition? schema = job.DocumentTypes.FirstOrDefault(candidate => candidate.Name.Equals(type, StringComparison.OrdinalIgnoreCase));
                // The confirmed values are joined by the fields confirmed blank, each expected as
                // "".
                IEnumerable<(string Field, string Expected)> expected = (row.Fields ?? new Dictionary<string, string>())
                    .Select(pair => (pair.Key, pair.Value))
                    .Concat((row.Empty ?? []).Select(name => (name, "")));
                foreach ((string field, string value) in expected)
                {
                    string kind = schema?.Fields.FirstOrDefault(item => item.Name.Equals(field, StringComparison.OrdinalIgnoreCase))?.Kind ?? "text";
                    string? read = document.Fields.GetValueOrDefault(field);
                    // A blank expected value is right when the read value is missing or blank.
                    // Otherwise the value must have been read and be the same for the kind. For
                    // example, expected "" with no value read is right.
                    bool right = value.Trim().Length == 0
                        ? string.IsNullOrWhiteSpace(read)
                        : read is not null && AnswerComparison.SameValue(read, value, kind, false);
                    (string, string) key = (type ?? "", field);
                    (int Right, int Of) score = scores.GetValueOrDefault(key);
                    // Scores accumulate per type and field, with a type of "" when neither the row
                    // nor the document gives one.
                    scores[key] = (score.Right + (right ? 1 : 0), score.Of + 1);
                }
            }
            // Field scores are sorted by type and then field, without regard to case. The rows
            // naming none are what is left after matched and ambiguous rows. For example, 10 rows
            // with 7 matched and 1 ambiguous leave 2.
            return new FreshReadScore(job.Id, rows.Count, matched, documents.Count, typesRight, typesOf,
                [.. scores.OrderBy(pair => pair.Key.Type, StringComparer.OrdinalIgnoreCase).ThenBy(pair => pair.Key.Field, StringComparer.OrdinalIgnoreCase)
                    .Select(pair => new FreshFieldScore(pair.Key.Type, pair.Key.Field, pair.Value.Right, pair.Value.Of))],
                $"{matched} of {rows.Count} truth row(s) named one document of this job's read; {ambiguous} named several and {rows.Count - matched - ambiguous} named none.",
                typeMisses, machineConfirmed, personConfirmed, firstTypesRight);
        }

        /// <summary>
        /// Scores the job's fresh reads against a truth file.
        /// </summary>
        internal FreshReadScore ScoreFreshReads(string jobId, string truthFile)
        {
            return ReadSnapshot(delegate (SqliteConnection connection, SqliteTransaction transaction)
            {
                // An unknown job throws. Scoring reads inside the same snapshot transaction as the
                // job.
                JobDefinition job = ReadJob(transaction, jobId) ?? throw new InvalidOperationException("That job does not exist.");
                return ScoreFreshReads(connection, transaction, job, truthFile);
            });
        }
    }
}
