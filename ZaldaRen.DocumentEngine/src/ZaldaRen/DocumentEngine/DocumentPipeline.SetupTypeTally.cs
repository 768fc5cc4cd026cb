/*
 * Keeps the tallies for one setup-type second look. The reasoner counters use Interlocked and
 * Volatile, so concurrent callers can share one tally, while the abstain, failure, timeout and
 * retry properties are plain fields that the caller sets. Consecutive reasoner timeouts form a run
 * that any answer resets, and once the run reaches the limit the reasoner counts as not answering.
 * WriteLogLine then writes one summary line. The rest of the file declares records for discovered
 * field aliases and explicit invoice fields.
 */
using System.Buffers.Binary;
using System.Text.Json;
using System.Text.Json.Serialization;
using SkiaSharp;

namespace ZaldaRen.DocumentEngine;

internal sealed partial class DocumentPipeline : IDisposable
{
    private sealed partial record SetupTypeDesign;

    internal sealed class SetupTypeTally
    {
        /// <summary>
        /// With a limit of 2, two timeouts with no answer between them set ReasonerNotAnswering. A
        /// timeout, then an answer, then a timeout leaves the run at 1.
        /// </summary>
        internal const int TimeoutsInARowLimit = 2;

        internal const string RetryNone = "none";
        internal const string RetryRan = "ran";
        internal const string RetrySkippedVendorCard = "vendor-card";

        private int _timeoutsInARow;
        private int _reasonerFailed;
        private int _reasonerTimedOut;
        private int _reasonerSkipped;

        internal bool ReasonerNotAnswering => Volatile.Read(ref _timeoutsInARow) >= TimeoutsInARowLimit;
        internal int ReasonerFailures => Volatile.Read(ref _reasonerFailed);
        internal int ReasonerTimeouts => Volatile.Read(ref _reasonerTimedOut);
        internal int ReasonerSkipped => Volatile.Read(ref _reasonerSkipped);

        internal int Abstained { get; set; }
        internal int Failed { get; set; }
        internal int TimedOut { get; set; }
        internal string Retry { get; set; } = RetryNone;
        internal int Retried { get; set; }
        internal int Recovered { get; set; }
        internal int TimedOutAgain { get; set; }

        internal void ReasonerAnswered() => Volatile.Write(ref _timeoutsInARow, 0);

        /// <summary>
        /// Every failure counts, but only a timeout adds to the timeout total and the run. A
        /// failure that is not a timeout leaves the run unchanged, because only ReasonerAnswered
        /// resets it.
        /// </summary>
        internal void ReasonerFailed(bool timedOut)
        {
            Interlocked.Increment(ref _reasonerFailed);
            if (!timedOut)
            {
                return;
            }

            Interlocked.Increment(ref _reasonerTimedOut);
            Interlocked.Increment(ref _timeoutsInARow);
        }

        internal void CountReasonerSkipped() => Interlocked.Increment(ref _reasonerSkipped);

        internal void WriteLogLine(int unnamed)
        {
            // If nothing was abstained, failed or skipped, nothing is logged and no fallback is
            // taken.
            if (Abstained == 0 && ReasonerFailures == 0 && ReasonerSkipped == 0)
            {
                return;
            }

            // Abstentions alone are logged without taking the fallback register.
            if (ReasonerFailures > 0 || ReasonerSkipped > 0)
            {
                FallbackRegister.Take(
                    registerId: "setup-type-second-look",
                    component: "setup-reasoner",
                    cause: "not-answered");
            }

            // The unnamed value comes from the caller and appears only in this line.
            EngineLog.Write(
                $"Setup second look: abstained={Abstained} unnamed={unnamed} reasoner-failed={ReasonerFailures} reasoner-timed-out={ReasonerTimeouts} reasoner-skipped={ReasonerSkipped} failed={Failed} timed-out={TimedOut} retry={EngineLogTerm.Word(Retry)} retried={Retried} recovered={Recovered} timed-out-again={TimedOutAgain}.");
        }
    }

    private sealed record DiscoveredFieldAliasCandidate(
        FieldResult Field,
        int Position,
        string SemanticId,
        string AliasId);

    /// <summary>
    /// Same as the candidate, but without the alias id.
    /// </summary>
    private sealed record DiscoveredFieldAlias(
        FieldResult Field,
        int Position,
        string SemanticId);

    private sealed record DocumentSemanticAliases(
        IReadOnlyList<DiscoveredFieldAlias> Fields,
        IReadOnlyList<ValidationFinding> Findings);

    private sealed record ExplicitInvoiceField(
        string Name,
        string SemanticId,
        string Kind,
        string Value,
        string CanonicalValue,
        int PageNumber,
        IReadOnlyList<int> EvidenceLineIndexes,
        double Confidence,
        string Source = "Exact printed field label",
        string ValidationStatus = "valid",
        string? ValidationMessage = null);

    private sealed partial record ExplicitInvoiceFieldDefinition(
        string Name,
        string SemanticId,
        string Kind,
        IReadOnlyList<string> Labels,
        bool Currency = false,
        bool AllowNumericLabelSuffix = false);
}
