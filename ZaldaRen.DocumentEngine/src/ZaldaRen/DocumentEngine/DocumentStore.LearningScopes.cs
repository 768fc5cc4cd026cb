/*
 * These scope classes carry the state that DocumentStore's learning lambdas need: reading teaching
 * recommendations, reverting applied suggestions, resetting and regrouping documents, matching
 * pages, and running guidance learning. GuidanceLearningScope.LearnNextGuidanceAsync uses
 * GuidancePlanScope to choose a plan that has not yet been attempted under the current evidence,
 * schema, context and reader identity. It then hands the plan to
 * store.RunInstructionLearningExperimentAsync. InstructionExperimentScope supplies that
 * experiment's callbacks, and each one checks for cancellation, for queued work, and for a change
 * to the reader or production context before it goes on. The attempted set, the failure ledger,
 * the memo and the frozen experiment persist across calls, and each attempt clears or updates
 * them.
 */
using Microsoft.Data.Sqlite;
using System.Diagnostics;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;
namespace ZaldaRen.DocumentEngine;

internal sealed partial class DocumentStore : IDisposable
{
    /// <summary>
    /// The failure ledger holds a learner by the field it works on, so a plan keeps its key when its
    /// evidence, schema or reading context changes.
    /// </summary>
    private static string WorkKeyFor(DedicatedFieldPlan plan) => plan.DocumentType + ":" + plan.Field;

    private sealed partial class ConfirmedTypeIndex
    {
        /// <summary>
        /// Returns null when there is no batch. Otherwise it passes the known type names, a count
        /// of distinct readable documents confirmed as each type, and only the field entries that
        /// are scalar targets. Type grouping ignores case, so confirmations of doc1 as "Invoice"
        /// and doc2 as "invoice" count as 2 for one type. Document ids are compared with ordinal
        /// case.
        /// </summary>
        internal IReadOnlyList<TeachingRecommendation> ReadRecommendations()
        {
            if (batchId is not null)
            {
                return store.ReadTeachingRecommendations(jobId, batchId,
                    types.Keys.ToHashSet(StringComparer.OrdinalIgnoreCase),
                    confirmedTypes.Where(pair => readableTypeDocuments.Contains(pair.Key.Item2))
                        .GroupBy(pair => pair.Value, StringComparer.OrdinalIgnoreCase)
                        .ToDictionary(group => group.Key, group => group.Select(pair => pair.Key.Item2).Distinct(StringComparer.Ordinal).Count(), StringComparer.OrdinalIgnoreCase),
                    fields.Where(pair => scalarTargets.Contains(pair.Key)).ToDictionary(pair => pair.Key, pair => pair.Value));
            }

            return null;
        }

        /// <summary>
        /// Keeps a confirmation only when its document, the second key item, is in the readable
        /// set.
        /// </summary>
        internal bool IsReadableTypePair(KeyValuePair<(string, string), string> pair)
        {
            return readableTypeDocuments.Contains(pair.Key.Item2);
        }

        /// <summary>
        /// Keeps a field entry only when its whole type and field key is a scalar target.
        /// </summary>
        internal bool IsScalarTarget(KeyValuePair<(string, string), HashSet<string>> pair)
        {
            return scalarTargets.Contains(pair.Key);
        }

        internal bool IsReadableTypeConfirmation(KeyValuePair<(string, string), string> pair)
        {
            return readableTypeDocuments.Contains(pair.Key.Item2);
        }
    }
    
    private sealed class TypeFieldScope
    {
        public JobDocumentTypeDefinition type;
        public ConfirmedTypeIndex recommendations;
        public Func<JobFieldDefinition, bool> fieldFilter;

        public TypeFieldScope()
        {
        }

        /// <summary>
        /// Builds the lookup key by upper-casing both names with the invariant culture, so it only
        /// matches dictionary keys stored in that upper-cased form.
        /// </summary>
        internal bool HasField(JobFieldDefinition field)
        {
            return recommendations.fields.ContainsKey((type.Name.ToUpperInvariant(), field.Name.ToUpperInvariant()));
        }
    }
    
