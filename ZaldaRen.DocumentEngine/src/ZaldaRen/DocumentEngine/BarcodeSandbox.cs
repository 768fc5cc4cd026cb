using System.Collections.Concurrent;
using System.Diagnostics;
using System.Text;
using System.Text.Json;

namespace ZaldaRen.DocumentEngine;

/// <summary>
/// The barcode decode processes. Each lane is its own process: a copy of this executable running
/// ZaldaRen.DocumentEngine.exe --barcode-worker (BarcodeWorkerMode). A decoder that faults
/// therefore takes down only its own lane and not the engine.
///
/// The transport is one `@@ZALDAREN@@`-prefixed JSON line in each direction. Lines without
/// the prefix are ignored, so a stray write to stdout cannot be mistaken for an answer. stderr is
/// drained into a rolling tail and shows up as decoder details when a page fails.
///
/// A lane that does not answer inside ExchangeTimeout, whose pipe closed, or whose process died is
/// discarded. The same page is then asked again on a fresh process, MaxAttempts times in all. A
/// page that fails on every attempt ends in BarcodePageUndecodableException. Lanes with no page to
/// read are handed back after PaddleOcrClient.IdleRestAfter and start again lazily on their next
/// use.
/// </summary>
internal sealed class BarcodeSandbox : IDisposable
{
    private readonly SemaphoreSlim _availableLanes;
    private readonly SandboxLane[] _lanes;
    private readonly Timer? _idleWatch;
    private int _lanesRested;
    private readonly ConcurrentQueue<SandboxLane> _idleLanes = new();
    private long _lastPageTicks = DateTime.UtcNow.Ticks;

    /// <summary>
    /// Opens a pool of <paramref name="lanes"/> decode lanes (at least one). Every lane starts its
    /// process on first use.
    /// </summary>
    public BarcodeSandbox(int lanes, Func<string?>? engineExecutable = null)
    {
        _lanes = Enumerable.Range(0, Math.Max(1, lanes))
            .Select(_ => new SandboxLane(engineExecutable))
            .ToArray();
        foreach (var lane in _lanes)
        {
            _idleLanes.Enqueue(lane);
        }
        _availableLanes = new SemaphoreSlim(_lanes.Length, _lanes.Length);

        // Brief bursts keep their processes; a search that has ended hands its memory back.
        if (PaddleOcrClient.IdleRestAfter > TimeSpan.Zero)
        {
            _idleWatch = new Timer(
                _ => RestIfIdle(),
                null,
                TimeSpan.FromMinutes(1),
                TimeSpan.FromMinutes(1));
        }
    }

    /// <summary>
    /// How many decode processes died or failed mid-page and had to start over, summed across the
    /// lanes.
    /// </summary>
    internal int Restarts => _lanes.Sum(lane => lane.Restarts);

    /// <summary>
    /// How many lanes have been handed back since this pool was opened, in all.
    /// </summary>
    internal int LanesRested => Volatile.Read(ref _lanesRested);

    /// <summary>
    /// Decodes one page's raster on a free lane, starting that lane's process if it has none. Only
    /// one question at a time crosses a lane; callers that want the work spread open several
    /// lanes and hand each page to a free one.
    /// </summary>
    /// <remarks>
    /// A process that does not answer inside the deadline is killed and restarted, so a lane can
    /// only ever meet its own answers: the process that might have sent a stale one is gone.
    /// </remarks>
    public async Task<IReadOnlyList<BarcodeResult>> DecodeAsync(string imagePath, bool thorough, CancellationToken cancellationToken)
    {
        Volatile.Write(ref _lastPageTicks, DateTime.UtcNow.Ticks);
        // Waits before touching the queue, so every dequeue below is backed by one semaphore slot;
        // the stamp is taken first, so a page waiting for a lane already counts as recent for the
        // idle watch.
        await _availableLanes.WaitAsync(cancellationToken);
        // The semaphore count and the queue length move together, so this branch should not be
        // reached; the slot is released so the count stays true before the throw.
        if (!_idleLanes.TryDequeue(out var lane))
        {
            _availableLanes.Release();
            throw new InvalidOperationException("The barcode decode pool lost an available lane.");
        }

        try
        {
            return await lane.DecodeAsync(imagePath, thorough, cancellationToken);
        }
        finally
        {
            // The lane goes back to the queue before its slot is released, so a waiter woken by
            // the release always finds a lane to dequeue.
            _idleLanes.Enqueue(lane);
            _availableLanes.Release();
        }
    }

