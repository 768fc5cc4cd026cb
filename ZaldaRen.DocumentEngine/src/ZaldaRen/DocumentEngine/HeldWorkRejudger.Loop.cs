namespace ZaldaRen.DocumentEngine;

internal sealed partial class HeldWorkRejudger
{
    /// <summary>
    /// The loop: sleeps until the next job is due, a confirmation arrives or the sweep comes round;
    /// waits while the engine is busy; then hands every due job to the store's judgement, one at a
    /// time, yielding to foreground work through the same busy check.
    /// </summary>
    private async Task RunAsync()
    {
        var token = _stop.Token;
        while (!token.IsCancellationRequested)
        {
            TimeSpan wait;
            lock (_pending)
                wait = _pending.Count == 0 ? Sweep
                    : TimeSpan.FromTicks(Math.Clamp((_pending.Values.Min(Due) - DateTimeOffset.UtcNow).Ticks, 0, Sweep.Ticks));
            try
            {
                await _signal.WaitAsync(wait, token);
                // Foreground work goes first: the due jobs keep their places until it is done.
                while (_busy()) await Task.Delay(Quiet, token);
            }
            catch (OperationCanceledException) { return; }

            var now = DateTimeOffset.UtcNow;
            List<string> due;
            lock (_pending)
            {
                due = [.. _pending.Where(pending => Due(pending.Value) <= now).Select(pending => pending.Key)];
                foreach (var jobId in due) _pending.Remove(jobId);
            }
            foreach (var jobId in due)
            {
                if (token.IsCancellationRequested) return;
                try
                {
                    Passed?.Invoke(jobId, _store.RejudgeHeldWork(jobId, _busy));
                }
                catch (Exception exception) when (exception is not OutOfMemoryException)
                {
                    EngineLog.Write($"Held work could not be judged again ({EngineLogTerm.Kind(exception)}); the next confirmation tries again.");
                }
            }
        }
    }
}
