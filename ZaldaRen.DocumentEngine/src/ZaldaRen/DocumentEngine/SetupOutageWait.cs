// SetupOutageWait.cs -- A bounded, observable wait for SETUP ONLY.
//
// Setup must SEE when the reader or the setup reasoner stops answering, must
// SAY what it is waiting for, and must STOP after a bounded wait. Ordinary
// extraction remains fail-fast: outside a scope every ask is a plain
// pass-through. Cancelling setup always wins.
#nullable enable
using System.Diagnostics;

namespace ZaldaRen.DocumentEngine;

/// <summary>The setup stop raised when the outage wait expires.</summary>
public sealed class SetupReaderUnavailableException : InvalidOperationException
{
    /// <summary>Stable stop code -- an operator script report, not prose.</summary>
    public const string StopCode = "setup-reader-unavailable";

    internal SetupReaderUnavailableException(string endpointKind, TimeSpan waited, Exception lastFailure)
        : base($"Setup stopped: the {Words(endpointKind)} could not be reached for {Minutes(waited)}. "
               + "Run setup again when it is available.", lastFailure)
    {
        EndpointKind = endpointKind;
        Waited = waited;
    }

    /// <summary>"reasoner" or "document reader".</summary>
    public string EndpointKind { get; }

    /// <summary>How long setup waited before stopping.</summary>
    public TimeSpan Waited { get; }

    /// <summary>The stable stop code, for operator reports.</summary>
    public string Code => StopCode;

    private static string Words(string endpointKind) => endpointKind == "reasoner" ? "setup reasoner" : "document reader";

    private static string Minutes(TimeSpan waited) => waited.TotalMinutes is >= 1.5
            ? $"{Math.Round(waited.TotalMinutes)} minutes"
            : waited.TotalSeconds is >= 2 ? $"{Math.Round(waited.TotalSeconds)} seconds" : "a moment";
}

/// <summary>Setup stopped because its AI could not become ready.</summary>
public sealed class SetupAiNotWorkingException : InvalidOperationException
{
    public const string StopCode = "setup-ai-not-working";
    internal static readonly string[] SetupParts = ["setup-reasoner", "document-reader", "tokenizer"];

    internal SetupAiNotWorkingException(string part)
        : base($"Setup stopped: {EngineText.ProductName}'s AI could not start on this computer "
               + $"({part}). Try again in a few minutes.")
        => Part = part;

    public string Part { get; }
    public string Code => StopCode;
}

/// <summary>The OBSERVABLE form of an outage wait, handed to its reporter: where
/// setup is waiting, for how long, and the ceiling.</summary>
public sealed record SetupReaderWaitState(string Endpoint, long WaitedMilliseconds, long LimitMilliseconds);

/// <summary>The SETUP-ONLY bounded wait swapper. Begin()
/// installs an ambient scope; the scoped setup asks (advisor agent call,
/// understanding-reader ask, download probes) wrap through RunAsync, which
/// classifies each failure, reports where setup is waiting, and on expiry
/// throws one SetupReaderUnavailableException. Outside a scope every ask is a
/// plain pass-through -- the existing happy path and all ordinary extraction
/// are untouched.</summary>
internal static class SetupOutageWait
{
    /// <summary>The wait ceiling. Cancellation always wins; only this ceiling
    /// yields SetupReaderUnavailableException.</summary>
    internal static readonly TimeSpan DefaultLimit = TimeSpan.FromMinutes(20);

    /// <summary>The progress activity shown while setup waits.</summary>
    internal const string ActivityId = "setup-waiting-for-reader";

    internal const string UnderstandingReader = "understanding-reader";
    internal const string Reasoner = "reasoner";
    internal const string ReaderDownload = "reader-download";

    internal sealed class Scope : IDisposable
    {
        private readonly Stopwatch _clock = Stopwatch.StartNew();
        private readonly Action<SetupReaderWaitState, bool>? _report;
        private readonly Scope? _previous;
        private readonly object _sync = new();
        /// <summary>Per endpoint: when its current outage began (scope-relative).</summary>
        private readonly Dictionary<string, TimeSpan> _outages = new(StringComparer.Ordinal);
        /// <summary>Per endpoint: when it was last reported (throttled to ~1 per second).</summary>
        private readonly Dictionary<string, TimeSpan> _lastReported = new(StringComparer.Ordinal);
        private int _disposed;

        internal Scope(TimeSpan limit, Action<SetupReaderWaitState, bool>? report, Scope? previous)
        {
            Limit = limit;
            _report = report;
            _previous = previous;
        }

        internal TimeSpan Limit { get; }
        /// <summary>Set once by the FIRST wait to outlast the limit; every ask
        /// after that surfaces the same expiry instead of waiting again.</summary>
        internal SetupReaderUnavailableException? Expired { get; private set; }
        /// <summary>How many waits had to be taken.</summary>
        internal int Waits { get; private set; }