    /// <summary>
    /// What the idle watch does each minute: hands back every lane no page is using once the pool
    /// has gone IdleRestAfter without a page.
    /// </summary>
    private void RestIfIdle()
    {
        // Cheap early check each minute so RestIdleLanes only claims lanes once the pool has truly
        // been quiet.
        if (new TimeSpan(DateTime.UtcNow.Ticks - Volatile.Read(ref _lastPageTicks)) < PaddleOcrClient.IdleRestAfter)
        {
            return;
        }

        RestIdleLanes(PaddleOcrClient.IdleRestAfter);
    }

    /// <summary>
    /// Hands back every lane no page is using, provided no page has arrived for
    /// <paramref name="after"/>. Returns how many lanes were handed back. Lanes taken by a page
    /// still in flight are simply left alone.
    /// </summary>
    internal int RestIdleLanes(TimeSpan after)
    {
        // A zero or negative span would rest lanes under pages that are still arriving, so it is
        // treated as never.
        if (after <= TimeSpan.Zero)
        {
            return 0;
        }

        // The clock is checked once before claiming lanes and again after: a page that arrives
        // while lanes are being claimed keeps every lane running.
        var nowTicks = DateTime.UtcNow.Ticks;
        if (new TimeSpan(nowTicks - Volatile.Read(ref _lastPageTicks)) < after)
        {
            return 0;
        }

        var taken = new List<SandboxLane>(_lanes.Length);
        var rested = 0;
        try
        {
            // Only lanes no page is using right now.
            while (taken.Count < _lanes.Length && _availableLanes.Wait(0))
            {
                if (!_idleLanes.TryDequeue(out var lane))
                {
                    _availableLanes.Release();
                    break;
                }
                taken.Add(lane);
            }

            nowTicks = DateTime.UtcNow.Ticks;
            // A page that arrived while lanes were being claimed moved _lastPageTicks forward, so
            // nothing is rested and the finally hands every claimed lane straight back.
            if (new TimeSpan(nowTicks - Volatile.Read(ref _lastPageTicks)) < after)
            {
                return 0;
            }

            foreach (var lane in taken)
            {
                // Rest returns false for a lane that never started or was already rested, so the
                // count reports only processes actually ended.
                if (lane.Rest())
                {
                    rested++;
                }
            }

            if (rested == 0)
            {
                return 0;
            }

            Interlocked.Add(ref _lanesRested, rested);
            EngineLog.Write($"Barcode decoding handed back {rested} of {_lanes.Length} idle decode process(es) after {after} with no page to read, and the next page starts them again.");
            return rested;
        }
        catch (ObjectDisposedException)
        {
            // The pool was disposed while this ran, for example from the timer racing Dispose;
            // whatever was rested so far is reported.
            return rested;
        }
        catch (Exception ex)
        {
            EngineLog.Write($"Barcode decoding could not hand back its idle decode processes: {EngineLogTerm.Kind(ex)}. They are still decoding.");
            return rested;
        }
        finally
        {
            // Always runs, on the early returns too: every claimed lane goes back to the queue
            // before its slot is released, in the same order as DecodeAsync.
            foreach (var lane in taken)
            {
                _idleLanes.Enqueue(lane); // a lane that was rested comes back lazily on its next use
            }

            // Dispose can close the semaphore between the claim and this release; the lanes are
            // already back, so the release is dropped quietly.
            try
            {
                for (var held = 0; held < taken.Count; held++)
                {
                    _availableLanes.Release();
                }
            }
            catch (ObjectDisposedException)
            {
            }
        }
    }

    public void Dispose()
    {
        // The timer is stopped first so RestIfIdle cannot start claiming lanes while they are
        // being disposed.
        _idleWatch?.Dispose();
        foreach (var lane in _lanes)
        {
            lane.Dispose();
        }
        _availableLanes.Dispose();
    }