    private sealed class FieldPlanScope
    {
        public JobFieldDefinition field;
        public TypeFieldScope typeScope;

        public FieldPlanScope()
        {
        }

        internal bool IsPlanFor(DedicatedFieldPlan plan)
        {
            // Compares names with exact ordinal case, unlike the upper-cased lookups in the
            // neighbouring scopes.
            return plan.DocumentType == typeScope.type.Name && plan.Field == field.Name;
        }

        internal bool IsProductionSpent(FieldValueExample answer)
        {
            // The type name is trimmed and upper-cased but the field name is only upper-cased, so
            // the spent set must hold keys built the same way.
            return typeScope.recommendations.productionSpent.Contains((typeScope.type.Name.Trim().ToUpperInvariant(), field.Name.ToUpperInvariant(), answer.DocumentId));
        }
    }
    
    private sealed class TableTruthScope
    {
        public DocumentStore.ConfirmedTableTruthReplay tableTruth;
        public Func<string, bool> documentFilter;

        public TableTruthScope()
        {
        }

        internal bool HasConfirmedRows(string id)
        {
            // A document counts only if it is not held and has at least two confirmed rows. A
            // document with a single row returns false.
            return !tableTruth.HeldDocumentIds.Contains(id) && tableTruth.RowsByDocument.TryGetValue(id, out IReadOnlyList<LineItemRow> rows) && rows.Count >= 2;
        }
    }
    
    private sealed class ConfirmedTypeScope
    {
        public JobDocumentTypeDefinition type;

        public ConfirmedTypeScope()
        {
        }

        internal bool IsConfirmedAsType(KeyValuePair<(string, string), string> pair)
        {
            // Matches a confirmation to this type by name, ignoring case.
            return pair.Value.Equals(type.Name, StringComparison.OrdinalIgnoreCase);
        }
    }
    
    /// <summary>
    /// Undoes property changes that applied suggestions made to one field, or to the line-item
    /// fields of one type. A property is undone only while the field still carries the suggested
    /// value.
    /// </summary>
    private sealed class SuggestionRevertScope
    {
        public string typeId;
        public string scope;
        public string fieldId;
        public List<(string, JobDefinition)> history;
        public DocumentStore store;
        public string[] properties;
        public bool changed;
        public Func<JobDocumentTypeDefinition, bool> typeFilter;
        public Func<JobFieldDefinition, JobFieldDefinition> fieldReverter;

        public SuggestionRevertScope()
        {
        }

        internal JobDocumentTypeDefinition RevertType(JobDocumentTypeDefinition type)
        {
            // Leaves other types untouched. The field reverter delegate is created on first use
            // and then reused for every field.
            return type.Id != typeId ? type : type with { Fields = type.Fields.Select(fieldReverter ??= RevertField).ToList() };
        }

