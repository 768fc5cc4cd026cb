using Microsoft.Data.Sqlite;

namespace ZaldaRen.DocumentEngine;

/// <summary>
/// The save-readings warm's own reads and handover: what a save reads, read on a snapshot store,
/// and the derivations it made adopted into this store under their gates.
/// </summary>
internal sealed partial class DocumentStore
{
    /// <summary>Instrumentation: fires at each re-judging seam. Never set in production.</summary>
    internal Action<string>? RejudgePointForTests { get; set; }

    /// <summary>The cold test of <see cref="SaveReadingsCold(SqliteTransaction, string, IReadOnlyCollection{string}, bool, out bool, out List{string}, out bool)"/>
    /// on a snapshot connection of its own, so it never waits on the writer.</summary>
    private bool SaveReadingsColdOnSnapshot(string jobId, IReadOnlyCollection<string> batchIds, bool everyBatch,
        out bool wholeJob, out List<string> coldBatches, out bool keptAhead)
    {
        var check = new ColdReadingCheck { store = this, jobId = jobId, batchIds = batchIds, everyBatch = everyBatch };
        var cold = check.Check(out wholeJob, out var coldOnes, out keptAhead);
        coldBatches = coldOnes ?? [];
        return cold;
    }

    /// <summary>
    /// Reads what a save reads, so its derivations are made on this store: the job's own
    /// derivations for <see cref="SaveReadingPart.Rules"/> (only when the whole job is read), each
    /// batch's for <see cref="SaveReadingPart.Batches"/>, both for <see cref="SaveReadingPart.Both"/>.
    /// Every batch read is added to <paramref name="touched"/>. Null when the job cannot be read.
    /// </summary>
    internal JobDefinition? ReadSaveReadings(string jobId, IReadOnlyCollection<string> batchIds, bool wholeJob,
        SaveReadingPart part, ISet<string>? touched)
    {
        using var guard = Enter(nameof(ReadSaveReadings));
        using var transaction = _connection.BeginTransaction(deferred: true);
        var job = ReadJob(transaction, jobId);
        if (job is null) return null;
        if (wholeJob && part != SaveReadingPart.Batches)
        {
            AnswerLedgerParts(transaction, job);
            TablePairParts(transaction, job);
        }
        if (part != SaveReadingPart.Rules)
        {
            foreach (var batchId in batchIds)
            {
                KeptSkeletonParts(transaction, jobId, batchId);
                TeachingProjections(jobId, batchId, transaction);
                // Two halves of one warm may add at once, so the shared set is locked.
                if (touched is not null)
                    lock (touched) touched.Add(batchId);
            }
        }
        transaction.Rollback();
        return job;
    }

    /// <summary>
    /// Plans the handover of a snapshot store's derivations of this job: those made under the
    /// current ledger context (or under none) are taken with this store's gate for their key, so
    /// the returned action installs them only while that gate is still the registered one.
    /// </summary>
    private Action PlanAdoptingSaveReadings(DocumentStore other, string jobId, string currentContext)
    {
        var context = new AdoptReadingsContext
        {
            jobId = jobId, currentContext = currentContext, store = this, other = other, install = [],
        };
        List<KeyValuePair<(string, string), DocumentDerivation>> derivations;
        lock (other._documentDerivations)
            derivations = other._documentDerivations.Where(context.MatchesJobKey).ToList();
        foreach (var (key, derivation) in derivations)
            if (context.MatchesContext(derivation.Context))
                context.install.Add((key, derivation, WriterDerivationGate(key)));
        context.all = context.install.Count == derivations.Count;
        return context.ApplyAdoption;
    }

    /// <summary>
    /// Installs the planned derivations. When some of the snapshot's derivations were left out
    /// (<paramref name="all"/> false), this store's own derivations under those names are dropped,
    /// since the snapshot showed them made under another context.
    /// </summary>
    private void AdoptSaveReadings(DocumentStore other, string jobId,
        List<((string, string) Key, DocumentDerivation Derivation, object Gate)> install, bool all)
    {
        foreach (var (key, derivation, gate) in install)
            KeepHandedOverDerivation(key, gate, derivation);
        if (all) return;
        HashSet<(string, string)> installed = [.. install.Select(item => item.Key)];
        List<(string, string)> leftOut;
        lock (other._documentDerivations)
            leftOut = other._documentDerivations.Keys
                .Where(key => key.Job == jobId && !installed.Contains(key)).ToList();
        foreach (var key in leftOut)
            DropWriterDerivationIf(key, _ => true);
    }
}
