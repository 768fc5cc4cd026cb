using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Data.Sqlite;

namespace ZaldaRen.DocumentEngine;

internal sealed partial class DocumentStore : IDisposable
{
    private sealed partial class ImportedPageBuilder
    {
        /// <summary>
        /// Maps a page's number in the training set to the number it gets in this import; a
        /// repeated source number keeps only the last assignment.
        /// </summary>
        public Dictionary<int, int> numbers = null!;
        /// <summary>
        /// The counter can be shared between builders, so numbering continues across them rather
        /// than restarting.
        /// </summary>
        public PageNumberCounter numberSource = null!;

        /// <summary>
        /// Only the page at index 0 starts a document, with confidence 1 and a reason; later pages
        /// get confidence 0 and no reasons. SourcePath is cleared and PreviewPath comes from the
        /// tuple. Example: counter at 4 and source page 2 give counter 5, numbers[2] = 5 and a page
        /// numbered 5.
        /// </summary>
        internal PageResult CreateImportedPage(ValueTuple<JobTrainingSetPage, string, PageResult> item, int index)
        {
            // Pre-increment, so a counter at 0 hands out 1 first, and the map entry and the page's
            // Number get the same value.
            numbers[item.Item1.Number] = ++numberSource.number;
            return item.Item3 with
            {
                Number = numberSource.number,
                PreviewPath = item.Item2,
                SourcePath = null,
                StartsNewDocument = index == 0,
                BoundaryConfidence = index == 0 ? 1 : 0,
                BoundaryReasons = index == 0
                    ? ["Imported from a training set"]
                    : []
            };
        }
    }

    /// <summary>The page numbers handed out so far to one import's pages.</summary>
    private sealed class PageNumberCounter
    {
        /// <summary>
        /// Holds the last number handed out, so it starts at 0 and the first page gets 1.
        /// </summary>
        public int number;
    }