        internal JobFieldDefinition RevertField(JobFieldDefinition field)
        {
            // With scope "field", only the field whose id is fieldId is reverted. With any other
            // scope, every line-items field of the type is reverted, matched by kind ignoring
            // case.
            if (scope != "field" ? !field.Kind.Equals("line-items", StringComparison.OrdinalIgnoreCase) : field.Id != fieldId)
            {
                return field;
            }

            // Maps each property name to the value before the first suggestion in a run and the
            // value after the latest one.
            Dictionary<string, (JsonNode Original, JsonNode Current)> approved = [];
            JsonObject ancestor = null;
            // Walks the history in list order and compares each step's copy of this field with the
            // copy from the previous step.
            foreach ((string Event, JobDefinition Job) step in history)
            {
                JobFieldDefinition previousField = step.Job.DocumentTypes.FirstOrDefault(value => value.Id == typeId)?
                    .Fields.FirstOrDefault(value => value.Id == field.Id);
                // A step without the field breaks the chain, so changes recorded before it are
                // dropped and the next appearance starts afresh.
                if (previousField is null)
                {
                    ancestor = null;
                    approved.Clear();
                    continue;
                }

                // Serializes with the store's JSON options so the property names line up with the
                // names in properties.
                JsonObject next = JsonSerializer.SerializeToNode(previousField, store._json).AsObject();
                if (ancestor is not null)
                {
                    foreach (string name in properties)
                    {
                        // Only the listed properties are compared, so changes to any other
                        // property never affect what gets reverted.
                        if (!JsonNode.DeepEquals(ancestor[name], next[name]))
                        {
                            if (step.Event.StartsWith("suggestion-applied:", StringComparison.Ordinal))
                            {
                                // Consecutive suggestions keep the earliest original. If a
                                // suggestion changes A to B and another changes B to C, the entry
                                // becomes (A, C).
                                approved[name] = (approved.TryGetValue(name, out var old) ? old.Original : ancestor[name]?.DeepClone(),
                                    next[name]?.DeepClone());
                            }
                            else
                            {
                                // A change made by any other event removes the entry, so a later
                                // manual edit is never rolled back.
                                approved.Remove(name);
                            }
                        }
                    }
                }
                ancestor = next;
            }

            JsonObject current = JsonSerializer.SerializeToNode(field, store._json).AsObject();
            foreach (var (name, value) in approved)
            {
                // Restores the original only when the current value still equals the suggested
                // value. A value edited since then stays, and changed is set only when something
                // is restored.
                if (JsonNode.DeepEquals(current[name], value.Current))
                {
                    current[name] = value.Original?.DeepClone();
                    changed = true;
                }
            }

            // Rebuilds the field from the edited JSON, so properties outside the list pass through
            // the round trip unchanged.
            return JsonSerializer.Deserialize<JobFieldDefinition>(current, store._json);
        }

        internal bool IsTargetType(JobDocumentTypeDefinition value)
        {
            return value.Id == typeId;
        }
    }
    
    private sealed class FieldIdScope
    {
        public JobFieldDefinition field;
        public Func<JobFieldDefinition, bool> matcher;

        public FieldIdScope()
        {
        }

        internal bool HasSameId(JobFieldDefinition value)
        {
            return value.Id == field.Id;
        }
    }
    
    private sealed class LearningResetScope
    {
        public LearningResetRequest request;

        public LearningResetScope()
        {
        }

        internal bool IsResetType(JobDocumentTypeDefinition value)
        {
            return value.Id == request.TypeId;
        }

        internal bool IsResetField(JobFieldDefinition value)
        {
            return value.Id == request.FieldId;
        }
    }
    
    private sealed class RegroupScope
    {
        public HashSet<string> changedIds;
        public bool reread;
        public string openId;

        public RegroupScope()
        {
        }

        /// <summary>
        /// For a changed document, the route, unsettled AI review and reader type are always
        /// cleared. With reread set, the not-read reason becomes the regroup reason and the cause
        /// is cleared. Otherwise the reason and cause are kept. Documents outside the changed set
        /// are returned as they are.
        /// </summary>
        internal DocumentResult Regroup(DocumentResult document)
        {
            return changedIds.Contains(document.Id)
                ? document with { NotReadReason = reread ? RegroupedByLessonNotReadReason : document.NotReadReason, NotReadCause = reread ? null : document.NotReadCause, ExceptionRoute = null, AiReviewUnsettled = null, ReaderTypeName = null }
                : document;
        }

        internal bool IsOpen(DocumentResult document)
        {
            return document.Id == openId;
        }

        internal bool IsOpenDocument(DocumentResult document)
        {
            return document.Id == openId;
        }
    }
    
    private sealed class PageScope
    {
        public int pageNumber;
        public Func<PageResult, bool> pageMatcher;

        public PageScope()
        {
        }