    /// <summary>
    /// One decode process and the exchange with it, the unit the pool checks out. The pool's lanes
    /// are independent of each other: each has its own request/response pairing and its own retry.
    /// A lane is used by one page at a time, which the pool's checkout guarantees.
    /// </summary>
    private sealed class SandboxLane : IDisposable
    {
        /// <summary>
        /// One first try plus one retry on a fresh process; the failure message depends on this
        /// being two.
        /// </summary>
        internal const int MaxAttempts = 2;

        private readonly Func<string?>? _engineExecutable;

        private const int StandardErrorLinesKept = 200;

        private Process? _process;
        private int? _lastExitCode;
        private int _restarts;
        // One serializer per lane rather than per exchange.
        private readonly JsonSerializerOptions _json = new(JsonSerializerDefaults.Web);
        private readonly ChildProcessLifetime _processLifetime = new();
        private readonly CancellationTokenSource _lifetimeCancellation = new();

        // The current process's last stderr lines, rolling. Swapped on every (re)start, so a late
        // drain of an ended process never lands in its replacement's tail.
        private ConcurrentQueue<string> _standardErrorTail = new();
        /// <summary>
        /// Holds at most the last two ended processes' stderr, matching MaxAttempts, and is filled
        /// from both the retry path and Rest; it is cleared at the start of each page so details
        /// never come from an earlier page.
        /// </summary>
        private readonly List<string[]> _endedTails = new();
        private Task _standardErrorPump = Task.CompletedTask;

        internal SandboxLane(Func<string?>? engineExecutable) => _engineExecutable = engineExecutable;

        /// <summary>How many times this lane's process was lost mid-page and started again.</summary>
        internal int Restarts => Volatile.Read(ref _restarts);

        /// <summary>
        /// Decodes one page, on a fresh process after each failure, MaxAttempts times in all. A
        /// page that fails every time ends in BarcodePageUndecodableException carrying the ended
        /// processes' stderr tails and the last exit code.
        /// </summary>
        public async Task<IReadOnlyList<BarcodeResult>> DecodeAsync(string imagePath, bool thorough, CancellationToken cancellationToken)
        {
            Exception? lastFailure = null;
            lock (_endedTails)
            {
                _endedTails.Clear();
            }
            // Reset per page so the exit code reported belongs to a process this page ran on.
            _lastExitCode = null;

            for (var attempt = 1; attempt <= MaxAttempts; attempt++)
            {
                // Checked each attempt so a cancellation during the first stop does not start a
                // second process.
                cancellationToken.ThrowIfCancellationRequested();
                EnsureStarted();
                try
                {
                    return await ExchangeAsync(imagePath, thorough, cancellationToken);
                }
                catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
                {
                    // The caller gave up, not the process: it is stopped without a retry so it
                    // cannot answer this page later, but Restarts is not counted.
                    StopProcess();
                    throw;
                }
                catch (Exception ex)
                {
                    lastFailure = ex;
                    // Awaited so the stderr drain finishes and the tail is kept before a
                    // replacement starts.
                    await StopProcessAsync();
                    if (attempt < MaxAttempts)
                    {
                        Interlocked.Increment(ref _restarts);
                        EngineLog.Write($"A barcode decode process was lost mid-page ({EngineLogTerm.Kind(ex)}); the page retries on a fresh one.");
                    }
                }
            }

            string[] tails;
            lock (_endedTails)
            {
                tails = _endedTails.SelectMany(tail => tail).ToArray();
            }
            var details = WorkerDiagnostics.Summarise(tails);
            var exitCode = _lastExitCode is int code ? $" The last decode process exited with code {code}." : "";
            throw new BarcodePageUndecodableException(
                $"Barcode decoding failed on this page {MaxAttempts} times, on two separate decode processes."
                    + exitCode
                    + " The engine itself is unaffected. If the same page does this every time, its image triggers a fault inside a barcode decoder library: re-scan or remove that page."
                    + (details.Length == 0 ? "" : " Decoder details: " + details),
                MaxAttempts,
                _lastExitCode,
                lastFailure);
        }