    /// <summary>
    /// A digest of the job's document answers (with <paramref name="documentAnswersOnly"/> false,
    /// of its junk answers too), so a measurement can tell whether the answers it stood on moved.
    /// </summary>
    private string NonJunkDigest(SqliteConnection connection, SqliteTransaction transaction, string jobId,
        bool documentAnswersOnly)
    {
        // Only the answers are used; the other junk evidence is discarded.
        var (answers, _, _) = ReadJunkEvidence(connection, transaction, jobId);
        // With documentAnswersOnly true, junk answers are dropped; keys are batch/document/kind,
        // and duplicates are kept, so a repeated answer changes the digest.
        var keys = answers.Where(answer => !documentAnswersOnly || !answer.Junk)
            .Select(answer => answer.BatchId + "/" + answer.DocumentId + "/" + answer.Kind)
            .Order(StringComparer.Ordinal);
        // Keys are sorted ordinally and joined with newlines before UTF-8 SHA-256 hashing, so the
        // digest does not depend on read order. The result is uppercase hex.
        return Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(
            System.Text.Encoding.UTF8.GetBytes(string.Join("\n", keys))));
    }

    /// <summary>
    /// A one-shot delayed run of boundary learning for one job; wait is the token source this run
    /// is registered under in _boundaryLearningTimers.
    /// </summary>
    private sealed class BoundaryLearningDelay
    {
        public TimeSpan delay;
        public CancellationTokenSource wait;
        public DocumentStore store;
        public string jobId;

        /// <summary>
        /// Cancellation during the delay ends the run quietly. Otherwise the timer entry is removed
        /// before learning starts, so a new answer arriving during learning can register a fresh
        /// delay.
        /// </summary>
        internal async Task StartBoundaryLearning()
        {
            try
            {
                await Task.Delay(delay, wait.Token);
            }
            catch (OperationCanceledException)
            {
                // Nothing runs and the timer map is left untouched.
                return;
            }

            // Removes the entry only while it still pairs this job with this same token source, so
            // a newer delay registered for the job is not dropped.
            store._boundaryLearningTimers.TryRemove(new KeyValuePair<string, CancellationTokenSource>(jobId, wait));

            try
            {
                await store.RunBoundaryLearningSoonAsync(jobId);
            }
            catch (Exception failure) when (failure is not OutOfMemoryException)
            {
                // Failures are logged with the job and the failure kind only and then swallowed,
                // because no caller awaits this task.
                EngineLog.Write($"Document grouping attempt after a boundary answer did not finish job={EngineLogTerm.Word(jobId)} after={EngineLogTerm.Kind(failure)}");
            }
        }
    }

    /// <summary>
    /// answered holds the ids of documents that already have an answer; zone is the time zone used
    /// to read capture dates.
    /// </summary>
    private sealed class DatedSourceSelector
    {
        public HashSet<string> answered;
        public DocumentStore store;
        public string jobId;
        public string batchId;
        public TimeZoneInfo zone;

        internal bool IsNotAnswered(ValueTuple<DocumentResult, JobTrainingSetDocument, JobDocumentTypeDefinition> item)
        {
            return !answered.Contains(item.Item1.Id);
        }

        /// <summary>
        /// Returns the document id, its capture date parsed in zone, and a source label.
        /// Non-imported captures get a suffix saying the source is at the training set's origin.
        /// </summary>
        internal ValueTuple<string, DateOnly, string> SelectDatedSource(ValueTuple<DocumentResult, JobTrainingSetDocument, JobDocumentTypeDefinition> item)
        {
            var capture = item.Item2.Reading.Capture;
            return (item.Item1.Id,
                DocumentFacts.ParseDate(capture.On, zone).Value,
                capture.Imported ? capture.Source : capture.Source + " at the training set's origin");
        }
    }

    /// <summary>
    /// Prefers the document as stored in the batch over the tuple's copy, and chains origin with
    /// the document's own origins before building the entry.
    /// </summary>
    private sealed class ImportedTruthMapper
    {
        public JsonNode origin;
        public DatedSourceSelector selector;
        public Func<ValueTuple<DocumentResult, JobTrainingSetDocument, JobDocumentTypeDefinition>, DocumentCorrectionBatchEntry> buildEntry;

        internal DocumentCorrectionBatchEntry MapImportedTruth(ValueTuple<DocumentResult, JobTrainingSetDocument, JobDocumentTypeDefinition> item)
        {
            var store = selector.store;
            return store.ImportedTruthEntry(
                store.GetBatchDocument(selector.jobId, selector.batchId, item.Item1.Id) ?? item.Item1,
                item.Item2,
                store.WithChain(origin, item.Item2.Origins),
                null,
                null);
        }
    }

    private sealed class LineItemPageRemapper
    {
        public IReadOnlyDictionary<int, int> numbers;
        public List<PageResult> pages;

        /// <summary>
        /// Unmapped numbers fall back to the first page, so pages must be non-empty. Example: with
        /// numbers {3→7} and pages[0].Number 5, 3 maps to 7 and 9 maps to 5.
        /// </summary>
        internal int MapPageNumber(int old)
        {
            return numbers.TryGetValue(old, out var number) ? number : pages[0].Number;
        }

        internal LineItemRow RemapLineItem(LineItemRow row)
        {
            // Copies the row with only its page number changed.
            return row with { PageNumber = MapPageNumber(row.PageNumber) };
        }
    }

    private sealed class FieldNameMatcher
    {
        public FieldResult @field;

        /// <summary>
        /// Compares names ordinally, ignoring case.
        /// </summary>
        internal bool MatchesFieldName(JobFieldDefinition item)
        {
            return item.Name.Equals(@field.Name, StringComparison.OrdinalIgnoreCase);
        }
    }

    private sealed class AnswerFieldMatcher
    {
        public JobTrainingSetAnswer answer;

        /// <summary>
        /// The field and definition matchers both compare against answer.Field ignoring case, so an
        /// answer finds its result and its definition under the same rule.
        /// </summary>
        internal bool MatchesAnswerField(FieldResult field)
        {
            return field.Name.Equals(answer.Field, StringComparison.OrdinalIgnoreCase);
        }

        internal bool MatchesAnswerDefinition(JobFieldDefinition item)
        {
            return item.Name.Equals(answer.Field, StringComparison.OrdinalIgnoreCase);
        }
    }

    private sealed class ConfirmedBreakFiller
    {
        public string jobId;
        public HashSet<string> held;
        public DocumentStore store;
        public Func<ValueTuple<JobTrainingSetDocument, ImportedRow>, bool> rowFilter;
        public Func<Guard> enterGuard;

        /// <summary>
        /// The connection and transaction are passed through, so the read sees the caller's
        /// uncommitted writes.
        /// </summary>
        internal HashSet<string> ReadConfirmedBreaks(SqliteConnection connection, SqliteTransaction transaction)
        {
            return ReadBoundaryConfirmed(connection, transaction, jobId);
        }

        internal bool IsNotHeld(ValueTuple<JobTrainingSetDocument, ImportedRow> item)
        {
            // Drops rows whose document id is in held.
            return !held.Contains(item.Item2.Document);
        }

        internal Guard EnterFillGuard()
        {
            // Opens the store's guard under the name "FillConfirmedBreaks".
            return store.Enter("FillConfirmedBreaks");
        }
    }

    private sealed class FieldReplacer
    {
        public FieldResult @field;
        public FieldResult verified;
        /// <summary>
        /// Uses reference identity, so only that exact instance is swapped; an equal-valued record
        /// elsewhere in the list is kept.
        /// </summary>
        internal FieldResult ReplaceIfSame(FieldResult item) { return ReferenceEquals(item, @field) ? verified : item; }
    }

    private sealed class LineItemReplacer
    {
        public LineItemRow row;
        public LineItemRow after;
        /// <summary>
        /// Matches by RowNumber, so every row sharing that number becomes after.
        /// </summary>
        internal LineItemRow ReplaceRow(LineItemRow item) { return item.RowNumber == row.RowNumber ? after : item; }
    }

    private sealed class JunkShapeTuningWriter
    {
        public DocumentStore store;
        public string jobId;
        public string notEstablished;
        public SqliteTransaction transaction;
        public string at;
        public JunkShapeReport report;
        /// <summary>
        /// Measures from the snapshot and computes the digest over document answers only, in the
        /// same snapshot, so both describe one consistent state.
        /// </summary>
        internal (JunkShapeReport Measurement, IReadOnlyList<JunkShapeLearning.Shape> Marked, IReadOnlyList<string>
          NonJunk, string NonJunkDigest)
          MeasureJunkShapeReport(SqliteConnection snapshotConnection, SqliteTransaction snapshot) {
                IReadOnlyList<JunkShapeLearning.Shape> marked;
                IReadOnlyList<string> nonJunk;
                return (store.MeasureJunkShapes(snapshotConnection, snapshot, jobId, notEstablished,
                    out marked, out nonJunk), marked, nonJunk, store.NonJunkDigest(snapshotConnection, snapshot, jobId,
                    true));
            }
        internal void InsertJunkShapeTuning(string shapeId, string state, IReadOnlyList<HashSet<string>> members,
            JunkShapeSliceScore search, JunkShapeSliceScore held, string summary, object evidence) {
                // Writes on the store's main connection under the transaction field, not on the
                // snapshot connection used for measuring.
                using var audit = store._connection.CreateCommand();
                audit.Transaction = transaction;
                // The before scores are written as 0; only the after scores come from the
                // arguments.
                audit.CommandText = """
                    INSERT INTO job_junk_shape_tuning(job_id, shape_id, adopted_at, state, marks_json, answers_measured,
                        search_before, search_after, held_back_before, held_back_after, summary, evidence_json)
                    VALUES ($job, $shape, $at, $state, $marks, $answers, 0, $searchAfter, 0, $heldAfter, $summary, $evidence);
                    """;
                audit.Parameters.AddWithValue("$job", jobId);
                audit.Parameters.AddWithValue("$shape", shapeId);
                audit.Parameters.AddWithValue("$at", at);
                audit.Parameters.AddWithValue("$state", state);
                // Each mark set is sorted ordinally, so equal sets serialize to the same JSON.
                audit.Parameters.AddWithValue("$marks", JsonSerializer.Serialize(
                    members.Select(marks => marks.Order(StringComparer.Ordinal).ToList()).ToList(), store._json));
                // Counts all measured answers from the stored report, both junk and document
                // answers.
                audit.Parameters.AddWithValue("$answers", report.JunkAnswers + report.DocumentAnswers);
                audit.Parameters.AddWithValue("$searchAfter", search.Score);
                audit.Parameters.AddWithValue("$heldAfter", held.Score);
                audit.Parameters.AddWithValue("$summary", summary);
                audit.Parameters.AddWithValue("$evidence", JsonSerializer.Serialize(evidence, store._json));
                audit.ExecuteNonQuery();
            }
    }

    private sealed class JunkShapeIdMatcher
    {
        public JunkShapeLearning.Shape shape;
        internal bool MatchesShape(JunkShapeCandidate item) { return item.ShapeId == shape.Id; }
    }

    private sealed class JunkShapeInForceMatcher
    {
        public string shapeId;
        internal bool MatchesShapeId(JunkShapeInForce item) { return item.ShapeId == shapeId; }
    }

    private sealed class JunkShapeDeleteFilter
    {
        public List<HashSet<string>> marks;
        /// <summary>
        /// Passes the layout before the key, which is the order JunkShapeLearning.Deletes takes.
        /// </summary>
        internal bool IsDeletedByMarks(ValueTuple<string, LayoutIndex> entry) { return JunkShapeLearning.Deletes(entry.Item2, entry.Item1, marks); }
    }

    /// <summary>
    /// scopeTypes must hold an entry for every scope id, because several methods index it directly.
    /// Field keys in the sets and dictionaries are stored uppercase, and an empty type string means
    /// no resolved type.
    /// </summary>
    private sealed class CapabilityRouteEvaluator
    {
        public HashSet<string> duplicateScopeIds;
        public HashSet<string> configuredTypes;
        public DocumentStore store;
        public string jobId;
        public List<LayoutSnapshotEntry> scopes;
        public Dictionary<string, string> scopeTypes;
        public bool pending;
        public List<LearningCapabilityArea> areas;
        public HashSet<ValueTuple<string, string>> availableFields;
        public HashSet<ValueTuple<string, string>> ruled;
        public CapabilityRouteProof proof;
        public HashSet<ValueTuple<string, string>> ruledProved;
        public Dictionary<string, (int Passed, int Measurements)> checkedTypes;
        public Dictionary<string, HashSet<string>> typeSupport;
        public Dictionary<ValueTuple<string, string>, (int Passed, int Measurements)> checkedFields;
        public Dictionary<ValueTuple<string, string>, HashSet<string>> fieldSupport;
        public HashSet<string> availableTables;
        public HashSet<string> checkedTables;
        public Dictionary<string, HashSet<string>> tableSupport;
        public Dictionary<bool, (int Passed, int Measurements)> boundaryChecked;
        public Dictionary<bool, HashSet<string>> boundarySupport;

        /// <summary>
        /// A scope gets no type ("") if its id is duplicated, if it has two or more distinct
        /// non-blank confirmations, or if the chosen type is not configured. With no confirmations
        /// it falls back to scope.DocumentType. Example: ["Invoice", "invoice", " "] gives
        /// "Invoice" when configured.
        /// </summary>
        public string ResolveScopeType(LayoutSnapshotEntry scope)
        {
            if (duplicateScopeIds.Contains(scope.Id))
            {
                return "";
            }

            List<string> categories = scope.Confirmed.Where(category => !string.IsNullOrWhiteSpace(category))
                .Distinct(StringComparer.OrdinalIgnoreCase).ToList();

            string type = categories.Count == 1 ? categories[0] : categories.Count == 0 ? scope.DocumentType : null;

            return type is null || !configuredTypes.Contains(type) ? "" : type;
        }

        /// <summary>
        /// The connection argument is ignored; only the transaction is used.
        /// </summary>
        public IReadOnlyDictionary<ValueTuple<string, string>, AdoptedFieldRules> ReadAdoptedRules(SqliteConnection connection, SqliteTransaction transaction) { return store.ReadAdoptedFieldRules(transaction, jobId); }

        /// <summary>
        /// Each distinct (type, subject) task counts every scope of that type, and at least 1 when
        /// there are none. Pending runs confirm nothing. A task with no scopes can still earn one
        /// confirmation through its route. Example: task A with 3 scopes, 2 validated, plus an
        /// unscoped task B whose route is earned gives 4 capabilities and 3 confirmed. Progress is
        /// averaged over tasks.
        /// </summary>
        public void AddCapabilityArea(string area, int weight, IEnumerable<ValueTuple<string, string>> tasks, Func<LayoutSnapshotEntry, string, bool> validated, Func<LayoutSnapshotEntry, string, int> support, Func<LayoutSnapshotEntry, string, bool> ready, Func<string, string, bool> routeEarned) {
                List<ValueTuple<string, string>> work = [.. tasks.Distinct()];

                // Empty or all-duplicate task lists add no area.
                if (work.Count == 0) { return; }

                int capabilities = 0;
                int confirmedCapabilities = 0;
                double measuredProgress = 0;

                foreach (var task in work)
                {
                    List<LayoutSnapshotEntry> selected = [.. scopes.Where(item => scopeTypes[item.Id].Equals(task.Item1, StringComparison.OrdinalIgnoreCase))];
                    var quality = pending ? 0 : selected.Count(item => validated(item, task.Item2));

                    var routeProved = selected.Count == 0 && !pending && task.Item1 != "" && routeEarned(task.Item1, task.Item2);

                    capabilities += Math.Max(1, selected.Count);

                    confirmedCapabilities += quality + (routeProved ? 1 : 0);

                    measuredProgress += TaskCoverage([.. selected.Select(item => CapabilitySkillProgress(support(item, task.Item2), ready(item, task.Item2), validated(item, task.Item2)))], routeProved);
                }

                areas.Add(new(area, weight, work.Count,
                    capabilities, confirmedCapabilities, measuredProgress / work.Count));
            }

        public bool CanUseField(LayoutSnapshotEntry scope, string field)
        {
            // A field is usable when the scope offers it, a rule covers its type, or the proof
            // covers the type and field.
            return availableFields.Contains((scope.Id, field.ToUpperInvariant()))
                || ruled.Contains((scopeTypes[scope.Id].ToUpperInvariant(), field.ToUpperInvariant()))
                || proof.Field(scopeTypes[scope.Id], field);
        }

        public bool CanProveField(string type, string field)
        {
            // A ruled-and-proved field counts only for a resolved, non-empty type.
            return proof.Field(type, field)
                || type != "" && ruledProved.Contains((type.ToUpperInvariant(), field.ToUpperInvariant()));
        }

        public bool HasContrastingScope(LayoutSnapshotEntry scope)
        {
            // With a single configured type no contrast is needed; otherwise the scope needs
            // HasContrast true and at least one distinguishing entry.
            return configuredTypes.Count == 1 || scope.HasContrast == true && scope.Distinguishing?.Count > 0;
        }

        /// <summary>
        /// Besides proof.Type, this needs at least two non-blank confirmations that all agree
        /// ignoring case, contrast, and a check record with every measurement passing. Example:
        /// ["A", "a"] with (3, 3) is proven; (2, 3) or no record is not.
        /// </summary>
        public bool IsTypeProven(LayoutSnapshotEntry scope, string subject) { return scopeTypes[scope.Id] != "" && (proof.Type(scopeTypes[scope.Id])
                || scope.Confirmed.Count(category => !string.IsNullOrWhiteSpace(category)) >= 2 && scope.Confirmed.Where(category => !string.IsNullOrWhiteSpace(category)).Distinct(StringComparer.OrdinalIgnoreCase).Count() == 1 && HasContrastingScope(scope) && checkedTypes.TryGetValue(scope.Id, out var examination) && examination.Measurements > 0
                && examination.Passed == examination.Measurements); }

        public int CountTypeSupport(LayoutSnapshotEntry scope, string subject) { return typeSupport.GetValueOrDefault(scope.Id)?.Count ?? 0; }

        /// <summary>
        /// Unlike the proven test, a scope with no check record counts as checked; only a recorded
        /// failure makes it false.
        /// </summary>
        public bool IsTypeChecked(LayoutSnapshotEntry scope, string subject) { return HasContrastingScope(scope) && (!checkedTypes.TryGetValue(scope.Id, out var examination) || examination.Passed == examination.Measurements); }

        public bool ProvesType(string type, string subject) { return proof.Type(type); }

        /// <summary>
        /// Needs at least one measurement, all passed, unless the type-level proof already covers
        /// the field.
        /// </summary>
        public bool IsFieldProven(LayoutSnapshotEntry scope, string field) { return CanProveField(scopeTypes[scope.Id], field) || CanUseField(scope, field) && checkedFields.TryGetValue((scope.Id, field.ToUpperInvariant()), out var examination) && examination.Measurements > 0
                && examination.Passed == examination.Measurements; }

        public int CountFieldSupport(LayoutSnapshotEntry scope, string field) { return fieldSupport.GetValueOrDefault((scope.Id, field.ToUpperInvariant()))?.Count ?? 0; }

        /// <summary>
        /// Counts as checked when no check is recorded; any recorded failure makes it false.
        /// </summary>
        public bool IsFieldChecked(LayoutSnapshotEntry scope, string field) { return CanUseField(scope, field) && (!checkedFields.TryGetValue((scope.Id, field.ToUpperInvariant()), out var examination) || examination.Passed == examination.Measurements); }

        public bool IsTableChecked(LayoutSnapshotEntry scope, string subject) { return availableTables.Contains(scope.Id) && checkedTables.Contains(scope.Id); }

        public int CountTableSupport(LayoutSnapshotEntry scope, string subject) { return tableSupport.GetValueOrDefault(scope.Id)?.Count ?? 0; }

        public bool HasTable(LayoutSnapshotEntry scope, string subject) { return availableTables.Contains(scope.Id); }

        /// <summary>
        /// Results are kept apart for true and false answers, and either needs all its measurements
        /// to pass.
        /// </summary>
        public bool IsBoundaryProven(bool answer) { return proof.PageBreaks || boundaryChecked.TryGetValue(answer, out var examination) && examination.Measurements > 0
                && examination.Passed == examination.Measurements; }

        /// <summary>
        /// Passes false for the ready flag, so boundary progress rests only on support count and
        /// proof.
        /// </summary>
        public double BoundarySkillProgress(bool answer) { return CapabilitySkillProgress(boundarySupport.GetValueOrDefault(answer)?.Count ?? 0, false, IsBoundaryProven(answer)); }
    }

    private sealed partial class ConfirmedTypeIndex
    {
        public HashSet<string> ambiguousDocuments;
        public HashSet<string> readableTypeDocuments;
        public string batchId;
        public DocumentStore store;
        public string jobId;
        public Dictionary<string, JobDocumentTypeDefinition> types;
        public Dictionary<ValueTuple<string, string>, string> confirmedTypes;
        public Dictionary<ValueTuple<string, string>, HashSet<string>> fields;
        public HashSet<ValueTuple<string, string>> scalarTargets;
        public HashSet<ValueTuple<string, string, string>> productionSpent;
        public Func<ValueTuple<string, string>, bool> keyPredicate;
        /// <summary>
        /// Key pairs carry the document id second; both tests look only at that id.
        /// </summary>
        public bool IsAmbiguousKey(ValueTuple<string, string> key) { return ambiguousDocuments.Contains(key.Item2); }
        public bool IsReadableTypeEntry(KeyValuePair<ValueTuple<string, string>, string> pair) { return readableTypeDocuments.Contains(pair.Key.Item2); }
    }
}
