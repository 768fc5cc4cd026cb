/*
 * Learns table-column reading for one queued dedicated-table work item per call. It rebuilds the
 * work queue whenever the job's learning generation or its document types change. It opens the
 * original pages, runs the experiment with a read callback and a final-check callback, and records
 * the result. A frozen experiment tracks a sealed final check, so that a run stopped by a busy
 * yield can resume it on a later call.
 */
using System.Text.Json;
using Microsoft.Data.Sqlite;

namespace ZaldaRen.DocumentEngine;

internal sealed partial class DocumentStore
{
    private sealed class DedicatedTableLearning
    {
        public Func<bool>? busy;
        public DocumentStore? store;
        public string? jobId;
        public string? stamp;
        public Queue<TableWork>? pending;
        public FrozenExperiment? frozen;
        public string? sessionId;
        public Func<DocumentResult, DocumentTypeSchema, CancellationToken, Task<IReadOnlyList<LayoutTableMapper.MappedRow>>>? read;

        internal async Task<TableLearningOutcome?> LearnNextTableAsync(Action<string> report, CancellationToken token)
        {
            token.ThrowIfCancellationRequested();
            // The learning yields as soon as the busy check reports true, here and again inside
            // each callback.
            if (busy!()) throw new DedicatedLearningYieldException();
            string stamp;
            using (store!.Enter("DedicatedTables"))
            {
                var state = store.ReadLayoutLearningStateUnlocked(jobId!);
                // Null means "try later": the learning state is either behind or carries an error.
                if (!state.IsCaughtUp || state.LastError != null) return null; // includes not-yet-measured and failures: defer
                // The stamp combines the learning generation with the serialized document types,
                // so a change to either one invalidates the queue.
                stamp = $"{state.Generation}:{JsonSerializer.Serialize(store.ReadJob(jobId!)?.DocumentTypes)}";
            }
            if (this.stamp != stamp)
            {
                pending = new Queue<TableWork>(store.ReadDedicatedTableWork(jobId!));
                this.stamp = stamp;
            }
            while (pending!.TryPeek(out var work))
            {
                var plan = work.Plan;
                var key = TableWorkKey(work);
                // Frozen keys are built as work key + ":" + serialized pages, so this prefix test
                // tells whether the sealed experiment belongs to this work item.
                var wasSealed = frozen!.Sealed && frozen.Key?.StartsWith(key + ":", StringComparison.Ordinal) == true;
                // Work whose trial is already spent is dropped, unless it is the one with a sealed
                // final that still needs finishing.
                if (!wasSealed && store.TableTrialAlreadySpent(jobId!, plan))
                {
                    pending.Dequeue();
                    continue;
                }
                TableOriginalLease originals;
                try { originals = await TableOriginalLease.OpenAsync(work.Documents.Values, token); }
                catch (Exception ex) when (ex is IOException or InvalidDataException or UnauthorizedAccessException)
                {
                    // On a failed open, the frozen state is cleared and the item is dropped.
                    // OperationalFailure is set for IO and access errors but not for
                    // InvalidDataException.
                    frozen.Clear();
                    pending.Dequeue();
                    return new TableLearningOutcome(false, plan.DocumentType + ": table learning needs available, independent original pages; the current reader is unchanged.")
                    {
                        Measured = false,
                        OperationalFailure = ex is IOException or UnauthorizedAccessException
                    };
                }
                using var usedOriginals = originals;
                // Pages for the validation documents only; the reservation and ownership checks
                // all use this set.
                var finalPages = plan.Validation.ToDictionary(x => x.DocumentId, x => originals.Pages[x.DocumentId], StringComparer.Ordinal);
                // Because the serialized pages are part of the key, changed originals cannot
                // resume an earlier frozen experiment.
                var resumed = frozen.Begin(key + ":" + JsonSerializer.Serialize(originals.Pages));
                // A resume is dropped and started fresh when the store no longer shows this
                // session owning an unfinished experiment.
                if (resumed && store.OwnUnfinishedTableExperiment(sessionId!, jobId!, plan, null, finalPages) == null)
                {
                    frozen.Clear();
                    resumed = false;
                }
                // A continue without a dequeue re-peeks the same work, and wasSealed is recomputed
                // from frozen's current state.
                if (!resumed && wasSealed) continue;
                if (!resumed && !store.TableFinalCouldBeReserved(jobId!, plan, finalPages))
                {
                    // When the final validation cannot be reserved, the work completes with a
                    // "validation-already-reserved" result and empty measurements.
                    var spent = store.CompleteTableWork(sessionId!, jobId!, work, new DedicatedTableExperiment.Result("validation-already-reserved", null, Array.Empty<DedicatedTableExperiment.Measurement>(), Array.Empty<DedicatedTableExperiment.Measurement>()), false);
                    pending.Dequeue();
                    return spent;
                }
                var map = store.ReadLayoutTableMaps(jobId!).GetValueOrDefault(plan.LayoutId);
                // The schema keeps only line-items fields, because the read callback is checked on
                // table output alone.
                var schema = new DocumentTypeSchema(work.Type.Name, work.Type.Fields.Where(x => x.Kind.Equals("line-items", StringComparison.OrdinalIgnoreCase)).Select(field => new FieldSchema(field.Name, field.Kind, field.Required, field.ReadText, field.ReadBarcode, field.Description, field.Multiple, field.Id, field.SemanticId, field.BarcodeSymbology, field.BarcodeValuePrefix, field.ValuePattern, field.FormatExample, field.ReadingInstruction, field.LearnedFromCount, field.ShiftLineItemColumns, field.RepairUnbalancedQuantity, null)).ToArray(), work.Type.Description, work.Type.Id, work.Type.SchemaVersion, work.Type.SemanticId);
                var reads = 0;
                DedicatedTableExperiment.Rule? sealedRule = null;
                report($"Learning table columns on {plan.DocumentType} · {plan.Training.Count} examples, 4 search checks, 4 final checks");
                TableLearningOutcome outcome;
                try
                {
                DedicatedTableExperiment.Result result;
                try
                {
                result = await DedicatedTableExperiment.RunAsync(
                    plan.Training,
                    plan.Search,
                    plan.Validation,
                    async (request, cancellation) =>
                    {
                        cancellation.ThrowIfCancellationRequested();
                        if (busy!()) throw new DedicatedLearningYieldException();
                        return await frozen!.ReadAsync(request.DocumentId, async readToken =>
                        {
                            // The learned layout map is tried first. Only when it yields no table
                            // does the read delegate run, and only that path increments reads.
                            IReadOnlyList<LayoutTableMapper.MappedRow>? table = map == null ? null : LayoutTableMapper.Extract(map, request.SpatialText);
                            if (table != null) return new DedicatedTableExperiment.ReadAnswer(table, true, 0);
                            report($"Checking the current table reader · {plan.DocumentType} · document read {++reads}");
                            // Fields and line items are cleared so the read starts from the
                            // document without its earlier extracted values.
                            var current = work.Documents[request.DocumentId] with { Fields = Array.Empty<FieldResult>(), LineItems = Array.Empty<LineItemRow>() };
                            return new DedicatedTableExperiment.ReadAnswer(await read!(current, schema, readToken), false, 1);
                        }, cancellation);
                    },
                    (rule, _) =>
                    {
                        token.ThrowIfCancellationRequested();
                        if (busy!()) throw new DedicatedLearningYieldException();
                        report($"Final independent table check · {plan.DocumentType}");
                        // Returning false declines the final check for this rule. A resumed run
                        // needs its ownership still in place, while a fresh run must reserve the
                        // validation and then seal frozen with the recorded experiment.
                        if (resumed)
                        {
                            if (store.OwnUnfinishedTableExperiment(sessionId!, jobId!, plan, rule, finalPages) == null)
                            {
                                return false;
                            }
                        }
                        else
                        {
                            if (!store.ReserveTableValidation(sessionId!, jobId!, plan, rule, finalPages)) return false;
                            frozen!.Seal(store.OwnUnfinishedTableExperiment(sessionId!, jobId!, plan, rule, finalPages) ?? throw new InvalidOperationException("The table final reservation was not recorded."));
                        }
                        // sealedRule marks that a final check has begun, which changes how later
                        // yields are handled.
                        sealedRule = rule;
                        return true;
                    },
                    token);
                }
                catch (DedicatedLearningYieldException) when (sealedRule != null)
                {
                    // A yield after sealing records the interrupted final, along with the number
                    // of fallback reads, before propagating.
                    store.RecordInterruptedTableFinal(sessionId!, jobId!, plan, sealedRule, reads);
                    throw;
                }
                token.ThrowIfCancellationRequested();
                // Once a rule is sealed, a busy signal no longer stops completion.
                if (sealedRule == null && busy!()) throw new DedicatedLearningYieldException();
                // The original pages must still match what was read before the result is recorded.
                await originals.RequireUnchangedAsync(token);
                outcome = store.CompleteTableWork(sessionId!, jobId!, work, result, resumed);
                }
                catch (Exception ex) when (ex is not DedicatedLearningYieldException)
                {
                    // Any failure other than a yield clears the frozen state, while a yield keeps
                    // it so the next call can resume.
                    frozen!.Clear();
                    throw;
                }
                frozen.Clear();
                pending.Dequeue();
                return outcome;
            }
            // An empty queue returns null, the same as a deferral.
            return null;
        }
    }
}
