using System.Collections.Concurrent;
using System.Text.Json;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.Json.Nodes;
using ZaldaRen.CloudSemanticProtocol;
using ZaldaRen.SemanticReader;
using Microsoft.Data.Sqlite;
using SkiaSharp;

namespace ZaldaRen.DocumentEngine;

/// <summary>
/// SQLite-backed document store.
/// </summary>
internal sealed partial class DocumentStore : IDisposable
{
    /// <summary>
    /// Runs one format-learning comparison for the first dedicated field plan that has
    /// neither been measured under the current reading context and reader nor been held.
    /// </summary>
    /// <param name="busy">True while other work is waiting for the reader.</param>
    public async Task<ReadingLearningOutcome?> LearnOneFormatAsync(string sessionId, string jobId,
        Func<IReadOnlyList<PageResult>, DocumentTypeSchema, CancellationToken, Task<BarcodeBlindReading>> read,
        Func<IReadOnlyList<PageResult>, DocumentTypeSchema, CancellationToken, Task<ProductionLearningReading>>? readProduction,
        Func<string>? readerIdentity, HashSet<string> attempted, LearnerFailureLedger failures, FrozenExperiment frozen,
        Func<bool> busy, Action<string> report, CancellationToken token)
    {
        token.ThrowIfCancellationRequested();
        // Other work is already waiting for the reader: yield to it.
        if (busy())
        {
            throw new DedicatedLearningYieldException();
        }
        // The reading context the evaluation is checked against, read once.
        string readingContext = readProduction == null ? "" : ProductionLearningContextKey(jobId);
        // Key a candidate by everything that determines what it measures.
        string WorkKey(DedicatedFieldPlan candidate) =>
            candidate.EvidenceKey + ":" + candidate.SchemaKey + ":" + readingContext
            + ":" + readerIdentity?.Invoke();
        // Skip a comparison already measured for these exact settings, or one the failure
        // ledger holds.
        bool IsWork(DedicatedFieldPlan candidate) =>
            attempted.Contains(WorkKey(candidate))
            || failures.IsHeld("format", WorkKeyFor(candidate));
        // The first candidate that is neither attempted nor held is taken, so the plan order sets
        // which comparison runs next.
        DedicatedFieldPlan? plan = ReadDedicatedFieldPlans(jobId, true, false).FirstOrDefault(candidate => !IsWork(candidate));
        if (plan == null)
        {
            // An empty or fully handled plan list returns null, not an outcome.
            return null;
        }
        // The key is computed once here, so a later WorkKey that differs shows the reader identity
        // changed while the comparison ran.
        string key = WorkKey(plan);
        var learnedWhat = "Format for " + plan.Field + " on " + plan.DocumentType;
        try
        {
            var retained = new RetainedOriginalCoverage();
            FieldFormatExperimentResult result;
            try
            {
                result = await RunFormatLearningExperimentAsync(
                    jobId, plan, frozen, busy, report, read, token, readerIdentity, sessionId,
                    readProduction, retained);
            }
            catch (Exception interrupted) when (interrupted is not DedicatedLearningYieldException)
            {
                // Only an exception that is not a yield clears the snapshot before rethrowing; a
                // yield leaves the frozen readings for the retry.
                frozen.Clear();
                throw;
            }
            // The evaluation has finished. Whatever it read is no longer needed, and must not
            // still be the snapshot the next one is compared to.
            frozen.Clear();
            // The key is added only after a finished evaluation, so a yield or a thrown fault
            // above never marks the candidate attempted.
            attempted.Add(key);
            string retainedSentence = retained.Sentence();
            ReadingLearningOutcome outcome;
            // A comparison that reads no better says what it found rather than reporting a failure.
            if (result.Outcome != "validated")
            {
                outcome = new ReadingLearningOutcome(false, result.Outcome == "search-already-measured"
                    ? "The unchanged format comparison for " + plan.Field + " was already checked; no new reading was needed." + retainedSentence
                    : plan.Field + ": " + LearningHoldNarration.Explain(result.Outcome)
                        + " The current reading is unchanged." + retainedSentence)
                { Measured = result.ReaderCalls > 0 && result.Search.Count > 0 };
            }
            else
            {
                outcome = new ReadingLearningOutcome(true,
                    "Improved reading for " + plan.Field + ": " + result.Validation.BeforeRight
                    + " to " + result.Validation.AfterRight + " correct values on "
                    + result.Validation.Answers.Count + " final checked values; "
                    + BarcodeFieldExperiment.LostSentence(result.Validation) + "." + retainedSentence);
            }
            return outcome with { MissingOriginals = retained.LeftOut };
        }
        catch (DedicatedLearningYieldException)
        {
            // A yield leaves the background loop and keeps the comparison retryable.
            throw;
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested)
        {
            // An outer shutdown still leaves the comparison retryable.
            throw;
        }
        catch (Exception failure) when (failure is InvalidOperationException or InvalidDataException
            or IOException or OperationCanceledException or TimeoutException)
        {
            // A context or reader change while the comparison ran is a yield, never a failure
            // to count. A failure here means the current reading was kept.
            bool movedUnderneath = readProduction != null && readingContext != ProductionLearningContextKey(jobId)
                || key != WorkKey(plan);
            // A change of reading context or reader identity is recorded as "context-changed",
            // whatever exception was raised, so it never counts as a fault of the candidate.
            string failureKind = movedUnderneath ? "context-changed" : LearnerFailureLedger.Kind(failure);
            // When the ledger reports the candidate as held, it is marked attempted under this key
            // and reported as held, and it is not thrown back as a yield.
            if (failures.Record("format", WorkKeyFor(plan), learnedWhat, failureKind))
            {
                attempted.Add(key);
                return new ReadingLearningOutcome(false,
                    LearnerFailureLedger.HeldSummary(learnedWhat, failureKind))
                { Measured = false };
            }
            // A change the ledger did not hold leaves the loop as a yield and is not added to
            // attempted, so the candidate is picked again under the new key.
            if (movedUnderneath)
            {
                throw new DedicatedLearningYieldException();
            }
            // Log where the fault was raised: the innermost frame's declaring type and line.
            StackFrame site = new StackTrace(failure, true).GetFrame(0);
            // For a nested type the outer type's name is logged, so compiler-generated classes for
            // async methods and lambdas show the method's real containing type.
            Type? siteType = site?.GetMethod()?.DeclaringType;
            EngineLog.Write($"Format learning comparison held kind={EngineLogTerm.Kind(failure)} "
                + $"site={EngineLogTerm.Word(siteType?.DeclaringType?.Name ?? siteType?.Name ?? "unknown")} "
                + $"line={(site?.GetFileLineNumber() ?? 0)}");
            // A fault that is not held is still marked attempted, so this session does not pick
            // the same candidate again; the operational-failure flag is set only for IOException.
            attempted.Add(key);
            return new ReadingLearningOutcome(
                false,
                "Kept the current format for " + plan.Field + "; the comparison could not safely finish.",
                failure is IOException) { Measured = false };
        }
    }
}