        internal bool ContainsPage(DocumentResult document)
        {
            // The page predicate is cached on the first call and reused for each document.
            return document.Pages.Any(pageMatcher ??= IsPage);
        }

        internal bool IsPage(PageResult page)
        {
            return page.Number == pageNumber;
        }
    }
    
    private sealed class GuidanceLearningScope
    {
        public Func<bool> busy;
        public DocumentStore store;
        public string jobId;
        public Func<string> readerIdentity;
        public HashSet<string> attempted;
        public LearnerFailureLedger failures;
        public string sessionId;
        public Func<IReadOnlyList<PageResult>, DocumentTypeSchema, CancellationToken, Task<ProductionLearningReading>> readProduction;
        public Func<LearningRuleRequest, CancellationToken, Task<LearningRuleProposals>> reason;
        public LearningRuleMemo memo;
        public FrozenExperiment frozen;

        public GuidanceLearningScope()
        {
        }

        /// <summary>
        /// Runs one guidance experiment for the plan with the most wrong training values that is
        /// still eligible, and turns the result into a learner-facing outcome. It returns null when
        /// no plan qualifies.
        /// </summary>
        internal async Task<ReadingLearningOutcome> LearnNextGuidanceAsync(Action<string> report, CancellationToken token)
        {
            GuidancePlanScope selection = new()
            {
                learning = this
            };
            // Cancellation is checked before busy. Queued work makes the learner yield before any
            // plan is read.
            token.ThrowIfCancellationRequested();
            if (busy())
            {
                throw new DedicatedLearningYieldException();
            }

            // Captures the context key so that a failure can later be told apart from a context
            // that moved during the run.
            selection.context = store.ProductionLearningContextKey(jobId, null);
            IReadOnlyList<DedicatedFieldPlan> plans = store.ReadDedicatedFieldPlans(jobId, true);
            // The order counts training examples whose predicted and verified values differ for
            // the plan's kind. A plan with 3 such mismatches comes before one with 1, and the
            // first eligible plan in that order is taken.
            DedicatedFieldPlan plan = plans.OrderByDescending(candidate => candidate.Training.Count(example => !FieldRules.SameInstructionContent(example.PredictedValue, example.VerifiedValue, candidate.Kind))).FirstOrDefault(selection.IsEligible);
            if (plan is null)
            {
                return null;
            }

            // Computed before the run and recomputed on failure. A different key then means the
            // reader identity changed.
            string attemptKey = selection.AttemptKey(plan);
            string label = $"Guidance for {plan.Field} on {plan.DocumentType}";
            try
            {
                RetainedOriginalCoverage coverage = new();
                ProductionInstructionResult outcome;
                try
                {
                    outcome = await store.RunInstructionLearningExperimentAsync(sessionId, jobId,
                        plan, busy, report, token,
                        readProduction, readerIdentity, reason, memo, coverage,
                        frozen);
                }
                catch (Exception exception) when (exception is not DedicatedLearningYieldException)
                {
                    frozen.Clear();
                    throw;
                }
                frozen.Clear();
                // Marking the key attempted after the run keeps the plan from being chosen again
                // under the same inputs, and the memo is cleared for the next plan.
                attempted.Add(attemptKey);
                memo.Clear();
                string sentence = coverage.Sentence();
                // Only an outcome of "validated" reports an improvement with before and after
                // counts. Every other outcome explains the hold and says the reading is unchanged.
                // Measured is true only when the reader was called and the search produced
                // entries.
                ReadingLearningOutcome result = outcome.Outcome == "validated" ? new ReadingLearningOutcome(true,
                    $"Improved reading for {plan.Field}: {outcome.Validation.BeforeRight} to {outcome.Validation.AfterRight} correct values on {outcome.Validation.Answers.Count} final checked values; {BarcodeFieldExperiment.LostSentence(outcome.Validation)}.{sentence}")
                    : new ReadingLearningOutcome(false,
                    $"{plan.Field}: {LearningHoldNarration.Explain(outcome.Outcome)} The current reading is unchanged.{sentence}")
                { Measured = outcome.ReaderCalls > 0 && outcome.Search.Count > 0 };
                return result with { MissingOriginals = coverage.LeftOut };
            }
            catch (DedicatedLearningYieldException)
            {
                // Yields pass straight to the caller without touching the ledger or the attempted
                // set.
                throw;
            }
            catch (OperationCanceledException) when (token.IsCancellationRequested)
            {
                // Cancellation through this token is rethrown. An OperationCanceledException from
                // any other source falls to the next handler as a failure.
                throw;
            }
            catch (Exception exception) when (exception is InvalidOperationException or InvalidDataException or IOException or OperationCanceledException or TimeoutException)
            {
                // A change in the production context, or in the attempt key, is recorded as
                // "context-changed" instead of by exception kind.
                bool changedContext = selection.context != store.ProductionLearningContextKey(jobId, null)
                    || attemptKey != selection.AttemptKey(plan);
                string serious = changedContext ? "context-changed" : LearnerFailureLedger.Kind(exception);
                // When the ledger holds this work, the plan is marked attempted and a held summary
                // is returned instead of retrying.
                if (failures.Record("guidance", WorkKeyFor(plan), label, serious))
                {
                    attempted.Add(attemptKey);
                    memo.Clear();
                    return new ReadingLearningOutcome(false, LearnerFailureLedger.HeldSummary(label, serious)) { Measured = false };
                }

                // A context change that is not yet held makes the learner yield, so a later run
                // starts under the new context.
                if (changedContext)
                {
                    throw new DedicatedLearningYieldException();
                }

                // The log records only the exception kind, the declaring type of the throwing
                // method (or its enclosing type) and the line number, never the message.
                StackFrame frame = new StackTrace(exception, true).GetFrame(0);
                var site = frame?.GetMethod()?.DeclaringType;
                EngineLog.Write($"Guidance learning comparison held kind={EngineLogTerm.Kind(exception)} site={EngineLogTerm.Word(site?.DeclaringType?.Name ?? site?.Name ?? "unknown")} line={frame?.GetFileLineNumber() ?? 0}");
                attempted.Add(attemptKey);
                memo.Clear();
                return new ReadingLearningOutcome(false, $"Kept the current guidance for {plan.Field}; the comparison could not safely finish.", exception is IOException)
                { Measured = false };
            }
        }
    }