        internal void ThrowIfExpired()
        {
            // Rethrows as a fresh exception wrapping the stored expiry, so every caller gets the
            // same endpoint and waited time while the recorded expiry stays intact.
            if (Expired is { } expired) { throw new SetupReaderUnavailableException(expired.EndpointKind, expired.Waited, expired); }
        }

        /// <summary>An endpoint answered: close any open outage and report its
        /// total duration. Reports only after a real wait.</summary>
        internal void Answered(string endpointKind)
        {
            SetupReaderWaitState? state = null;
            lock (_sync)
            {
                // Only an open outage is closed and reported; an ordinary answer with no prior
                // wait, or one after expiry, reports nothing.
                if (!_outages.Remove(endpointKind, out TimeSpan started) || Expired is not null) { return; }
                state = State(endpointKind, _clock.Elapsed - started);
                // Clearing the throttle lets the next outage on this endpoint report at once
                // instead of waiting out the old one-second window.
                _lastReported.Remove(endpointKind);
            }
            // Logging and the reporter run outside the lock so a slow reporter cannot block other
            // endpoints' waits.
            EngineLog.Write($"Setup: the {EngineLogTerm.Word(state.Endpoint)} answered again after {state.WaitedMilliseconds} ms; setup continues where it was.");
            _report?.Invoke(state, true);
        }

        /// <summary>The bounded backoff. Measures the endpoint's CURRENT outage
        /// (monotonic, scoped to setup); throws SetupReaderUnavailableException
        /// once it has outlasted the limit; otherwise reports and sleeps until
        /// the next probe. Each wait logs its reason.</summary>
        internal async Task WaitAsync(string endpointKind, int attempt, Exception? failure, CancellationToken cancellationToken)
        {
            SetupReaderWaitState? report = null;
            TimeSpan delay;
            lock (_sync)
            {
                if (Expired is { } expired)
                {
                    // Several services can outlast the limit together; every further ask surfaces the
                    // same expiry instead of minting a second failure.
                    throw new SetupReaderUnavailableException(expired.EndpointKind, expired.Waited, failure!);
                }
                TimeSpan now = _clock.Elapsed;
                // The first failure of an outage records its start; later failures keep that
                // start, so the limit measures the whole outage and not each attempt.
                if (!_outages.TryGetValue(endpointKind, out TimeSpan started)) { _outages[endpointKind] = started = now; }
                TimeSpan waited = now - started;
                Waits++;
                // With a zero or negative limit this would expire on the first wait, but RunAsync
                // and UntilAnsweredAsync never enter WaitAsync in that case.
                if (waited >= Limit)
                {
                    // Stored before throwing so that concurrent and later asks on any endpoint see
                    // the same expiry.
                    Expired = new SetupReaderUnavailableException(endpointKind, waited, failure!);
                    EngineLog.Write($"Setup: the {EngineLogTerm.Word(endpointKind)} did not answer for {(long)waited.TotalMilliseconds} ms (limit {(long)Limit.TotalMilliseconds} ms); setup stops. Last failure: {EngineLogTerm.Kind(failure!)}.");
                    throw Expired;
                }
                // Zero means this call opened the outage, so the start is logged once per outage
                // rather than on every retry.
                if (waited == TimeSpan.Zero)
                {
                    EngineLog.Write($"Setup: the {EngineLogTerm.Word(endpointKind)} is unavailable ({EngineLogTerm.Kind(failure!)}); setup waits up to {(long)Limit.TotalMilliseconds} ms for it.");
                }
                // Reports are throttled to about one per second per endpoint; the first wait of an
                // outage always reports.
                if (!_lastReported.TryGetValue(endpointKind, out TimeSpan last) || now - last >= TimeSpan.FromSeconds(1))
                {
                    _lastReported[endpointKind] = now;
                    report = State(endpointKind, waited);
                }
                delay = Backoff(attempt, Limit);
                TimeSpan remaining = Limit - waited;
                // Example: limit 20 minutes, 19:50 waited, backoff 30 s; the sleep is cut to 10 s
                // so the next failure lands exactly on the limit and expires.
                delay = delay < remaining ? delay : remaining; // never sleep past the limit
            }
            if (report is not null) { _report?.Invoke(report, false); }
            // A cancelled token ends the sleep with an OperationCanceledException, which IsOutage
            // never treats as an outage, so cancellation leaves the loop.
            await Task.Delay(delay, cancellationToken).ConfigureAwait(false);
        }

        private SetupReaderWaitState State(string endpoint, TimeSpan waited)
            => new(endpoint, (long)waited.TotalMilliseconds, (long)Limit.TotalMilliseconds);

        public void Dispose()
        {
            // The Interlocked guard makes a second Dispose a no-op, so it cannot restore the
            // previous scope over a later one.
            if (Interlocked.Exchange(ref _disposed, 1) == 0) { _current.Value = _previous; }
        }
    }