        private async Task<IReadOnlyList<BarcodeResult>> ExchangeAsync(string imagePath, bool thorough, CancellationToken cancellationToken)
        {
            var process = _process ?? throw new InvalidOperationException("The barcode decode process is not running.");
            // A fresh id each exchange lets a stray answer meant for another request be told
            // apart.
            var id = Guid.NewGuid().ToString("N");
            var request = JsonSerializer.Serialize(new SandboxRequest(id, imagePath, thorough), _json);

            // Linked to the lane lifetime, so Dispose cuts a running exchange short instead of
            // waiting out the deadline.
            using var operationCancellation = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, _lifetimeCancellation.Token);
            // E.g. with a 90-second deadline, a page that has not answered by then is cancelled
            // here and turned into TimeoutException below.
            operationCancellation.CancelAfter(ExchangeTimeout);
            try
            {
                await process.StandardInput.WriteLineAsync(request.AsMemory(), operationCancellation.Token);
                await process.StandardInput.FlushAsync(operationCancellation.Token);

                string line;
                do
                {
                    var readTask = process.StandardOutput.ReadLineAsync(operationCancellation.Token).AsTask();
                    var exitTask = process.WaitForExitAsync(operationCancellation.Token);
                    // Racing the read against exit catches a process that dies without closing
                    // stdout; waiting only on the read could sit until the deadline.
                    if (await Task.WhenAny(readTask, exitTask) == exitTask)
                    {
                        // Observes exitTask, so a cancellation that won the race surfaces as
                        // cancellation rather than as a death.
                        await exitTask;
                        throw new EndOfStreamException($"The barcode decode process died (exit code {process.ExitCode}) before answering for this page.");
                    }

                    line = await readTask
                        ?? throw new EndOfStreamException("The barcode decode process closed its pipe before answering.");
                }
                while (!line.StartsWith(BarcodeWorkerMode.Prefix, StringComparison.Ordinal));

                var response = JsonSerializer.Deserialize<SandboxResponse>(line.Substring(BarcodeWorkerMode.Prefix.Length), _json)
                    ?? throw new InvalidDataException("The barcode decode process returned an empty response.");
                if (!response.Id.Equals(id, StringComparison.Ordinal))
                {
                    throw new InvalidDataException($"The barcode decode process answered {response.Id} while waiting for {id}.");
                }
                if (!response.Ok || response.Barcodes is null)
                {
                    throw new InvalidOperationException(response.Error ?? "The barcode decode process reported a failure with no detail.");
                }

                return response.Barcodes;
            }
            catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested && !_lifetimeCancellation.IsCancellationRequested)
            {
                throw new TimeoutException($"The barcode decode process exceeded its {ExchangeTimeout.TotalSeconds:0}-second deadline for one page.");
            }
            finally
            {
                // Stops whichever of the read or exit wait lost the race so it does not stay
                // pending on the pipe.
                operationCancellation.Cancel();
            }
        }

        private void EnsureStarted()
        {
            var current = _process;
            // A process that exited on its own between pages is replaced here without counting a
            // restart.
            if (current is not null && !current.HasExited)
            {
                return;
            }

            var executable = _engineExecutable?.Invoke()
                ?? FindEngineExecutable()
                ?? throw new InvalidOperationException("No barcode decode process can start: the engine executable was not found beside this process or beside its assemblies.");
            var encoding = new UTF8Encoding(false);
            var startInfo = new ProcessStartInfo(executable, "--barcode-worker")
            {
                UseShellExecute = false,
                CreateNoWindow = true,
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                StandardInputEncoding = encoding,
                StandardOutputEncoding = encoding,
                WorkingDirectory = Path.GetDirectoryName(executable),
            };

            var process = Process.Start(startInfo)
                ?? throw new InvalidOperationException("Could not start a barcode decode process.");
            // Tracked so the decode process ends with the engine even if this lane is never
            // disposed.
            _processLifetime.TryTrack(process);
            _process = process;
            try
            {
                // Some hosts refuse a priority change; the decode still runs at normal priority,
                // so the failure is ignored.
                process.PriorityClass = ProcessPriorityClass.BelowNormal;
            }
            catch
            {
            }

            var tail = new ConcurrentQueue<string>();
            // Each process gets its own queue captured by its pump, so a late line from an ended
            // process lands in that process's tail only.
            _standardErrorTail = tail;
            _standardErrorPump = Task.Run(async () =>
            {
                try
                {
                    await WorkerDiagnostics.PumpAsync(
                        process.StandardError.BaseStream,
                        line =>
                        {
                            tail.Enqueue(line);
                            // Keeps the tail at about 200 lines so a chatty decoder cannot grow
                            // memory without bound.
                            while (tail.Count > StandardErrorLinesKept)
                            {
                                tail.TryDequeue(out _);
                            }
                        },
                        _lifetimeCancellation.Token);
                }
                catch (OperationCanceledException)
                {
                }
                catch (ObjectDisposedException)
                {
                }
            });
        }

        private static string? FindEngineExecutable()
        {
            var processPath = Environment.ProcessPath;
            // The apphost has no .exe outside Windows.
            var engineFile = OperatingSystem.IsWindows() ? "ZaldaRen.DocumentEngine.exe" : "ZaldaRen.DocumentEngine";
            // Checked by file name because the current process is only reusable when it is the
            // engine itself, not a host running the engine's assemblies.
            if (processPath is not null
                && Path.GetFileName(processPath).Equals(engineFile, StringComparison.OrdinalIgnoreCase))
            {
                return processPath;
            }

            var besideAssemblies = Path.Combine(AppContext.BaseDirectory, engineFile);
            return File.Exists(besideAssemblies) ? besideAssemblies : null;
        }

        /// <summary>Ends this lane's process, if it has one; the next page starts it again.</summary>
        internal bool Rest()
        {
            if (_process is null)
            {
                return false;
            }

            StopProcess();
            return true;
        }

        private void StopProcess()
        {
            var (process, pump, tail) = EndProcess();
            if (process is null)
            {
                return;
            }

            try
            {
                // Bounded at 3 seconds so a pump stuck on an orphaned pipe cannot hold up a stop.
                pump.Wait(StandardErrorDrainTimeout);
            }
            catch
            {
            }
            KeepEndedTail(tail);
            process.Dispose();
        }

        private async Task StopProcessAsync()
        {
            var (process, pump, tail) = EndProcess();
            if (process is null)
            {
                return;
            }

            try
            {
                await pump.WaitAsync(StandardErrorDrainTimeout);
            }
            catch
            {
            }
            KeepEndedTail(tail);
            process.Dispose();
        }

        private void KeepEndedTail(ConcurrentQueue<string> tail)
        {
            lock (_endedTails)
            {
                _endedTails.Add(tail.ToArray());
                // Two tails cover the two attempts of one page.
                while (_endedTails.Count > 2)
                {
                    _endedTails.RemoveAt(0);
                }
            }
        }

        private (Process? Process, Task Pump, ConcurrentQueue<string> Tail) EndProcess()
        {
            var process = _process;
            var pump = _standardErrorPump;
            var tail = _standardErrorTail;
            // Fields are swapped before the process is touched, so a later EnsureStarted never
            // sees a process that is being ended.
            _process = null;
            _standardErrorPump = Task.CompletedTask;
            _standardErrorTail = new ConcurrentQueue<string>();
            if (process is null)
            {
                return (null, pump, tail);
            }

            try
            {
                // Closing stdin gives the worker end of input, which ends its read loop; it is
                // killed only if it has not exited within a second.
                process.StandardInput.Close();
            }
            catch
            {
            }

            try
            {
                if (!process.WaitForExit(1000))
                {
                    process.Kill(true);
                }
                if (!process.HasExited)
                {
                    process.WaitForExit(1000);
                }
                // Keeps the previous code when this process could not be seen to exit, so a known
                // code is not wiped.
                _lastExitCode = process.HasExited ? process.ExitCode : _lastExitCode;
            }
            catch
            {
            }

            return (process, pump, tail);
        }

        public void Dispose()
        {
            // Cancelled before the stop so the stderr pump and any exchange in flight end at once.
            _lifetimeCancellation.Cancel();
            StopProcess();
            _processLifetime.Dispose();
            _lifetimeCancellation.Dispose();
        }

        // This lane's deadline for one page.
        private static readonly TimeSpan ExchangeTimeout = TimeSpan.FromSeconds(90);
        private static readonly TimeSpan StandardErrorDrainTimeout = TimeSpan.FromSeconds(3);
    }
}