    private sealed class GuidancePlanScope
    {
        public string context;

        public GuidanceLearningScope learning;

        public GuidancePlanScope()
        {
        }

        /// <summary>
        /// Joins evidence key, schema key, context and reader identity, for example "E:S:C:R". With
        /// no reader identity the last part is empty.
        /// </summary>
        internal string AttemptKey(DedicatedFieldPlan candidate)
        {
            return $"{candidate.EvidenceKey}:{candidate.SchemaKey}:{context}:{learning.readerIdentity?.Invoke()}";
        }

        /// <summary>
        /// A plan is eligible only when this exact key has not been attempted and the ledger does
        /// not hold its field-level work key.
        /// </summary>
        internal bool IsEligible(DedicatedFieldPlan plan)
        {
            return !learning.attempted.Contains(AttemptKey(plan))
                && !learning.failures.IsHeld("guidance", WorkKeyFor(plan));
        }
    }
    
    private sealed class FirstPagesScope
    {
        public int pageNumber;
        public HashSet<int> firstNumbers;

        public FirstPagesScope()
        {
        }

        internal bool IsPage(PageResult page)
        {
            return page.Number == pageNumber;
        }

        internal bool IsOnFirstPages(FieldResult field)
        {
            return firstNumbers.Contains(field.EvidencePageNumber);
        }

        internal bool IsRowOnFirstPages(LineItemRow row)
        {
            return firstNumbers.Contains(row.PageNumber);
        }