    /// <summary>Starts from a twentieth of the limit (between 20 ms and one
    /// second), doubles per attempt, and is capped at thirty seconds.</summary>
    internal static TimeSpan Backoff(int attempt, TimeSpan limit)
    {
        // Example: the 20-minute default gives 60 s, clamped to 1 s; a 200 ms limit gives 10 ms,
        // raised to 20 ms.
        TimeSpan baseDelay = TimeSpan.FromTicks(Math.Clamp(limit.Ticks / 20, TimeSpan.FromMilliseconds(20).Ticks, TimeSpan.FromSeconds(1).Ticks));
        // The exponent stops at 10 so the multiplier never exceeds 1024; with a 1 s base, attempt
        // 5 and beyond already hit the 30 s cap.
        TimeSpan delay = baseDelay * Math.Pow(2, Math.Min(attempt, 10));
        return delay < TimeSpan.FromSeconds(30) ? delay : TimeSpan.FromSeconds(30);
    }

    /// <summary>
    /// AsyncLocal keeps the scope with the async flow that began it, so concurrent ordinary
    /// extraction outside that flow sees no scope.
    /// </summary>
    private static readonly AsyncLocal<Scope?> _current = new();

    /// <summary>Installs the setup wait scope. Dispose restores the previous
    /// (possibly absent) scope, so nesting and cancellation both leave no
    /// residue for the operations that follow.</summary>
    internal static Scope Begin(TimeSpan limit, Action<SetupReaderWaitState, bool>? report)
    {
        // The previous scope is kept so Dispose can restore it and nested setups unwind in order.
        Scope scope = new(limit, report, _current.Value);
        _current.Value = scope;
        return scope;
    }

    /// <summary>Runs one setup ask through the scope: outside a scope a plain
    /// call; inside, wait-and-retry while the ask fails like an outage.
    /// <paramref name="answered"/> (optional) decides whether a RETURNED value
    /// closes the open outage; omitted, any return closes the wait.</summary>
    internal static async Task<T> RunAsync<T>(string endpointKind, Func<CancellationToken, Task<T>> ask, CancellationToken cancellationToken, Func<T, bool>? answered = null)
    {
        Scope? scope = _current.Value;
        // With no scope or a non-positive limit, failures propagate unchanged; this is the
        // fail-fast path for ordinary extraction.
        if (scope is null || scope.Limit <= TimeSpan.Zero) { return await ask(cancellationToken).ConfigureAwait(false); }
        int attempt = 0;
        while (true)
        {
            try
            {
                T value = await ask(cancellationToken).ConfigureAwait(false);
                // A value judged unanswered leaves the outage open, so its start time, and with it
                // the limit, carries over to the next wait.
                if (answered?.Invoke(value) ?? true) { scope.Answered(endpointKind); }
                return value;
            }
            catch (Exception failure) when (!cancellationToken.IsCancellationRequested && IsOutage(failure))
            {
                await scope.WaitAsync(endpointKind, attempt++, failure, cancellationToken).ConfigureAwait(false);
            }
        }
    }

    /// <summary>Repeats the ask until the endpoint produces an ACCEPTED answer,
    /// an expiry, or cancellation. Inside a scope an unanswered return waits
    /// like an outage before the next ask; outside a scope it is returned.</summary>
    internal static async Task<T> UntilAnsweredAsync<T>(string endpointKind, Func<CancellationToken, Task<T>> ask, Func<T, bool> unanswered, CancellationToken cancellationToken)
    {
        Scope? scope = _current.Value;
        int attempt = 0;
        while (true)
        {
            // Outage failures are retried inside RunAsync; this loop handles only returned values
            // that are not accepted.
            T value = await RunAsync(endpointKind, ask, cancellationToken, value => !unanswered(value)).ConfigureAwait(false);
            // Outside a scope an unanswered value is returned as is, since there is no ceiling to
            // wait against.
            if (scope is null || scope.Limit <= TimeSpan.Zero || !unanswered(value)) { return value; }
            await scope.WaitAsync(endpointKind, attempt++, null, cancellationToken).ConfigureAwait(false);
        }
    }

    /// <summary>Whether a failure is an outage setup waits for. A setup stop,
    /// a timeout or a cancellation never is; an unavailable advisor runtime
    /// is; a transient semantic-server failure is when its status is 502, 503
    /// or 504; an HTTP failure with a status is when the advisor runtime
    /// calls that status unavailable. Otherwise the failure is an outage when
    /// the model is unreachable.</summary>
    internal static bool IsOutage(Exception failure)
    {
        for (Exception? current = failure; current is not null; current = current.InnerException)
        {
            // Checked first along the inner chain, so an expiry or cancellation wrapped in another
            // exception still stops setup.
            if (current is SetupReaderUnavailableException or TimeoutException or OperationCanceledException) { return false; }
            if (current is AdvisorRuntimeUnavailableException) { return true; }
            if (current is TransientHeavySemanticServerException transient) { return transient.StatusCode is 502 or 503 or 504; }
            if (current is HttpRequestException { StatusCode: { } status }) { return AdvisorRuntimeUnavailableException.IsUnavailable(status); }
        }
        // Reached only when no exception in the chain matched a known type.
        return ModelReachability.WhyUnreachable(failure) is not null;
    }
}
