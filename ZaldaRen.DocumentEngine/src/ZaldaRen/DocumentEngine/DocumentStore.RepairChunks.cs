/*
 * Runs the deferred startup backfills in a fixed order and supplies the helpers those backfills
 * use. DeferredStartupPhases carries the stopwatch, the store and the repair plan across the whole
 * run. It logs how long each phase took, wraps writes in labelled repair turns, and reads batches
 * while respecting the plan's partial exclusions.
 */
using System.Diagnostics;
using System.Text.Json;
using Microsoft.Data.Sqlite;

namespace ZaldaRen.DocumentEngine;

internal sealed partial class DocumentStore
{
    private sealed partial class DeferredBackfills
    {
        /// <summary>
        /// Order matters. Type observations feed the threshold migration and settled arithmetic,
        /// and each Phase call follows the phase it names.
        /// </summary>
        internal void RunDeferredBackfills()
        {
            // The tuple returned here feeds two later steps. Its Item1 goes to the threshold
            // migration, and the whole tuple goes to the settled-arithmetic backfill.
            var typeObservations = clock!.store!.BackfillDocumentTypeObservations(startupOnly, startupPlan.Partial);
            clock!.Phase("type-observations", null, false);
            clock!.store!.BackfillDocumentTypeVerifications(startupAnswers, null);
            clock!.Phase("type-verifications", null, false);
            // A null Item1 becomes an empty list, so the migration still runs when no observations
            // were produced. No Phase call follows this step, so its time is counted under
            // "settled-arithmetic".
            clock!.store!.MigrateToThresholdsOnlyReview(typeObservations.Item1 ?? new List<(string, ProcessResult)>());
            clock!.store!.BackfillSettledArithmetic(typeObservations, startupOnly, startupPlan.Partial);
            clock!.Phase("settled-arithmetic", null, false);
            clock!.store!.BackfillFieldValueObservations();
            clock!.Phase("field-observations", null, false);
            clock!.store!.BackfillFieldValueVerifications(startupAnswers, null);
            clock!.Phase("field-verifications", null, false);
        }
    }

    /// <summary>
    /// Shared state for the deferred startup phases. phaseStarted holds the stopwatch reading at
    /// which the current phase began.
    /// </summary>
    private sealed class DeferredStartupPhases
    {
        public Stopwatch? clock;
        public long phaseStarted;
        public DocumentStore? store;
        public StartupRepairPlan plan = null!;

        internal void LogPhase(string phase)
        {
            var now = clock!.ElapsedMilliseconds;
            // The writer-gate counters are longs that other threads update, so Interlocked.Read
            // gives an atomic 64-bit read of each one.
            EngineLog.Write($"Store deferred startup phase={EngineLogTerm.Word(phase)} elapsed_ms={now - phaseStarted} total_ms={now} " +
                $"writer_gate_ms={Interlocked.Read(ref store!._repairHeldMs)} writer_gate_wait_ms={Interlocked.Read(ref store!._repairWaitedMs)} " +
                $"longest_hold_ms={Interlocked.Read(ref store!._repairLongestHoldMs)}");
            // Each phase's elapsed_ms is measured from this reset. Example: phases logged at 300
            // ms and then 1200 ms report elapsed 300 and then 900.
            phaseStarted = now;
        }

        /// <summary>
        /// Each *Turn helper runs the write through RepairTurn under its phase label and returns
        /// the (First, Last) pair that RepairTurn yields.
        /// </summary>
        internal (long First, long Last) BoundaryTurn(Action write) => store!.RepairTurn(write, "boundary-verifications");
        /// <summary>
        /// A batch counts as whole only when the plan has no exclusion entry for its id.
        /// </summary>
        internal bool IsWholeBatch((string JobId, string BatchId) batch) => !plan.Partial.ContainsKey(batch.BatchId);

        internal TypeRepairRead ReadTypeRepair(DocumentStore reader, string jobId, string batchId) => ReadForTypeRepair(reader, jobId, batchId, plan.Partial.GetValueOrDefault(batchId));
        internal (long First, long Last) TypeTurn(Action write) => store!.RepairTurn(write, "type-verifications");
        internal ProcessResult? ReadCurrentBatch(DocumentStore reader, string jobId, string batchId)
        {
            // Batches listed in plan.Partial are first read restricted to their excluded part.
            // They return null when that part is missing or its review state is not stale;
            // otherwise the full batch is read.
            var excluded = plan.Partial.GetValueOrDefault(batchId);
            if (excluded != null)
            {
                var stored = reader.StoredBatch(batchId, only: excluded);
                if (stored == null || !reader.ListedReviewStateStale(jobId, stored, excluded)) return null;
            }
            return reader.StoredBatch(batchId);
        }
        internal (long First, long Last) FieldTurn(Action write) => store!.RepairTurn(write, "field-verifications");
    }
}