        internal bool IsRowAfterFirstPages(LineItemRow row)
        {
            return !firstNumbers.Contains(row.PageNumber);
        }
    }
    
    private sealed class InstructionExperimentScope
    {
        public CancellationToken token;
        public Func<bool> busy;
        public string readerStamp;
        public Func<string> readerIdentity;
        public string productionContext;
        public DocumentStore store;
        public string jobId;
        public DedicatedFieldPlan requested;
        public double reviewBelow;
        public LearningRuleProposals reasoning;
        public int trainingBaselineReads;
        public List<LearningRuleReading> trainingBaseline;
        public string sessionId;
        public Func<IReadOnlyList<PageResult>, DocumentTypeSchema, CancellationToken, Task<ProductionLearningReading>> readProduction;
        public DocumentTypeSchema schema;
        public JobFieldDefinition target;
        public Action<string> report;
        public LearningRuleMemo memo;
        public Func<LearningRuleRequest, CancellationToken, Task<LearningRuleProposals>> reason;
        public Dictionary<string, string> fingerprints;
        public Dictionary<string, DocumentResult> originals;
        public string evidenceKey;
        public FrozenExperiment frozen;
        public ProductionTableTrial tableTrial;
        public bool resumed;
        public string planTarget;
        public RetainedOriginalCoverage coverage;
        public ProductionInstructionResult result;
        public JobDocumentTypeDefinition type;
        public string openingJob;
        public Func<string, BarcodeFinalSource> finalSourceFactory;

        public InstructionExperimentScope()
        {
        }

        /// <summary>
        /// Cancellation is checked before busy, so a cancelled token throws
        /// OperationCanceledException even when work is queued.
        /// </summary>
        internal void YieldIfBusy()
        {
            token.ThrowIfCancellationRequested();
            if (busy())
            {
                throw new DedicatedLearningYieldException();
            }
        }

        /// <summary>
        /// With yieldToQueuedWork false, queued work is ignored but cancellation is still honoured.
        /// The reader stamp is checked either way, and the context key only when one was captured.
        /// </summary>
        internal void CheckCurrent(bool yieldToQueuedWork = true)
        {
            if (yieldToQueuedWork)
            {
                YieldIfBusy();
            }
            else
            {
                token.ThrowIfCancellationRequested();
            }

            if (readerStamp != readerIdentity?.Invoke())
            {
                throw new InvalidOperationException("The reading configuration changed during guidance learning.");
            }

            if (productionContext != null && store.ProductionLearningContextKey(jobId, null) != productionContext)
            {
                throw new InvalidOperationException("The production reading context changed during guidance learning.");
            }
        }

        internal bool IsRequestedPlan(DedicatedFieldPlan plan)
        {
            // Matches by evidence and schema keys, not by field or type name.
            return plan.EvidenceKey == requested.EvidenceKey && plan.SchemaKey == requested.SchemaKey;
        }

        internal bool IsRequestedField(JobFieldDefinition field)
        {
            return field.Name == requested.Field;
        }

        internal bool IsRequestedSchemaField(JobFieldDefinition field)
        {
            return field.Name == requested.Field;
        }

        internal bool IsRequestedTargetField(JobFieldDefinition field)
        {
            return field.Name == requested.Field;
        }

        internal bool NeedsDiagnosis(FieldValueExample example)
        {
            return LearningRuleReasoning.NeedsReadingDiagnosis(example, requested.Kind, reviewBelow);
        }

        /// <summary>
        /// Records the blocked result together with the reasoning and training baseline already
        /// gathered, and returns the same record to the caller.
        /// </summary>
        internal ProductionInstructionResult RecordAlreadyReserved()
        {
            ProductionInstructionResult blocked = new("validation-already-reserved", null, [])
            {
                Reasoning = reasoning,
                TrainingBaselineReads = trainingBaselineReads,
                TrainingBaseline = trainingBaseline
            };
            store.RecordInstructionResult(sessionId, jobId, requested, blocked, token);
            return blocked;
        }

