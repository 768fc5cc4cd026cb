/*
 * Loads a stored batch, runs the caller's projection against the job's lookup plan, and returns
 * whatever PreserveProjectedBatchState makes of the original and projected batches. A missing
 * batch throws before any lookup plan is opened.
 */
using System;
using System.IO;
using System.Threading.Tasks;

namespace ZaldaRen.DocumentEngine
{
    internal static class StoredBatchCommands
    {
        internal static async Task<ProcessResult> ApplyConfirmedTypeExamplesAsync(
            DocumentStore store,
            string jobId,
            string batchId,
            Func<ProcessResult, LookupPlan, Task<ProcessResult>> project)
        {
            var batch = store.GetBatch(jobId, batchId)
                ?? throw new InvalidDataException("The active batch could not be found. Reopen the job before applying confirmed examples.");
            ProcessResult updated;
            // The lookup plan is disposed once the projection completes, before the stored state
            // is preserved.
            using (var lookups = store.OpenLookupPlan(jobId))
            {
                updated = await project(batch, lookups);
            }

            // The projected batch goes through PreserveProjectedBatchState rather than replacing
            // the stored batch outright.
            return store.PreserveProjectedBatchState(jobId, batch, updated);
        }
    }
}
