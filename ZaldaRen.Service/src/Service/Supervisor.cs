using System;
using System.Threading;
using System.Threading.Tasks;
using ZaldaRen.ServiceHost;

namespace ZaldaRen.Service;

/// <summary>
/// The test seams. Production values wait on the real clock; a test passes a clock it controls and a
/// delay that returns at once.
/// </summary>
internal sealed record SupervisorOptions
{
    internal TimeSpan ReadyTimeout { get; init; } = TimeSpan.FromSeconds(60);
    internal TimeSpan StopTimeout { get; init; } = TimeSpan.FromSeconds(45);
    internal Func<DateTimeOffset> Now { get; init; } = () => DateTimeOffset.UtcNow;
    internal Func<TimeSpan, CancellationToken, Task> RestartDelay { get; init; } = Task.Delay;
}

/// <summary>
/// Keeps a child — the coordinator, through a packaged Node — alive for as long as the service
/// runs, and relaunches the child whenever it ends, with a wait that grows.
///
/// Everything Windows is behind small interfaces. The supervision itself — start, relaunch,
/// backoff, and stopping — runs without any of it, so a test gives it a fake child, a clock it
/// controls, and a delay that returns at once.
/// </summary>
internal sealed class Supervisor(
    ChildCommand command,
    IChildLauncher launcher,
    Action<string> log,
    IEventReporter events,
    SupervisorOptions options,
    // Told the pid whenever a child starts, and null when it ends. Null (tests) reports nothing.
    Action<int?>? childChanged = null)
{
    /// <summary>
    /// The line on a child's output that says it is ready. A bare value, not JSON.
    /// </summary>
    internal const string ReadyLine = "READY";

    /// <summary>
    /// The line the service sends to end the child; a bare value, written to its own line.
    /// </summary>
    internal const string StopLine = "STOP";

    /// <summary>
    /// Guards the current child against the stop path: a STOP or Terminate always reaches the child
    /// that is actually running, or none.
    /// </summary>
    private readonly object gate = new();
    private readonly CancellationTokenSource stopping = new();
    /// <summary>
    /// Asynchronous continuations keep StartAsync from resuming on the output-reading thread that
    /// sets this.
    /// </summary>
    private readonly TaskCompletionSource ready = new(TaskCreationOptions.RunContinuationsAsynchronously);
    private readonly RestartBackoff backoff = new();
    private IChild? current;
    private Task loop = Task.CompletedTask;
    private int starts;

    internal int Starts => Volatile.Read(ref starts);

    /// <summary>
    /// Starts the child and waits, for at most <see cref="SupervisorOptions.ReadyTimeout"/>, for it to say it
    /// is ready.
    /// </summary>
    /// <returns>
    /// Whether the child said <see cref="ReadyLine"/> in time; it is supervised either way.
    /// </returns>
    internal async Task<bool> StartAsync()
    {
        loop = Task.Run(RunAsync);
        var timeout = Task.Delay(options.ReadyTimeout, stopping.Token);
        // The timeout is tied to the stop token, so a stop during startup ends the wait early and
        // is not reported as a timeout.
        if (await Task.WhenAny(ready.Task, timeout) == ready.Task) return true;

        if (!stopping.IsCancellationRequested)
            log($"The child did not say {ReadyLine} within {options.ReadyTimeout.TotalSeconds:0.#} s. Carrying on without it.");
        return false;
    }

    /// <summary>
    /// Tells the child to stop and waits for it; after <see cref="SupervisorOptions.StopTimeout"/>
    /// it is ended, because the system is shutting down and an unbounded wait would stall it.
    /// </summary>
    internal async Task StopAsync()
    {
        lock (gate)
        {
            // Cancelling and sending under the same lock as the loop's assignment means a child
            // started concurrently either is seen here or sees the cancellation itself.
            stopping.Cancel();
            current?.SendLine(StopLine);
        }
        // Task.Delay here deliberately has no token; the stop token is already cancelled and would
        // end the wait at once.
        if (await Task.WhenAny(loop, Task.Delay(options.StopTimeout)) == loop) return;

        log($"The child did not stop within {options.StopTimeout.TotalSeconds:0.#} s of {StopLine}. Ending it.");
        lock (gate) current?.Terminate();
        // After Terminate the loop still has to observe the exit, clear the child and dispose it;
        // awaiting it keeps shutdown from leaving that half done.
        await loop;
    }

    private async Task RunAsync()
    {
        while (!stopping.IsCancellationRequested)
        {
            var startedAt = options.Now();
            var reason = "could not be started";
            IChild? child = null;
            try
            {
                // Every start reuses the same handlers, so a later child's ready line has no
                // effect once the first has completed the ready task.
                child = launcher.Start(command, OnOutputLine, line => log("[stderr] " + line));
            }
            catch (Exception exception) when (exception is System.ComponentModel.Win32Exception
                or System.IO.IOException or InvalidOperationException or UnauthorizedAccessException)
            {
                // Treated as an ending of the child, so the loop still retries and raises the alarm.
                log("The child " + command.FileName + " could not be started: " + exception.Message);
            }

            if (child is not null)
            {
                Interlocked.Increment(ref starts);
                lock (gate)
                {
                    current = child;
                    // A stop that arrived while starting still says STOP once, so the child is never
                    // the one thing left ignoring it.
                    if (stopping.IsCancellationRequested) child.SendLine(StopLine);
                }
                log($"Child started: process {child.Id}.");
                childChanged?.Invoke(child.Id);
                var code = await child.Exited;
                // Cleared before disposal so the stop path cannot send to or terminate a disposed
                // child.
                lock (gate) current = null;
                childChanged?.Invoke(null);
                child.Dispose();
                reason = $"ended with exit code {code}";
                log("Child " + reason + ".");
            }

            // A requested stop ends the loop without a delay or an alarm, whether or not the child
            // started.
            if (stopping.IsCancellationRequested) break;

            // The run's duration is what the backoff judges, so a child that fails to launch
            // counts as an immediate ending.
            var decision = backoff.OnExit(startedAt, options.Now());
            log($"Starting the child again in {decision.Delay.TotalSeconds:0} s " +
                $"({decision.RecentFailures} ending(s) in the last 10 minutes).");
            if (decision.RaiseAlarm)
            {
                // The coordinator is down and cannot report this itself, so the service does.
                events.Error($"The ZaldaRen coordinator has ended {decision.RecentFailures} times in 10 minutes (last: {reason}). " +
                    $"The service keeps starting it again every {decision.Delay.TotalSeconds:0} s. Its output is in the service log.");
            }
            // Cancelling the delay is how a stop interrupts the wait between relaunches.
            try { await options.RestartDelay(decision.Delay, stopping.Token); }
            catch (OperationCanceledException) { break; }
            child = null;
        }
    }

    /// <param name="line">One complete line from the child's output.</param>
    private void OnOutputLine(string line)
    {
        log(line);
        // Trailing whitespace such as a stray carriage return is ignored; leading whitespace or
        // any other text is not a ready line.
        if (line.TrimEnd() is ReadyLine) ready.TrySetResult();
    }
}