        /// <summary>
        /// An example is settled when its predicted and confirmed values carry the same content for
        /// the plan's kind and it has no target review issues.
        /// </summary>
        internal bool IsSettledExample(LearningRuleExample example)
        {
            return FieldRules.SameInstructionContent(example.PredictedValue,
                    example.ConfirmedValue, requested.Kind)
                && example.TargetReviewIssues.Count == 0;
        }

        internal bool DiffersFromBaseline(string candidate)
        {
            return candidate != requested.BaselineInstruction;
        }

        /// <summary>
        /// The fingerprint indexer throws KeyNotFoundException for a document with no fingerprint.
        /// </summary>
        internal BarcodeFinalSource FinalSourceOfRow(FieldValueExample row)
        {
            return new(row.DocumentId, fingerprints[row.DocumentId]);
        }

        /// <summary>
        /// Reads one document's original pages under the given schema. When a frozen experiment
        /// exists, the read is stored or served under a key made from the serialized id and
        /// settings, so the same pair reads once.
        /// </summary>
        internal async Task<ProductionLearningReading> ReadProductionAsync(string id,
            DocumentTypeSchema settings, CancellationToken cancellation)
        {
            CheckCurrent();
            report($"Comparing complete reading guidance for {requested.Field}");
            var readKey = JsonSerializer.Serialize(new
            {
                id,
                settings
            }, store._json);
            var read = frozen == null
                ? await ReadAsync(cancellation)
                : await frozen.ReadAsync(readKey, ReadAsync, cancellation);
            // After reading a validation document, the check skips the busy yield and still
            // enforces cancellation and currency. Other documents yield to queued work.
            CheckCurrent(!requested.Validation.Any(example => example.DocumentId == id));
            return read;

            async Task<ProductionLearningReading> ReadAsync(CancellationToken token)
            {
                var reading = await readProduction(originals[id].Pages, settings, token);
                // A reading made under another job context is refused rather than compared.
                if (reading.ContextKey != productionContext)
                    throw new InvalidDataException("The reader returned another job context.");
                return reading;
            }
        }

        /// <summary>
        /// Runs under the store guard and completes synchronously. It checks currency and the table
        /// trial first. A resumed run claims the unfinished reservation it already holds. A new run
        /// reserves validation and, only on success, seals the frozen experiment with the
        /// reservation id and plan.
        /// </summary>
        internal Task<bool> ReserveValidationAsync(string winner,
            IReadOnlyList<string> ids, CancellationToken cancellation)
        {
            using Guard edit = store.Enter("RunInstructionLearningExperimentAsync");
            CheckCurrent();
            store.RequireProductionTableTrialCurrent(jobId, tableTrial);
            // The id-to-source delegate is created once and reused. Each id needs a fingerprint.
            BarcodeFinalSource[] finals = ids.Select(finalSourceFactory ??= FinalSourceOfId).ToArray();
            if (resumed)
            {
                return Task.FromResult(store.OwnUnfinishedScalarReservation(sessionId,
                    jobId, target.Id,
                    evidenceKey, frozen.Reservation,
                    store.InstructionReservationCandidate(winner), finals,
                    tableTrial?.FinalPages(ids)));
            }
            bool reserved = store.ReserveInstructionValidation(sessionId, jobId,
                target.Id, evidenceKey,
                winner, finals, cancellation, tableTrial?.FinalPages(ids));
            if (reserved)
            {
                frozen?.Seal(store.ScalarReservationId(sessionId, jobId, target.Id,
                        evidenceKey),
                    FrozenReadingPlan.Of(planTarget, requested, coverage));
            }

            return Task.FromResult(reserved);
        }

        internal BarcodeFinalSource FinalSourceOfId(string id)
        {
            return new(id, fingerprints[id]);
        }
    }
}
