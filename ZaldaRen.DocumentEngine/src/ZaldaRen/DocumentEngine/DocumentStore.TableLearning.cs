/*
 * Runs one table-learning attempt for a job, either table repair or table instruction. Under a
 * named Enter scope, each method reads the job and picks the first active document type that has
 * table-repair evidence covering at least 12 documents. The type must also have a key not yet in
 * the caller's attempted set and a request identity not held by the failure ledger. The learning
 * then runs outside that scope, and its result becomes a ReadingLearningOutcome with a narrated
 * message. The attempted set and the ledger are shared across calls and between both methods, so a
 * finished or failed candidate is not picked again.
 */
using ZaldaRen.CloudSemanticProtocol;
using ZaldaRen.SemanticReader;
using Microsoft.Data.Sqlite;
using System.Diagnostics;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
namespace ZaldaRen.DocumentEngine;

internal sealed partial class DocumentStore : IDisposable
{
    /// <summary>
    /// Returns null when the job is missing or no type is eligible, and handles at most one type
    /// per call.
    /// </summary>
    private async Task<ReadingLearningOutcome?> LearnTableRequirementAsync(string sessionId, string jobId, Func<bool> busy, Func<IReadOnlyList<PageResult>, DocumentTypeSchema, TableRepairReadingContext,
        CancellationToken, Task<TableRepairExperiment.Reading>> read, Action<string> report, Func<string>? readerIdentity, CancellationToken token,
        HashSet<string> requirementLearningAttempted, LearnerFailureLedger learningFailures)
    {
        token.ThrowIfCancellationRequested();
        // The busy check comes before any reading and throws instead of returning null, so the
        // caller sees a yield rather than "nothing to learn".
        if (busy()) throw new DedicatedLearningYieldException();
        TableRepairEvidence? learning = null;
        string? key = null, requestKey = null;
        using (Enter("TableRepairLearningWork"))
        {
            var job = ReadJob(jobId);
            if (job is null) return null;
            var context = TableRepairContextStamp(jobId);
            foreach (var type in job.DocumentTypes.Where(x => x.Status == "active"))
            {
                var candidate = ReadTableRepairEvidence(jobId, type.Id);
                // Types with missing evidence or fewer than 12 documents are
                // skipped rather than reported.
                if (candidate is null || candidate.Documents.Count < 12) continue;
                // The key covers the context stamp, the reader identity and the serialised
                // evidence. A null reader delegate adds nothing to the string. A change in any of
                // these gives a new key, which makes the type eligible again.
                var candidateKey = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(context + readerIdentity?.Invoke()
                    + JsonSerializer.Serialize(candidate, _json))));
                // The ledger identity leaves out the context and the reader, so a ledger hold
                // follows the same evidence even after the reader or context changes.
                var requestIdentity = type.Id + ":" + Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(
                    JsonSerializer.Serialize(candidate, _json))));
                if (!requirementLearningAttempted.Contains(candidateKey)
                    && !learningFailures.IsHeld("table-repair", requestIdentity)) { learning = candidate; key = candidateKey; requestKey = requestIdentity; break; }
            }
            if (learning is null) return null;
        }
        // The learning run starts only after the using block has closed, so the Enter scope is not
        // held across the await.
        try
        {
            var result = await RunTableRepairLearningWithContextAsync(sessionId, jobId, learning.Type.Id, read,
                busy, report, token, readerIdentity: readerIdentity);
            // The key is marked only after a run returns or one of the caught exceptions is
            // handled. A rethrown yield or cancellation leaves the key unmarked, so the same type
            // can be tried again.
            requirementLearningAttempted.Add(key!);
            var omitted = learning.MissingOriginalsSentence();
            if (result.Reused) return new(false, $"The completed table-reading check for {learning.Type.Name} still applies; no new reading was needed.{omitted}", false)
                { Measured = false, MissingOriginals = learning.MissingOriginals };
            // Lifted comparisons on null counts are false, so Measured is true only if the search
            // or the proposals actually recorded something.
            if (result.Outcome != "validated")
                return new(false, $"{learning.Type.Name}: {LearningHoldNarration.Explain(result.Outcome)} The current table reading is unchanged.{omitted}", false)
                { Measured = result.Experiment?.Search.Count > 0 || result.Proposals?.Measurements.Count > 0, MissingOriginals = learning.MissingOriginals };
            // For example, 12 final documents with 7 right before and 11 right after read "7 to 11
            // exact tables on 12 final checked documents".
            return new(true, $"Improved table reading for {learning.Type.Name}: {result.Experiment!.Final.Count(x => x.Table.BeforeRight)} to {result.Experiment.Final.Count(x => x.Table.AfterRight)} exact tables on {result.Experiment.Final.Count} final checked documents; no confirmed values lost.{omitted}", false)
            { MissingOriginals = learning.MissingOriginals };
        }
        catch (DedicatedLearningYieldException) { throw; }
        catch (OperationCanceledException) when (token.IsCancellationRequested) { throw; }
        catch (Exception ex) when (ex is IOException or InvalidDataException or InvalidOperationException or OperationCanceledException or TimeoutException)
        {
            // Everything is isolated by sanitised type. No value, URL, token or local path is logged.
            var origin = new StackTrace(ex, true).GetFrame(0);
            var declaring = origin?.GetMethod()?.DeclaringType;
            // The site is the enclosing type's name when the declaring type is nested, otherwise
            // the declaring type's own name, or "unknown". The line is 0 when the stack frame has
            // no file information.
            EngineLog.Write($"Table repair comparison held kind={EngineLogTerm.Kind(ex)} site={EngineLogTerm.Word(declaring?.DeclaringType?.Name ?? declaring?.Name ?? "unknown")} line={origin?.GetFileLineNumber() ?? 0}");
            // This path is also reached by an OperationCanceledException that was not caused by
            // the caller's token. It is treated as a failure, not as a cancellation.
            requirementLearningAttempted.Add(key!);
            var subject = "Table reading for " + learning.Type.Name;
            // If Record returns true, the ledger now holds this identity and the held summary is
            // returned. Otherwise the outcome is a kept-current message, and its last argument is
            // true only for IOException.
            if (learningFailures.Record("table-repair", requestKey!, subject, LearnerFailureLedger.Kind(ex)))
                return new(false, LearnerFailureLedger.HeldSummary(subject, LearnerFailureLedger.Kind(ex)), false) { Measured = false };
            return new(false, $"Kept current table reading for {learning.Type.Name}; the comparison could not safely finish.", ex is IOException)
                { Measured = false };
        }
    }
    /// <summary>
    /// Picks a candidate in the same way as the repair method, but makes no busy or cancellation
    /// check before reading the job.
    /// </summary>
    private async Task<ReadingLearningOutcome?> LearnTableInstructionAsync(string sessionId, string jobId, Func<bool> busy,
        Func<IReadOnlyList<PageResult>, DocumentTypeSchema, CancellationToken, Task<ProductionLearningReading>> read,
        Func<LearningRuleRequest, CancellationToken, Task<LearningRuleProposals>> reason, Action<string> report,
        LearningRuleMemo memo, Func<string>? readerIdentity, CancellationToken token,
        HashSet<string> requirementLearningAttempted, LearnerFailureLedger learningFailures)
    {
        TableRepairEvidence? learning = null;
        string? key = null, requestIdentity = null;
        using (Enter("TableInstructionLearningWork"))
        {
            var job = ReadJob(jobId);
            // A missing job gives an empty sequence, so the loop is skipped and null is returned.
            var active = job?.DocumentTypes.Where(type => type.Status == "active") ?? [];
            foreach (var type in active)
            {
                var candidate = ReadTableRepairEvidence(jobId, type.Id);
                if (candidate is null || candidate.Documents.Count < 12) continue;
                // This key is a plain concatenation, not a hash. The fixed text keeps it apart
                // from the repair method's hex keys in the shared attempted set.
                var candidateKey = ProductionLearningContextKey(jobId) + readerIdentity?.Invoke()
                    + "training-rule-reasoning-v12-review-feedback"
                    + JsonSerializer.Serialize(candidate, _json);
                // The identity is built like the repair one, but holds are recorded under
                // "table-guidance", so the two kinds of learning are held separately.
                var candidateIdentity = type.Id + ":" + Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(
                    JsonSerializer.Serialize(candidate, _json))));
                if (!requirementLearningAttempted.Contains(candidateKey)
                    && !learningFailures.IsHeld("table-guidance", candidateIdentity))
                { learning = candidate; key = candidateKey; requestIdentity = candidateIdentity; break; }
            }
            if (learning is null) return null;
        }
        try
        {
            var result = await RunTableInstructionLearningAsync(sessionId, jobId, learning, busy, read, reason, report,
                memo, readerIdentity, token);
            EngineLog.Write($"Table instruction outcome={EngineLogTerm.Word(result.Outcome)}");
            // The memo is cleared after every returned run, so the next attempt starts without the
            // earlier reasoning.
            requirementLearningAttempted.Add(key!); memo.Clear();
            var omitted = learning.MissingOriginalsSentence();
            // Only the "validated" outcome counts as an improvement. Any other outcome is narrated
            // as a hold and leaves the instruction unchanged.
            return new(result.Outcome == "validated", result.Outcome == "validated"
                ? $"Improved table reading for {learning.Type.Name}: {result.Validation.Tables.Count} final tables correct; no confirmed values lost.{omitted}"
                : $"{learning.Type.Name}: {LearningHoldNarration.Explain(result.Outcome)} The current table instruction is unchanged.{omitted}",
                false)
            { Measured = result.Search.Count > 0, MissingOriginals = learning.MissingOriginals };
        }
        catch (DedicatedLearningYieldException) { throw; }
        catch (OperationCanceledException) when (token.IsCancellationRequested) { throw; }
        catch (Exception ex) when (ex is IOException or InvalidDataException or InvalidOperationException or OperationCanceledException or TimeoutException)
        {
            // The key is marked and the memo cleared before the ledger is updated, so they are
            // reset even when the failure becomes a hold.
            requirementLearningAttempted.Add(key!); memo.Clear();
            var subject = "Table guidance for " + learning.Type.Name;
            if (learningFailures.Record("table-guidance", requestIdentity!, subject, LearnerFailureLedger.Kind(ex)))
                return new(false, LearnerFailureLedger.HeldSummary(subject, LearnerFailureLedger.Kind(ex)), false) { Measured = false };
            // Unlike the repair path, the site is logged only when the ledger did not turn this
            // failure into a hold.
            var origin = new StackTrace(ex, true).GetFrame(0);
            var declaring = origin?.GetMethod()?.DeclaringType;
            EngineLog.Write($"Table instruction comparison held kind={EngineLogTerm.Kind(ex)} site={EngineLogTerm.Word(declaring?.DeclaringType?.Name ?? declaring?.Name ?? "unknown")} line={origin?.GetFileLineNumber() ?? 0}");
            return new(false, "Kept the table instruction for " + learning.Type.Name + "; the comparison could not safely finish.",
                ex is IOException) { Measured = false };
        }
    }
}
